/*
 * Runs the Execution wrapper end to end. It creates a person table and inserts two names through
 * an @name parameter. It reads the rows back once through a data reader and once through a filled
 * data set. It then creates a sequence and prints two values drawn from it, followed by the text
 * getDateTime returns.
 */
using System;
using System.Data.SqlClient;
using ZalviRo.Data.BaseObject;

namespace Example
{
    /// <summary>
    /// Uses Execution against the database in App.config.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            new Execution("create table person (id int identity(1,1) primary key, name nvarchar(50))").Execute();
            foreach (string name in new[] { "Ada", "Linus" })
            {
                Execution insert = new Execution("insert into person (name) values (@name)");
                insert.SqlCmd.Parameters.AddWithValue("@name", name);
                // The tests expect Execute(true) to return the new identity, so a fresh table
                // prints 1 for Ada and 2 for Linus.
                Console.WriteLine(name + " has id " + insert.Execute(true));
            }
            using (SqlDataReader reader = new Execution("select id, name from person").GetDataReader())
            {
                while (reader.Read())
                {
                    Console.WriteLine(reader[0] + ": " + reader[1]);
                }
            }
            Console.WriteLine("rows: " + new Execution("select * from person").getData().Tables[0].Rows.Count);
            new Execution("create sequence ticket start with 100").Execute();
            Execution seq = new Execution();
            Console.WriteLine("tickets: " + seq.getNextSeqValue("ticket") + ", " + seq.getNextSeqValue("ticket"));
            Console.WriteLine("time: " + seq.getDateTime());
        }
    }
}
