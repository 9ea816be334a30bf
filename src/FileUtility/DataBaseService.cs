using System.Data;
using Microsoft.Data.Sqlite;
namespace FileUtility
{
    /// <summary>
    /// Runs SQL against the SQLite file that connectionString names, for example
    /// "Data Source=C:\Svc\FileInfo.db". Each call opens and closes its own connection.
    /// </summary>
    public static class DataBaseService
    {
        public static string connectionString;//数据库连接字串
        /// <summary>
        /// 执行SQL语句，返回影响的记录数
        /// </summary>
        /// <param name="SQLString"></param>
        /// <returns></returns>
        public static int ExecuteSql(string SQLString)
        {
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            using (SqliteCommand cmd = new SqliteCommand(SQLString, connection))
            {
                connection.Open();
                return cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// 执行查询语句，结果在Tables[0]中
        /// </summary>
        /// <param name="SQLString"></param>
        /// <returns></returns>
        public static DataSet Query(string SQLString)
        {
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            using (SqliteCommand cmd = new SqliteCommand(SQLString, connection))
            {
                connection.Open();
                DataSet ds = new DataSet();
                DataTable table = new DataTable();
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    table.Load(reader);
                }
                ds.Tables.Add(table);
                return ds;
            }
        }
    }
}
