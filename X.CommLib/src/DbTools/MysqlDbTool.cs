/*
 * Adapts the generic DbTool to MySQL, where connections come from server, database, account,
 * password and charset instead of a file, so the file-based members throw NotImplementedException.
 * Schema generation maps .NET types to MySQL types and stores bool columns as byte. Names are
 * quoted with backticks, every auto-increment column must be a primary key, and CREATE TABLE gets
 * ENGINE and DEFAULT CHARSET appended. Inserted ids are read back with LAST_INSERT_ID().
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using MySql.Data.MySqlClient;
using X.CommLib.Miscellaneous;
using X.CommLib.Office;

namespace X.CommLib.DbTools
{
    public class MysqlDbTool : DbTool<MySqlConnection, MySqlCommand, MySqlTransaction>
    {
        private static void Test()
        {
            var dbTool = new MysqlDbTool();
            using (var connection = dbTool.CreateConnection("localhost", "cugroup", "root", "<password>", "utf8"))
            {
                DbHelper.Testdbtools(dbTool, connection,"testTable");
            }

        }

        /// <summary>
        /// 创建一个到mysql数据库的连接
        /// </summary>
        /// <param name="server"></param>
        /// <param name="database"></param>
        /// <param name="account"></param>
        /// <param name="pass"></param>
        /// <param name="charset">连接字符集，如果为空则使用mysql server默认的设置</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">未定义server,database,account等参数</exception>
        /// <exception cref="ObjectDisposedException">获取链接失败</exception>
        /// <exception cref="FormatException">设置链接参数错误</exception>
        public MySqlConnection CreateConnection(string server, string database, string account = "root", string pass = "", string charset = "utf8")
        {
            // Only fills a MySqlConnectionStringBuilder; no server is contacted at this point.
            var builder =CreateConnectionStringBuilde(server,database,account,pass,charset);
            // GetConnectionString(true) keeps the password in the text, which the base
            // CreateConnection needs in order to log in.
            string connString = builder.GetConnectionString(true);
            return CreateConnection(connString);
        }
        /// <summary>
        /// Sets the five values as given. No validation or connection happens here, so callers can
        /// adjust the builder before using it.
        /// </summary>
        public MySqlConnectionStringBuilder CreateConnectionStringBuilde(string server, string database, string account = "root", string pass = "", string charset = "utf8") {
            var builder = new MySqlConnectionStringBuilder() {
                Server = server,
                Database = database,
                UserID = account,
                Password = pass,
                CharacterSet = charset
            };
            return builder;
        }

        /// <summary>
        /// 不支持该操作
        /// </summary>
        /// <param name="dbPath"></param>
        /// <param name="overWrite"></param>
        /// <exception cref="NotImplementedException">不支持该操作</exception>
        public override void CreateDbFile(string dbPath, bool overWrite = false)
        {
            throw new NotImplementedException("不支持该操作");
        }
        /// <summary>
        /// 不支持该操作
        /// </summary>
        /// <param name="dbPath"></param>
        /// <exception cref="NotImplementedException">不支持该操作</exception>
        public override string GetConnectionString(string dbPath)
        {
            throw new NotImplementedException("不支持该操作");
        }
        public override string FormatColumnName(string columnName)
        {
            // Example: Order becomes `Order`, which lets reserved words serve as table or column
            // names.
            return string.Format("`{0}`", columnName);
        }
        public override long GetLastInsertRowId(DbConnection connection, DbTransaction transaction = null)
        {
            // MySQL keeps LAST_INSERT_ID per connection, so this must run on the connection that
            // did the insert. The query itself runs with a null transaction.
            var val = ExecuteScalar(connection, "select LAST_INSERT_ID(); ",null);
            return Convert.ToInt64(val);
        }

        public override string GetSqlDataTypeString(DataColumn column)
        {
            Type columnType = column.DataType;
            int columnLenght = column.MaxLength;
            // bool maps to tinyint, matching CreateDataColumn, which already turns bool columns
            // into byte.
            var typeMaps = new Dictionary<Type, string>() {
                    { typeof(int),"int"},
                    { typeof(long),"bigint"},
                    { typeof(short),"smallint"},
                    { typeof(byte),"tinyint"},
                    { typeof(bool),"tinyint"},
                    { typeof(float),"float"},
                    { typeof(double),"double"},
                    { typeof(DateTime),"DATETIME"},
                    { typeof(TimeSpan),"TIME"},
                    { typeof(string),"text" },
                    { typeof(byte[]),"BLOB" }
                 };

            string dataType;
            // DataColumn.MaxLength is -1 when unset, so only strings with an explicit length from
            // 0 to 19999 become varchar. For example, MaxLength 128 gives varchar, while -1 falls
            // through to the map and gives text.
            if (columnType == typeof(string) && columnLenght < 20000 && columnLenght >= 0)
            {
                dataType = "varchar";
            }
            else
            {
                // Types missing from the map, such as decimal or Guid, raise
                // NotSupportedException.
                if (!typeMaps.TryGetValue(columnType, out dataType))
                {
                    throw new NotSupportedException(string.Format("不支持的数据类型：{0}", columnType));
                }
            }
            return dataType;
        }
        public override DataColumn CreateDataColumn(string columnName, Type columnType, object defaultValue = null, bool? allowDbNull = default(bool?), int? maxLenght = default(int?), bool unique = false, bool autoIncrement = false)
        {
            // bool columns are created as byte so the stored type fits tinyint. A bool default
            // becomes 1 or 0, so default true yields a byte column defaulting to 1.
            if (columnType == typeof(bool)) {
                columnType = typeof(byte);
                if (defaultValue is bool) {
                    defaultValue = ((bool)defaultValue ? 1 : 0);
                }
            }   
           return base.CreateDataColumn(columnName, columnType, defaultValue, allowDbNull, maxLenght, unique, autoIncrement);
        }
        protected override string GenerateCreateAutoIncrementColumnSql(DataColumn column)
        {
            var dataType = GetSqlDataTypeString(column);
            // No default value is passed, so the auto-increment column carries none.
            // AUTO_INCREMENT is appended after the base column SQL.
            var baseSql = GenerateCreateColumnSql(column.ColumnName, dataType, column.AllowDBNull, column.Unique, column.MaxLength);
            return string.Format("{0} AUTO_INCREMENT", baseSql);

        }
        protected override string GenerateCreateColumnSql(string propertyName, string dataType, bool allowNull, bool unique = false, Int32? maxLen = null, object defValue = null)
        {
            // A non-null default is wrapped in single quotes, so 32 becomes '32'. DBNull is
            // treated the same as no default.
            var defString = (defValue == null || defValue is System.DBNull) ? null : string.Format("'{0}'", defValue);
            // Any explicit default on a DATETIME column, DateTime.MinValue included, is replaced
            // by NOW(), so the given date is not kept.
            if (string.Compare("DATETIME",dataType, StringComparison.OrdinalIgnoreCase) == 0 && defString != null  ) {
               // 'defValue' is an invalid default value for 'ActivityDate'
                defString = "NOW()";
            }
            return base.GenerateCreateColumnSql(propertyName, dataType, allowNull, unique, maxLen,defString);
        }

        public override string[] GenerateCreateColumnsSql(DataColumn[] columns, string[] primaryKeyNames = null)
        {
            var autoIncrementColumn = Array.FindAll(columns, column => { return column.AutoIncrement; });


            // With no key list, the auto-increment columns themselves become the primary key. For
            // example, DataId with AutoIncrement and a null list gives primaryKeyNames {"DataId"}.
            if (primaryKeyNames==null || primaryKeyNames.Length==0) {
               primaryKeyNames = Array.ConvertAll(autoIncrementColumn, column => { return column.ColumnName; });
            }
            // Every auto-increment column must appear in the key list, compared ignoring case.
            // Otherwise ApplicationException is thrown before any SQL is built.
            foreach (var column in autoIncrementColumn) {
                var keyIndex=Array.FindIndex(primaryKeyNames, keyName => { return string.Compare(column.ColumnName, keyName, StringComparison.OrdinalIgnoreCase)==0; });
                if (keyIndex == -1) {
                    throw new ApplicationException(string.Format("请将自增列{0}设置为主键", column.ColumnName));
                }
            }
            // Unique columns already carry UNIQUE in their own definition, which MySQL keeps as a
            // UNIQUE KEY of the column's name; a second UNIQUE KEY clause of that name is refused.
            return base.GenerateCreateColumnsSql(columns, primaryKeyNames);
        }

        /// <summary>
        /// 建表方法
        /// mysql对应的存储引擎包括：合并，内存，myisam，csv，archive，firderated,innodb
        /// 用到的存储引擎有：innodb，myisam
        /// </summary>
        /// <param name="connection">mysql连接</param>
        /// <param name="tableName">表名</param>
        /// <param name="columns">要创建的字段列表</param>
        /// <param name="primaryKeyNames"></param>
        /// <returns></returns>
        public override bool CreateTable(DbConnection connection, string tableName, DataColumn[] columns, string[] primaryKeyNames , string attachContent="", DbTransaction transaction=null)
        {
            // The attachContent argument is not used; tables created through the shared signature
            // always get MyISAM and utf8.
            return CreateTable(connection,tableName, columns, primaryKeyNames,"MyISAM", "utf8", transaction);
        }
        public bool CreateTable(DbConnection connection, string tableName, DataColumn[] columns, string[] primaryKeyNames, string engine,string charset, DbTransaction transaction = null)
        {
            // Example: "InnoDB" and "utf8mb4" give "ENGINE=InnoDB DEFAULT CHARSET=utf8mb4". An
            // empty engine or charset leaves an empty slot, so the join can start or end with a
            // space.
            string attachContent = string.Join(" ", new string[]
            {
                string.IsNullOrEmpty(engine) ? string.Empty : string.Format("ENGINE={0}",engine),
                string.IsNullOrEmpty(charset)  ? string.Empty : string.Format("DEFAULT CHARSET={0}",charset)
            });
            return base.CreateTable(connection, tableName, columns, primaryKeyNames, attachContent, transaction);

        }
    }
}
