/*
 * A static facade kept for older callers. Nearly every member creates a new OleDbTool, ExcelDbTool
 * or DbHelper, or calls DataBaseTools, and returns what it gets back, so calls share no state.
 * ExecuteSqlCommands is the exception: it runs a batch of SQL on a connection the caller supplies,
 * optionally inside one transaction. It reports a failing statement through the nested
 * ExecuteSqlException. Connections returned by CreateConnection belong to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Xml.Linq;
using X.CommLib.DataBase;
using X.CommLib.DbTools;

namespace X.CommLib.DataBase
{
    [Obsolete("不再推荐使用，请使用OleDbTool及ExcelDbTool")]
    public static class OleDataBaseHelper
    {
        /// <summary>
        /// Read from a new OleDbTool on every access, so it reports whatever that tool gives as its
        /// default.
        /// </summary>
        public static string DefaultProvider { get { return new OleDbTool().DefaultProvider; } }
        private static void Test()
        {
            string dbPath = @"E:\Develop\MyCodes\AliFaFa\AliFaFa.Data\UserData.mdb";
            dbPath = @"E:\Develop\MyCodes\Fax\XFax\X.Fax.Client\X.Fax.Client.Data\DataBase\Datas.mdb";
            var connStr = GetAccessConectStr(dbPath);
            OutputDBSchema(connStr);
        }

        public static OleDbConnection CreateConnection(string dbPath, string provider = null)
        {
            var tool = new OleDbTool();
            return tool.CreateConnection(dbPath, provider, true);
        }

        /// <summary>
        /// 创建一个空的access数据库
        /// </summary>
        /// <param name="dbPath"></param>
        /// <param name="overWrite"></param>
        public static void CreateAccessDataBase(string dbPath, bool overWrite = false, string provider = null)
        {
            var tool = new OleDbTool();
            tool.CreateDbFile(dbPath, overWrite, provider);
        }

        /// <summary>
        /// CreateConnection and CreateAccessDataBase pass a null provider through, but this method
        /// defaults to the Jet 4.0 provider, so a caller who wants another engine must name it.
        /// </summary>
        public static string GetAccessConectStr(string dbPath, string provider = "Microsoft.Jet.OLEDB.4.0")
        {
            var tool = new OleDbTool();
            return tool.GetConnectionString(dbPath, provider);
        }

        /// <summary>
        /// Every option is forwarded unchanged to ExcelDbTool.GetConnectionString, including the
        /// header and readasTxt flags.
        /// </summary>
        public static string GetExcelConnectionString(string filePath, string excelVer = null, string provider = null, bool header = false, bool readasTxt = false)
        {
            var tool = new ExcelDbTool();
            return tool.GetConnectionString(filePath, excelVer, provider, header, readasTxt);
        }

        
        public static bool IsAccessAceEnagineProvider(string provider)
        {
            return new OleDbTool().IsAccessAceEnagineProvider(provider);
        }
        public static bool IsAccessJetEnagineProvider(string provider)
        {
            return new OleDbTool().IsAccessJetEnagineProvider(provider);
        }
        public static bool UserColumnIsExist(OleDbConnection conn, string tableName, string columnName)
        {
            return new OleDbTool().UserColumnIsExist(conn, tableName, columnName);
        }

        public static bool UserTableIsExist(OleDbConnection conn, string tableName)
        {
            return DataBaseTools.UserTableIsExist(conn, tableName);
        }
        public static bool UserIndexIsExist(OleDbConnection conn, string indexName)
        {
            return DataBaseTools.UserIndexIsExist(conn, indexName);
        }

        /// <summary>
        /// The connection is only constructed here, not opened, and it is disposed when
        /// DataBaseTools.OutputDBSchema returns or throws.
        /// </summary>
        public static void OutputDBSchema(string connStr)
        {
            using (var conn = new OleDbConnection(connStr))
            {
                DataBaseTools.OutputDBSchema(conn);
            }
        }

        /// <summary>
        /// Prepares the caller's command through DbHelper.InitInsertCommand from tableName and the
        /// name/value pairs; nothing is executed here.
        /// </summary>
        public static void InitInsertSql(OleDbCommand cmd, string tableName, IDictionary<string, object> values)
        {
            var dbtool = new DbHelper(); 
            dbtool.InitInsertCommand(cmd, tableName, values);
        }

        /// <summary>
        /// Runs the statements in order and returns the sum of their ExecuteNonQuery results, e.g.
        /// two updates touching 3 and 2 rows return 5; statements that affect no rows, such as DDL,
        /// report -1 and lower the sum. An empty array returns 0.
        /// </summary>
        public static int ExecuteSqlCommands(OleDbConnection conn, string[] sqls, bool enableTransaction = false)
        {
            // The state on entry decides whether finally closes the connection again, so a
            // connection the caller already had open stays open.
            ConnectionState oldstate = conn.State;
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }
            try
            {
                OleDbTransaction transction = null;
                // Without a transaction, statements that ran before a failure stay applied.
                if (enableTransaction)
                {
                    transction = conn.BeginTransaction();
                }
                int ret = 0;
                try
                {
                    foreach (var sqlcmd in sqls)
                    {
                        try
                        {
                            // Each command is bound to the transaction (null when disabled),
                            // because OLE DB refuses to run a command on a connection with a
                            // pending transaction unless the command is enlisted in it.
                            var command = new OleDbCommand(sqlcmd, conn, transction);
                            ret += command.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            // Wraps the failure with the offending SQL text so the caller can see
                            // which statement broke the batch; the outer catch still receives it
                            // and rolls back.
                            throw new ExecuteSqlException("运行sql命令时发生异常", sqlcmd, e);
                        }
                    }
                    if (transction != null)
                        transction.Commit();
                    return ret;
                }
                catch
                {
                    if (transction != null)
                    {
                        transction.Rollback();
                    }
                    throw;
                }
            }
            finally
            {
                if (oldstate == ConnectionState.Closed)
                {
                    conn.Close();
                }
            }
        }
        private static void TestGetSupportedProviders()
        {
            string[] providers = GetSupportedProviders();
            Array.ForEach(providers, provider => { });
        }
        public static string[] GetSupportedProviders()
        {
            return new OleDbTool().GetSupportedProviders();
        }

        /// <summary>
        /// sql命令执行异常
        /// </summary>
        [global::System.Serializable]
        public class ExecuteSqlException : Exception
        {
            public ExecuteSqlException() { }
            public ExecuteSqlException(string message, string sqlcommand) : base(message)
            {
                Sqlcommand = sqlcommand;
            }
            public ExecuteSqlException(string message, string sqlcommand, Exception inner) : base(message, inner)
            {
                Sqlcommand = sqlcommand;
            }
            protected ExecuteSqlException(
                global::System.Runtime.Serialization.SerializationInfo info,
                global::System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

            /// <summary>
            /// Set only by the two constructors that take a command text; otherwise it stays null.
            /// </summary>
            public string Sqlcommand { get; private set; }
        }
    }

}
