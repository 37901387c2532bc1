/*
 * Opens a new SqlConnection on every call from the ConnectionString entry in the application
 * configuration, and returns it already open.
 */
using System.Configuration;
using System.Data.SqlClient;

namespace ZalviRo.Data.BaseObject
{
    /// <summary>
    /// 数据库连接
    /// </summary>
    internal class Connection
    {
        /// <summary>
        /// 打开配置文件中名为ConnectionString的连接，由调用者关闭
        /// </summary>
        /// <returns></returns>
        public SqlConnection getSqlCon()
        {
            // If that entry is missing, the indexer returns null and this line throws.
            SqlConnection cn = new SqlConnection(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString);
            cn.Open();
            return cn;
        }
    }
}
