/*
 * Wraps one SqlCommand that callers fill (through the constructor or SqlCmd) and then run through
 * one of the execute methods. Each execute method attaches a connection from Connection.getSqlCon
 * to that shared command, may first pass the command to RequestLog, and runs it as a reader, a
 * DataSet, a row count or a scalar. GetDataReader leaves its connection open until the returned
 * reader is closed, while the other execute methods dispose theirs through using blocks. The
 * private scalar helpers replace the command text, so the sequence and server-time methods discard
 * any SQL set earlier on the same instance.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace ZalviRo.Data.BaseObject
{
    /// <summary>
    /// 执行对象
    /// </summary>
    [Serializable]
    public class Execution : IDisposable
    {
        private string _Sql = null;
        private SqlCommand _sqlCmd = null;
        /// <summary>
        /// Shared by every instance; logSql hands commands to RequestLog only while this is true.
        /// </summary>
        private static bool isSqlLog = false;
        private bool isBatchExcute;

        /// <summary>
        /// 初始化类Execution的实例
        /// </summary>
        public Execution()
        {
            _sqlCmd = new SqlCommand();
        }
        /// <summary>
        /// 批量执行初始化
        /// </summary>
        /// <param name="conn"></param>
        public Execution(SqlConnection conn)
        {
            _sqlCmd = new SqlCommand();
            // True only when a non-null connection is passed; the connection itself is neither
            // stored nor attached to the command.
            isBatchExcute = (conn != null);
        }
        /// <summary>
        /// 初始化类Execution的实例
        /// </summary>
        /// <param name="Sql">Sql语句</param>
        public Execution(String Sql)
        {
            _Sql = Sql;
            _sqlCmd = new SqlCommand(_Sql);
        }
        /// <summary>
        /// SqlCommand对象
        /// </summary>
        public SqlCommand SqlCmd
        {
            get { return _sqlCmd; }
        }
        /// <summary>
        /// 返回DataReader对象
        /// </summary>
        /// <returns></returns>
        public SqlDataReader GetDataReader()
        {
            try
            {
                logSql();
                SqlConnection cn = new Connection().getSqlCon();
                _sqlCmd.Connection = cn;
                // CloseConnection ties the connection to the reader, so the caller must close or
                // dispose the reader to release the connection.
                return _sqlCmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception ex)
            {
                // On failure no reader exists that could close the connection, so it is closed
                // here.
                closeConnection();
                throw ex;
            }
        }
        /// <summary>
        /// 返回DataSet对象
        /// </summary>
        /// <returns></returns>
        public DataSet getData()
        {
            try
            {
                logSql();
                DataSet ds = new DataSet();
                using (SqlConnection cn = new Connection().getSqlCon())
                {
                    _sqlCmd.Connection = cn;
                    // Fill opens the connection itself if it is closed, and each result set of the
                    // batch becomes one table in ds.
                    using (SqlDataAdapter da = new SqlDataAdapter(_sqlCmd))
                    {
                        da.Fill(ds);
                    }
                }
                closeConnection();
                return ds;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                closeConnection();
            }
        }
        /// <summary>
        /// 执行数据库操作,返回受影响行数
        /// </summary>
        /// <returns></returns>
        public int Execute()
        {
            try
            {
                logSql();
                int count = 0;
                using (SqlConnection cn = new Connection().getSqlCon())
                {
                    _sqlCmd.Connection = cn;
                    count = _sqlCmd.ExecuteNonQuery();
                }
                return count;
            }
            catch (Exception ex)
            {
                closeConnection();
                throw ex;
            }
            finally
            {
                closeConnection();
            }
        }
        /// <summary>
        /// 执行返回标识
        /// </summary>
        /// <param name="returnPk">true：返回scope_identity</param>
        /// <returns></returns>
        public int Execute(bool returnPk)
        {
            logSql();
            // When false this delegates to Execute() and returns the affected row count rather
            // than an identity.
            if (!returnPk)
                return Execute();
            try
            {
                int count;
                using (SqlConnection cn = new Connection().getSqlCon())
                {
                    _sqlCmd.Connection = cn;
                    // Batching the identity query after the caller's statement keeps both in one
                    // scope, so 'INSERT INTO T(Name) VALUES(@n)' yields the new row's identity;
                    // the appended text stays on the command afterwards.
                    _sqlCmd.CommandText += "; select scope_identity() as [scope_identity]";
                    // The scalar is the last select's value; a null SCOPE_IDENTITY (no identity
                    // row inserted) is DBNull, not a ValueType, so it converts to 0.
                    count = Convert.ToInt32(_sqlCmd.ExecuteScalar() as ValueType);
                }
                return count;
            }
            catch (Exception ex)
            {
                closeConnection();
                throw ex;
            }
            finally
            {
                closeConnection();
            }
        }

        private int getInt(string strSql)
        {
            using (SqlConnection cn = new Connection().getSqlCon())
            {
                _sqlCmd.Connection = cn;
                // Overwrites the shared command's text; any parameters already added to the
                // command stay attached.
                _sqlCmd.CommandText = strSql;
                return Convert.ToInt32(_sqlCmd.ExecuteScalar());
            }
        }

        private string getString(string sql)
        {
            using (SqlConnection cn = new Connection().getSqlCon())
            {
                _sqlCmd.Connection = cn;
                _sqlCmd.CommandText = sql;
                return _sqlCmd.ExecuteScalar().ToString();
            }
        }

        public int getNextSeqValue(string SequenceName)
        {
            // The name is concatenated into the SQL, so only word characters, dots and brackets
            // pass: 'dbo.[OrderSeq]' is accepted, while 'x; drop' fails on the space and
            // semicolon.
            if (SequenceName == null || !Regex.IsMatch(SequenceName, @"^[\w\.\[\]]+$"))
                throw new ArgumentException("Invalid sequence name.", "SequenceName");
            string sql = "SELECT NEXT VALUE FOR " + SequenceName;
            return getInt(sql);
        }

        /// <summary>
        /// 获取sqlserver当前时间串
        /// </summary>
        /// <returns></returns>
        public string getDateTime()
        {
            string sql = "SELECT getdate() ";
            // The scalar is a DateTime turned into text by ToString, so its format follows the
            // current culture.
            return getString(sql);
        }

        /// <summary>
        /// 资源清理
        /// </summary>
        public void Dispose()
        {
        }
        public SqlConnection getConn
        {
            // Each read creates a new connection, and nothing in this class closes it, so the
            // caller owns and must dispose it.
            get { return new Connection().getSqlCon(); }
        }

        private void closeConnection()
        {
            // Does nothing when no connection was ever assigned to the command.
            _sqlCmd.Connection?.Close();
        }

        private void logSql()
        {
            // Called before the command runs, so the logged command carries the SQL and parameters
            // about to be sent.
            if (isSqlLog)
            {
                RequestLog rlog = new RequestLog();
                rlog.RecordLog(this._sqlCmd);
            }
        }

    }
}
