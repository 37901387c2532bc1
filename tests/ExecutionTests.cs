/*
 * Runs xUnit facts against the database Execution connects to. Most facts create their own table
 * or sequence under a distinct name and then check one behaviour. The behaviours covered are rows
 * affected and identities from Execute, connection closing around GetDataReader, DataSet filling,
 * sequence values and name checks, the time text, connection state and logging. Command builds
 * statements that all carry one @n parameter.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;
using ZalviRo.Data.BaseObject;

namespace Tests
{
    /// <summary>
    /// Tests of Execution against the running stand-in.
    /// </summary>
    public class ExecutionTests
    {
        private static Execution Command(string sql, object n = null)
        {
            Execution ex = new Execution(sql);
            ex.SqlCmd.Parameters.AddWithValue("@n", n ?? DBNull.Value);
            return ex;
        }

        [Fact]
        public void ExecuteReturnsRowsAffected()
        {
            Command("create table affected (n int); insert into affected values (1), (2), (3)").Execute();
            // The table holds 1, 2 and 3, and n > 1 matches 2 and 3, so 2 rows are expected.
            Assert.Equal(2, Command("update affected set n = 0 where n > @n", 1).Execute());
        }

        [Fact]
        public void ExecuteTrueReturnsEachNewIdentity()
        {
            Command("create table ids (id int identity(1,1) primary key, name nvarchar(9))").Execute();
            Assert.Equal(1, Command("insert into ids (name) values (@n)", "a").Execute(true));
            Assert.Equal(2, Command("insert into ids (name) values (@n)", "b").Execute(true));
            // This statement inserts no row, and the test expects 0 in that case.
            Assert.Equal(0, Command("delete from ids").Execute(true));
        }

        [Fact]
        public void ClosingTheReaderClosesItsConnection()
        {
            Command("create table readers (name nvarchar(9)); insert into readers values (@n)", "first").Execute();
            Execution ex = Command("select name from readers");
            SqlDataReader reader = ex.GetDataReader();
            Assert.True(reader.Read());
            Assert.Equal("first", reader.GetString(0));
            reader.Close();
            // Only the reader was closed, so this checks that closing it also closed the command's
            // connection.
            Assert.Equal(ConnectionState.Closed, ex.SqlCmd.Connection.State);
        }

        [Fact]
        public void GetDataFillsADataSet()
        {
            Command("create table filled (n int); insert into filled values (7), (@n)", 8).Execute();
            DataTable table = Command("select n from filled order by n").getData().Tables[0];
            // The ordered rows are 7 then 8, so index 1 holds the parameter's 8.
            Assert.Equal(8, table.Rows[1]["n"]);
        }

        [Fact]
        public void NextSeqValueCountsAndRefusesUnsafeNames()
        {
            Command("create sequence counter start with 5").Execute();
            Execution ex = new Execution();
            Assert.Equal(5, ex.getNextSeqValue("counter"));
            // A bracketed, schema-qualified name reaches the same sequence and continues from 5 to
            // 6.
            Assert.Equal(6, ex.getNextSeqValue("[dbo].[counter]"));
            Assert.Throws<ArgumentException>(() => ex.getNextSeqValue("counter; drop table filled"));
        }

        [Fact]
        public void GetDateTimeIsTheServersTime()
        {
            // An hour on each side tolerates differences between this machine's clock and whatever
            // clock getDateTime reads.
            Assert.InRange(DateTime.Parse(new Execution().getDateTime()), DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1));
        }

        [Fact]
        public void GetConnIsOpen()
        {
            Assert.Equal(ConnectionState.Open, new Execution().getConn.State);
        }

        [Fact]
        public void FailedReaderThrowsAndClosesItsConnection()
        {
            Execution ex = new Execution();
            Assert.Throws<InvalidOperationException>(() => ex.GetDataReader());
            Assert.Equal(ConnectionState.Closed, ex.SqlCmd.Connection.State);
        }

        [Fact]
        public void SqlLogRecordsTextAndParameters()
        {
            // The flag is private and static, so it is set through reflection and affects every
            // Execution; it is reset right after the single logged command.
            FieldInfo isSqlLog = typeof(Execution).GetField("isSqlLog", BindingFlags.NonPublic | BindingFlags.Static);
            StringWriter log = new StringWriter();
            Trace.Listeners.Add(new TextWriterTraceListener(log));
            isSqlLog.SetValue(null, true);
            Command("select @n", 42).Execute();
            isSqlLog.SetValue(null, false);
            Assert.Contains("select @n @n=42", log.ToString());
        }
    }
}
