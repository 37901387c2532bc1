/*
 * Writes one line per command to Trace under the SQL category, so any attached listener sees the
 * statement together with its parameters.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;

namespace ZalviRo.Data.BaseObject
{
    /// <summary>
    /// Sql日志
    /// </summary>
    internal class RequestLog
    {
        /// <summary>
        /// 通过Trace记录时间、命令文本和每个参数的名称与值
        /// </summary>
        /// <param name="cmd">SqlCommand对象</param>
        public void RecordLog(SqlCommand cmd)
        {
            string log = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + cmd.CommandText;
            foreach (SqlParameter p in cmd.Parameters)
            {
                // For the test's command this gives "select @n @n=42" after the timestamp; a
                // DBNull value leaves nothing after the equals sign.
                log += " " + p.ParameterName + "=" + p.Value;
            }
            Trace.WriteLine(log, "SQL");
        }
    }
}
