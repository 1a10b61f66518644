/*
 * Keeps an obsolete static entry point for SQLite work by forwarding each call elsewhere. Type
 * mapping, connections, database creation and the last insert id go to SqliteDbCreater.
 * Insert-command setup goes to a new DbHelper, and typed reads from a data reader go to a
 * MySqlTools instance. The class holds no state of its own, so its calls need no particular order.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using X.CommLib.DataBase;
using X.CommLib.DbTools;

namespace X.CommLib.DataBase
{
    /// <summary>
    /// Sqlite的助手类
    /// </summary>
    [Obsolete("请使用 SqliteDbTool",false)]
    public static class SqliteHelper
    {
        private static void Test()
        {
            var conn =CreateConnection(@"C:\Users\demo\Desktop\工作临时目录\BradeNia1 数据\CustomerRepository_nokey.db");
            // Lists column information for the customerInfo table over the connection just made.
            var tableInfo = DataBaseTools.GetTableColumnInfos(conn, "customerInfo");
            foreach (var info in tableInfo)
            {
                
            }
        }

        [Obsolete("请使用 SqliteDbCreater",false)]
        public static string GetSqliteDataType(Type type)
        {
            // Type-to-column-type mapping lives in SqliteDbCreater; this method only forwards.
            return SqliteDbCreater.GetSqliteDataType(type);
        }

        [Obsolete("请使用 SqliteDbCreater", false)]
        public static SQLiteConnection CreateConnection(string filePath, string pass = null, bool autoCreate = true)
        {
            // The defaults, no password and autoCreate true, reach SqliteDbCreater unchanged.
            return SqliteDbCreater.CreateConnection(filePath, pass, autoCreate);
        }
        [Obsolete("请使用 SqliteDbCreater", false)]
        public static void CreateDataBase(string filePath, string pass)
        {
            SqliteDbCreater.CreateDataBase(filePath, pass);
        }
        [Obsolete("请使用 SqliteDbCreater", false)]
        public static long GetLastInsertId(SQLiteConnection connection)
        {
            // Forwards to GetLastInsertRowId under a different name; the connection is passed as
            // given.
            return SqliteDbCreater.GetLastInsertRowId(connection);
        }



        public static void InitInsertSql(SQLiteCommand cmd, string tableName, IDictionary<string, object> values)
        {
            var dbtool = new DbHelper();
            // A new DbHelper is built on each call; the method returns nothing, so its effect is
            // whatever InitInsertCommand does to cmd.
            dbtool.InitInsertCommand(cmd, tableName, values);
        }


        /// <summary>
        /// 从reader中读取对应的字符串类型的数据
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="key"></param>
        /// <param name="defVal">默认值,如果没有该值时返回的值</param>
        /// <returns></returns>
        [Obsolete("请使用SqlTools", false)]
        public static string ReadDataString(DbDataReader reader, string key, string defVal = null)
        {
            // String reads share the generic path and its MySqlTools reader.
            return ReadDataValue<string>(reader, key, defVal);
        }
        /// <summary>
        /// Returns defVal when the reader has no value for key, per the documented parameter.
        /// </summary>
        [Obsolete("请使用SqlTools", false)]
        public static T ReadDataValue<T>(DbDataReader reader, string key, T defVal = default(T))
        {
            // The read is delegated to a MySqlTools instance typed as SqlTools, whatever the
            // reader's provider.
            SqlTools tool = new MySqlTools();
            return tool.ReadDataValue<T>(reader, key, defVal);
        }
    }



}
