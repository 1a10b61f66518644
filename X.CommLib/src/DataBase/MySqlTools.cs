/*
 * Provides MySQL-specific table, column and connection helpers on top of SqlTools. The
 * CreateDbHelper override makes the inherited SqlTools wrappers use a MysqlDbTool, and each public
 * method here also builds a new MysqlDbTool and forwards to it, so no helper state carries between
 * calls. AutoCreateDataTable picks a path: it checks for the table, then calls either
 * CreateDataTable or UpdateDataTable. The base-class CreateDataTable entry point casts to
 * MySqlConnection and reaches the same MySQL overload.
 */
using System;
using System.Data;
using System.Data.Common;
using MySql.Data.MySqlClient;
using X.CommLib.DbTools;

namespace X.CommLib.DataBase
{
    /// <summary>
    ///     MySql数据库工具
    /// </summary>
    public class MySqlTools : SqlTools
    {
        /// <summary>
        /// SqlTools calls CreateDbHelper once per wrapper call, so CreateDataColumn,
        /// CreateCreateIndex, the read helpers and the insert and update wrappers each get a fresh
        /// MysqlDbTool.
        /// </summary>
        protected override DbHelper CreateDbHelper()
        {
            return new MysqlDbTool();
        }

        /// <summary>
        /// Builds a sample table; it is not called anywhere in this class.
        /// </summary>
        private void Test()
        {
            CreateDataColumn("IsP4p", typeof (bool), 0);
            using (
                MySqlConnection conn = CreateSqlConnection("localhost", "TComDb", "root", "PASSWORD_PLACEHOLDER", "utf8")
                )
            {
                // The connection is opened before the table is checked and built, and the using
                // block disposes it afterwards.
                conn.Open();
                DataColumn[] columns =
                {
                    CreateAutoIncrementDataColumn("DataId"),
                    CreateDataColumn("CompanyName", typeof (string), string.Empty, false, 128),
                    CreateDataColumn("RunModel", typeof (string), string.Empty, false, 64),
                    CreateDataColumn("MainBusiness", typeof (string), null, false, null),
                    CreateDataColumn("RegistData", typeof (DateTime), DateTime.MinValue, false, null),
                    CreateDataColumn("TrustNumber", typeof (int), null, false),
                    CreateDataColumn("IsP4p", typeof (bool))
                };
                // DataId is passed as the only primary key. On a database without this table, the
                // call goes to CreateDataTable with the MyISAM and utf8 defaults.
                AutoCreateDataTable(conn, "测试", columns, new[] {"DataId"});
                // Clone creates a copy of the connection. Closing happens through the using block.
                conn.Clone();
            }
        }

        public void UpdateDataTable(MySqlConnection conn, string tableName, DataColumn[] columns)
        {
            // The columns are handed over as they are. How an existing table is changed to match
            // them is decided by MysqlDbTool.UpdateTable.
            var dbTools = new MysqlDbTool();
            dbTools.UpdateTable(conn, tableName, columns);
        }

        public bool DataTableIsExist(MySqlConnection conn, string tableName)
        {
            var dbTools = new MysqlDbTool();
            return dbTools.UserTableIsExist(conn, tableName);
        }

        /// <summary>
        /// Creates the table if it is missing. Otherwise it updates the existing table from
        /// columns, and engine, charset and primaryKeys are not used on that path.
        /// </summary>
        public void AutoCreateDataTable(MySqlConnection conn, string tableName, DataColumn[] columns,
            string[] primaryKeys, string engine = "MyISAM", string charset = "utf8")
        {
            // Example: the first call on a database without the table creates it, and a second
            // call with the same arguments takes the update branch instead.
            if (!DataTableIsExist(conn, tableName))
            {
                CreateDataTable(conn, tableName, columns, primaryKeys, engine, charset);
            }
            else
            {
                UpdateDataTable(conn, tableName, columns);
            }
        }

        public void CreateDataTable(MySqlConnection conn, string tableName, DataColumn[] columns,
            string[] primaryKeys, string engine = "MyISAM", string charset = "utf8")
        {
            var dbTools = new MysqlDbTool();
            dbTools.CreateTable(conn, tableName, columns, primaryKeys, engine, charset);
        }

        /// <summary>
        /// Throws InvalidCastException unless conn is a MySqlConnection. The table is always
        /// created with MyISAM and utf8.
        /// </summary>
        public override void CreateDataTable(System.Data.Common.DbConnection conn, string tableName, DataColumn[] columns,
            string[] primaryKeys)
        {
          // The cast selects the six-argument MySQL overload above, which is the only one that
          // takes an engine and a charset.
          this.CreateDataTable((MySqlConnection)conn,tableName,columns,primaryKeys,"MyISAM","utf8");
        }

        /// <summary>
        ///     创建自动增强的列
        /// </summary>
        public DataColumn CreateAutoIncrementDataColumn(string name)
        {
            var dbTools = new MysqlDbTool();
            return dbTools.CreateAutoincrementDataColumn(name);
        }


        public MySqlConnectionStringBuilder CreateConnectionStringBuilde(string server, string database, string id,
            string pass,
            string charset = "utf8")
        {
            var dbTools = new MysqlDbTool();
            return dbTools.CreateConnectionStringBuilde(server, database, id, pass, charset);
        }

        public MySqlConnection CreateSqlConnection(string server, string database, string id, string pass,
            string charset = "utf8")
        {
            var dbTools = new MysqlDbTool();
            return dbTools.CreateConnection(server, database, id, pass, charset);
        }

        /// <summary>
        /// connName is looked up by MysqlDbTool.CreateConnectionFromConfig.
        /// </summary>
        public MySqlConnection CreateSqlConnectionFromConfig(string connName)
        {
            var dbTools = new MysqlDbTool();
            return dbTools.CreateConnectionFromConfig(connName);
        }

        /// <summary>
        /// Unlike the overload that takes server, database, id and password, this one hands a full
        /// connection string to MysqlDbTool.CreateConnection.
        /// </summary>
        public MySqlConnection CreateSqlConnection(string connectionString)
        {
            var dbTools = new MysqlDbTool();
            return dbTools.CreateConnection(connectionString);
        }
    }
}
