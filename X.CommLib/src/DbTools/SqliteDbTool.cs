/*
 * Wraps System.Data.SQLite for the generic DbTool. It creates database files, can set a password
 * on them, builds connection strings that store DateTime as ticks, and renames columns inside one
 * transaction. CreateConnection can call CreateDbFile, which opens a password-less connection to
 * apply the password, so a password is set only after the file exists. Column SQL wraps defaults
 * in double quotes, turns any DATETIME default into the current local time, and gives TEXT columns
 * COLLATE NOCASE. Inserted ids come from last_insert_rowid().
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Text;
using Dapper;
using X.CommLib.Miscellaneous;
using X.CommLib.Office;

namespace X.CommLib.DbTools
{
    public class SqliteDbTool : DbTool<SQLiteConnection, SQLiteCommand, SQLiteTransaction>
    {
        #region 其他函数
        /// <summary>
        /// 修改sqlite数据库密码
        /// </summary>
        /// <param name="dbPath"></param>
        /// <param name="pass">新的密码</param>
        /// <param name="oldPass">旧的密码</param>
        public void ChangePass(string dbPath, string pass, string oldPass = null)
        {
            // autoCreate is false so a missing file is not created under the old password. The
            // connection is disposed once the change is made.
            using (var connection = CreateConnection(dbPath, oldPass, false))
            {
                ChangePass(connection, pass);
            }
        }
        /// <summary>
        /// 用ALTER TABLE ... RENAME COLUMN修改列名，表的索引随之修改
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="tableName"></param>
        /// <param name="columnsName"></param>
        /// <returns></returns>
        public int ChangeColumnName(SQLiteConnection connection,string tableName, params KeyValuePair<string,string>[]  columnsName)
        {
            // An empty list returns 0 without starting a transaction.
            if (columnsName.Length == 0)
            {
                return 0;
            }
            var sbdSql = new StringBuilder();
            // writable_schema is on while the columns are renamed and turned back off at the end
            // of the same batch.
            sbdSql.AppendLine("PRAGMA writable_schema=1;");
            // Each pair maps an old name to a new one. For example, ("Nm","Name") adds one RENAME
            // COLUMN statement from Nm to Name, with the table and both column names passed
            // through FormatColumnName.
            foreach (var col in columnsName)
            {
                // SQLite renames the column however the table's SQL spells it, leaves the same text
                // inside other names, types or defaults alone, and changes the indexes with it.
                var colNameSql=string.Format("ALTER TABLE {0} RENAME COLUMN {1} TO {2};", FormatColumnName(tableName),FormatColumnName(col.Key),FormatColumnName(col.Value));
                sbdSql.AppendLine(colNameSql);
            }
            sbdSql.AppendLine("PRAGMA writable_schema=0;");
            // BeginTransaction is called directly, so the connection must already be open. One
            // failing rename rolls back the whole batch, and the exception is then rethrown.
            var tran = connection.BeginTransaction();
            try
            {
                var result = connection.Execute(sbdSql.ToString(), null, transaction: tran);
                tran.Commit();
                return result;
            }
            catch
            {
                tran.Rollback();
                throw;
            }
        }

        /// <summary>
        /// 修改数据库密码
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="pass">新的密码</param>
        public void ChangePass(SQLiteConnection connection, string pass)
        {
            // Opens the connection only if NeedOpenConnection asks for it, and closes it in
            // finally only in that case, leaving a caller-opened connection open.
            var bNeedOpen = NeedOpenConnection(connection);
            if (bNeedOpen)
            {
                connection.Open();
            }
            try
            {

                connection.ChangePassword(pass);

            }
            finally
            {
                if (bNeedOpen)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// 创建一个Sqlite链接
        /// </summary>
        /// <param name="dbPath">数据库文件路径</param>
        /// <param name="pass">密码</param>
        /// <param name="autoCreate">如果数据库文件不存在是否自动创建数据库文件</param>
        public SQLiteConnection CreateConnection(string dbPath, string pass, bool autoCreate=true)
        {
            // Only a missing file is created, and it is created with the same pass. The returned
            // connection is not opened.
            if (autoCreate && !File.Exists(dbPath))
            {
                CreateDbFile(dbPath, pass);
            }
            string connString = GetConnectionString(dbPath, pass);
            return new SQLiteConnection(connString);
        }
        /// <summary>
        /// 创建Sqlite数据库文件
        /// </summary>
        /// <param name="dbPath"></param>
        /// <param name="pass"></param>
        /// <param name="overWrite"></param>
        /// <exception cref="ArgumentNullException">dbPath为空</exception>
        /// <exception cref="FileLoadException">数据文件已存在</exception>
        /// <exception cref="DirectoryNotFoundException">无法创建目录</exception>
        /// <exception cref="IOException">写入文件失败</exception>
        /// <exception cref="Exception">创建数据库文件失败</exception>
        public void CreateDbFile(string dbPath, string pass, bool overWrite = false)
        {
            // An existing file throws FileLoadException unless overWrite is set, in which case it
            // is deleted first.
            if (File.Exists(dbPath))
            {
                if (overWrite)
                {
                    File.Delete(dbPath);
                }
                else
                {
                    throw new FileLoadException("数据库文件已经存在", dbPath);
                }

            }
            var dbDirectory = Path.GetDirectoryName(dbPath);
            if (!string.IsNullOrEmpty(dbDirectory) && !Directory.Exists(dbDirectory))
            {
                Directory.CreateDirectory(dbDirectory);
            }
            // CreateFile writes an empty database. With no pass, the method stops here.
            SQLiteConnection.CreateFile(dbPath);
            if (string.IsNullOrEmpty(pass))
            {
                return;
            }
            // Reconnects with an empty password, because the new file has none yet, then sets
            // pass. autoCreate false keeps CreateConnection from calling back into this method.
            using (var connection = CreateConnection(dbPath, string.Empty, false))
            {
                connection.Open();
                ChangePass(connection, pass);
            }

        }
        /// <summary>
        /// 创建一个Sqlite数据库文件
        /// </summary>
        /// <param name="dbPath"></param>
        /// <param name="overWrite"></param>
        public override void CreateDbFile(string dbPath, bool overWrite = false)
        {
            CreateDbFile(dbPath, null, overWrite);
        }
        /// <summary>
        /// Uses / as the escape character and doubles quotes. The / entry comes first so slashes
        /// added for later characters are not doubled again. For example, 50%_a'b becomes
        /// 50/%/_a''b. A null str gives an empty string, since StringBuilder treats null as empty.
        /// </summary>
        public string EscapeString(string str)
        {
            var dicEscapes = new List<KeyValuePair<String, String>>()
            {
                {new KeyValuePair<string, string>("/", @"//")},
                {new KeyValuePair<string, string>("'", @"''")},
                {new KeyValuePair<string, string>("[", @"/[")},
                {new KeyValuePair<string, string>("]", @"/]")},
                {new KeyValuePair<string, string>("%", @"/%")},
                {new KeyValuePair<string, string>("&", @"/&")},
                {new KeyValuePair<string, string>("_", @"/_")},
                {new KeyValuePair<string, string>("(", @"/(")},
                {new KeyValuePair<string, string>(")", @"/)")}
            };
            var sb = new StringBuilder(str);
            foreach (var pair in dicEscapes)
            {
                sb.Replace(pair.Key, pair.Value);
            }
            return sb.ToString();
        }
        /// <summary>
        /// 根据文件获取链接串
        /// </summary>
        /// <param name="dbPath"></param>
        /// <returns></returns>
        public override string GetConnectionString(string dbPath)
        {
            // string.Empty means no Password key is written.
            return GetConnectionString(dbPath, string.Empty);
        }
        /// <summary>
        /// 以密码方式创建链接信息
        /// </summary>
        /// <returns></returns>
        public string GetConnectionString(string dbPath, string pass)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder()
            {
                DataSource = dbPath
            };
            if (!string.IsNullOrEmpty(pass))
            {
                connectionStringBuilder.Password = pass;
            }
            // Ticks makes DateTime values round-trip as tick counts instead of formatted text.
            connectionStringBuilder.DateTimeFormat = SQLiteDateFormats.Ticks;


            return connectionStringBuilder.ToString();
        }

        public override long GetLastInsertRowId(DbConnection connection, DbTransaction transaction = null)
        {
            // last_insert_rowid() belongs to the connection, so this must run on the connection
            // that did the insert. The query runs in the given transaction.
            var val = ExecuteScalar(connection, "select last_insert_rowid(); ",transaction);
            return Convert.ToInt64(val);
        }
        protected override string FormatPrimaryKeyName(string keyName)
        {
            // Example: DataId becomes DataId wrapped in double quotes.
            return string.Format("\"{0}\"", keyName);

        }


        #endregion

        #region  实现重写方法
        protected override string GenerateCreateColumnSql(string propertyName, string dataType, bool allowNull, bool unique = false, Int32? maxLen = null, object defValue = null)
        {
            // A non-null default is wrapped in double quotes, so 32 becomes "32". On a DATETIME
            // column, any default, whatever its value, becomes the current local date and time
            // instead.
            var defString = (defValue == null || defValue is System.DBNull) ? null : string.Format("\"{0}\"", defValue);
            if (string.Compare("DATETIME", dataType, StringComparison.OrdinalIgnoreCase) == 0 && defString != null)
            {
                defString = "(datetime('now','localtime'))";
            }

            return base.GenerateCreateColumnSql(propertyName, dataType, allowNull, unique, maxLen, defString);
        }
        /// <summary>
        /// Pieces are joined in the order name, type with length, collation, unique, null and
        /// default, and empty pieces leave extra spaces. TEXT columns, as matched by
        /// StringExtension.Same, get COLLATE NOCASE.
        /// </summary>
        protected override string BuildCreateColumnSql(string propertyName, string dataType, string dataLen, string isUnique, string isNull, string defValue) {
            string strColCollate = string.Empty;
            if (StringExtension.Same(dataType, "TEXT", true)) {
                strColCollate = "COLLATE NOCASE";
            }
            return string.Format("{0} {1}{2} {3} {4} {5} {6} ", FormatColumnName( propertyName), dataType, dataLen, strColCollate, isUnique, isNull, defValue);
        }
        #endregion

        #region 单元测试
        

        private static void Test()
        {
            StopWatcher stopWatcher = new StopWatcher("数据库测试");

            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string dbPath = Path.Combine(desktopPath, "测试.db3");
            SqliteDbTool dbTool = new SqliteDbTool();
            stopWatcher.Start("启动");
            // The file is created with the password when missing, and StopWatcher records open,
            // test and close times.
            using (var connection = dbTool.CreateConnection(dbPath, "pass", true))
            {
                stopWatcher.Recode("打开链接");
                DbHelper.Testdbtools(dbTool, connection, "postList");

                stopWatcher.Recode("数据测试");
            }
            stopWatcher.Recode("关闭链接");
            stopWatcher.Stop("停止");


        }

        #endregion
    }
}
