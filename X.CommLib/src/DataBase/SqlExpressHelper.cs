/*
 * Creates a SQL Server database whose data (.mdf) and log (.ldf) files are placed in a chosen
 * directory. It connects to the master database on the local server with Windows authentication
 * and issues CREATE DATABASE. Names and paths are bracket-quoted or quote-escaped before being
 * placed into the statement.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Data;
namespace X.CommLib.DataBase
{
    public class SqlExpressHelper
    {
        public void Test()
        {
            CreateDataBase("TestDb", @"C:\Users\demo\Desktop\");
        }
        /// <summary>
        /// For dbFileName TestDb and directory dir, the logical names are TestDb_Data and
        /// TestDb_log and the files are dir\TestDb.mdf and dir\TestDb.ldf. The data file starts at
        /// 2 MB with a 10 MB cap, the log at 1 MB with a 5 MB cap, and both grow by 10%.
        /// </summary>
        public static void CreateDataBase(string dbFileName, string dbDir)
        {
            if (string.IsNullOrEmpty(dbFileName))
            {
                throw new ArgumentNullException("dbFileName", "数据库名称不能为空");
            }
            if (string.IsNullOrEmpty(dbDir))
            {
                throw new ArgumentNullException("dbDir", "数据库保存目录路径");
            }
            // Makes sure the target folder exists before the server is asked to place files there.
            if (Directory.Exists(dbDir) == false)
                Directory.CreateDirectory(dbDir);

            // 数据文件的逻辑名： [Shared_Data]
            string datafileName = string.Format("{0}_Data", dbFileName);
            // 事务日志的逻辑名： [Shared_log]
            string logfileName = string.Format("{0}_log", dbFileName);

            // 数据文件的物理名： 默认为：MyDb.mdf
            string dataPhyFileName = Path.Combine(dbDir, dbFileName + ".mdf");

            // 日志文件的物理名： 默认为：MyDb.ldf
            string logfilePhyName = Path.Combine(dbDir, dbFileName + ".ldf");

            SqlConnection conn = new SqlConnection("Server=localhost;Integrated security=SSPI;database=master");
            var createsql = string.Format(@"
                CREATE DATABASE {0} ON PRIMARY (NAME = {1}, FILENAME = '{2}', SIZE = 2MB, MAXSIZE = 10MB, FILEGROWTH = 10%) 
                LOG ON (NAME = {3},  FILENAME = '{4}', SIZE = 1MB, MAXSIZE = 5MB,FILEGROWTH = 10%) ",
                 QuoteIdentifier(dbFileName), QuoteIdentifier(datafileName), EscapeLiteral(dataPhyFileName), QuoteIdentifier(logfileName), EscapeLiteral(logfilePhyName));

            SqlCommand cmd = new SqlCommand(createsql, conn);
            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            finally
            {
                if (conn.State == System.Data.ConnectionState.Open)
                    conn.Close();
            }


        }

        /// <summary>
        /// Doubles any closing bracket so the name stays a single identifier, e.g. a]b becomes
        /// [a]]b].
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Doubles single quotes so the value fits inside a T-SQL string literal, e.g. O'Neil
        /// becomes O''Neil.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value.Replace("'", "''");
        }


    }
}
