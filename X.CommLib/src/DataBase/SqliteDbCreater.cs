/*
 * A static facade over SQLite schema and connection work. Each member builds a new SqliteDbTool or
 * DbHelper and forwards its arguments, so calls share no state and need no particular order. The
 * helpers generate column, primary-key and index SQL, create or extend tables, create the database
 * file, change its password and open connections. The CreateTable overload that takes raw SQL, and
 * CreateIndex, both check for an existing object first, so repeating them is harmless.
 */
using System;
using System.Data;
using System.Data.Common;
using X.CommLib.DbTools;
namespace X.CommLib.DataBase
{
    [Obsolete("不推荐使用")]
    public static class SqliteDbCreater
    {
        /// <summary>
        /// Opens a connection and disposes it at once, leaving autoCreate at its default of true.
        /// </summary>
        private static void Test()
        {
            var dbpath =
                @"C:\Documents and Settings\Administrator\桌面\采集平台客户端\Datas\Storages\慧聪采集引擎\机械及行业设备_石油加工、勘探设备及配件_其他石油加工、勘探设备设备及配件 _ 中压变频器 石油压缩机 _ 更多.db3";
            using (var conn = CreateConnection(dbpath, "<password>"))
            {
                conn.Open();
            }
           
        }

        /// <summary>
        /// 在数据库中创建一个新的表
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="tableName"></param>
        /// <param name="columns"></param>
        /// <param name="primaryKeyNames"></param>
        public static bool CreateTable(DbConnection connection, string tableName, DataColumn[] columns, string[] primaryKeyNames = null)
        {
            // Column definitions come from the DataColumn objects, and primaryKeyNames is
            // optional; the bool returned is whatever SqliteDbTool.CreateTable reports.
            var tool = new SqliteDbTool();
            return tool.CreateTable(connection, tableName, columns, primaryKeyNames);
        }

        public static void CreateOrUpdateTable(DbConnection connection, string tableName, DataColumn[] columns, string[] primaryKeyNames = null)
        {
            // Unlike CreateTable this returns nothing, so a caller cannot tell whether the table
            // was created or altered.
            var tool = new SqliteDbTool();
            tool.CreateOrUpdateTable(connection, tableName, columns, primaryKeyNames);
        }

        public static bool CreateTable(DbConnection connection, string tableName, string createSql)
        {
            // Returns false without running createSql when tableName already exists. createSql is
            // not compared with tableName, so the two must name the same table for the check to
            // mean anything.
            var dbtool = new DbHelper();
            if (dbtool.UserTableIsExist(connection, tableName))
            {
                return false;
            }
            dbtool.ExecuteNonQuery(connection, createSql, null);
            return true;
        }

        /// <summary>
        /// Runs sqlCommand through DbHelper.ExecuteNonQuery and returns the count that call
        /// reports, not a query value.
        /// </summary>
        public static int ExecuteScalar(DbConnection connection,string sqlCommand)
        {
            var dbtool = new DbHelper();
            return dbtool.ExecuteNonQuery(connection, sqlCommand);
        }

        public static void CreateIndex(DbConnection connection, string indexName, string createIndexSql)
        {
            // Skips createIndexSql when an index named indexName already exists, so the call can
            // be repeated safely.
            var dbtool = new DbHelper();
            if (dbtool.UserIndexIsExist(connection, indexName))
            {
                return;
            }
            dbtool.ExecuteNonQuery(connection, createIndexSql);
        }


        public static string GenerateCreateIndexSql(string idxName,string tableName, params string[] columnNames)
        {
            var tool = new SqliteDbTool();
            return tool.GenerateCreateIndexSql(idxName, tableName, columnNames);
        }

        public static long GetLastInsertRowId(DbConnection connection)
        {
            var tool = new SqliteDbTool();
            return tool.GetLastInsertRowId(connection);
        }


        public static void CreateDataBase(string filePath, string pass)
        {
            var tool = new SqliteDbTool();
            tool.CreateDbFile(filePath, pass);
        }

        /// <summary>
        /// pass defaults to null and autoCreate to true; the caller owns the returned connection
        /// and must dispose it.
        /// </summary>
        public static System.Data.SQLite.SQLiteConnection CreateConnection(string filePath, string pass = null, bool autoCreate = true)
        {
            var tool = new SqliteDbTool();
            return tool.CreateConnection(filePath, pass, autoCreate);
        }

        /// <summary>
        /// Two forms: by file path, where oldPass is given for a file that already has a password,
        /// or on an existing SQLiteConnection.
        /// </summary>
        public static void ChangePass(string filePath, string pass, string oldPass = null)
        {
            var tool = new SqliteDbTool();
            tool.ChangePass(filePath, pass, oldPass);
        }
        public static void ChangePass(System.Data.SQLite.SQLiteConnection connection, string pass)
        {
            var tool = new SqliteDbTool();
            tool.ChangePass(connection, pass);
        }

        /// <summary>
        /// Builds a throwaway DataColumn of the given type only so it can reuse the tool's
        /// column-based type mapping.
        /// </summary>
        public static string GetSqliteDataType(Type type)
        {
            var col = new DataColumn("demo", type);
            var tool = new SqliteDbTool();
            return tool.GetSqlDataTypeString(col);
        }

        public static string EscapeString(string str)
        {
            var tool = new SqliteDbTool();
            return tool.EscapeString(str);
        }

        /// <summary>
        /// 更新表结构，默认添加后面的所有列定义
        /// </summary>
        public static void UpdateTableColumns(DbConnection connection, string table, DataColumn[] columns)
        {
            var tool = new SqliteDbTool();
            tool.UpdateTable(connection, table, columns);
        }

        public static string[] GenerateAddColumnsSql(DataColumn[] columns, string tableName)
        {
            var tool = new SqliteDbTool();
            return tool.GenerateAddColumnsSql(columns, tableName);
        }

        /// <summary>
        /// 创建创建列语句
        /// </summary>
        /// <param name="columns"></param>
        /// <returns></returns>
        public static string[] GenerateCreateColumnsSql(DataColumn[] columns, string[] primaryKeyNames = null)
        {
            var tool = new SqliteDbTool();
            return tool.GenerateCreateColumnsSql(columns, primaryKeyNames);
        }
        /// <summary>
        /// 得到建立主键的语句
        /// </summary>
        /// <param name="primaryKeyNames"></param>
        /// <returns></returns>
        public static string GenerateCreatePrimaryKeySql(params string[] primaryKeyNames)
        {
            var tool = new SqliteDbTool();
            return tool.GenerateCreatePrimaryKeySql(primaryKeyNames);
        }
        /// <summary>
        /// 创建DateColumn
        /// </summary>
        /// <param name="columnName"></param>
        /// <param name="columnType"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public static DataColumn GenerateDataColumn(string columnName, Type columnType, object defValue = null, bool unique = false, bool autoIncrement = false)
        {
            // unique and autoIncrement are passed by name, and defValue by position, to
            // SqliteDbTool.CreateDataColumn; both flags default to false.
            var tool = new SqliteDbTool();
            return tool.CreateDataColumn(columnName, columnType,defValue, unique: unique, autoIncrement: autoIncrement);
        }
        /// <summary>
        /// 创建自动增量列
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public static DataColumn GenerateAutoincrementDataColumn(string columnName)
        {
            var tool = new SqliteDbTool();
            return tool.CreateAutoincrementDataColumn(columnName);
        }

        public static string GenerateCreateColumnSql(DataColumn column)
        {
            var tool = new SqliteDbTool();
            return tool.GenerateCreateColumnSql(column);
        }
        /// <summary>
        /// Compares columns with the existing table through DbHelper and returns the ones it
        /// reports missing, which can then be passed to GenerateAddColumnsSql.
        /// </summary>
        public static DataColumn[] GetNotExistDataColumns(DbConnection connection, string table, DataColumn[] columns)
        {
            var dbtool = new DbHelper();
            return dbtool.GetNotExistDataColumns(connection, table, columns);
        }
        
    }
}
