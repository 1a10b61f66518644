/*
 * Abstract base offering column and index creation, typed reads from a DbDataReader, and simple
 * inserts and updates over a DbConnection. Subclasses must implement CreateDataTable and may
 * override CreateDbHelper to supply a different helper for everything else.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using X.CommLib.DbTools;

namespace X.CommLib.DataBase
{
    /// <summary>
    /// Each member forwards to the DbHelper that CreateDbHelper returns.
    /// </summary>
    [Obsolete("不再推荐使用")]
    public abstract class SqlTools : ISqlTools
    {
       /// <summary>
       /// This is the only member a subclass must supply; how the table is built is left entirely
       /// to the subclass.
       /// </summary>
       public abstract void CreateDataTable(System.Data.Common.DbConnection conn, string tableName, DataColumn[] columns,
            string[] primaryKeys);

        /// <summary>
        /// Every member calls this anew, so no helper state carries over between calls. An override
        /// that returns a derived DbHelper changes all members at once.
        /// </summary>
        protected virtual DbHelper CreateDbHelper()
        {
            return new DbHelper();
        }

        public DataColumn CreateDataColumn(string name, Type dataType, object defaultValue = null, bool allowDbNull = false,
            int? length = null,
            bool unique = false)
        {
            var dbHelper = CreateDbHelper();
            // Passes false for the helper's extra final parameter, which this method does not
            // expose.
            return dbHelper.CreateDataColumn(name, dataType, defaultValue, allowDbNull,length,unique,false);
        }

        public void CreateCreateIndex(System.Data.Common.DbConnection conn, string idxName, string tableName, params string[] columnNames)
        {
            var dbHelper = CreateDbHelper();
            dbHelper.CreateIndex(conn, idxName, tableName, columnNames);
        }



        #region 读取一条数据

        public string ReadDataString(DbDataReader reader, string key, string defVal = null)
        {
            var dbHelper = CreateDbHelper();
            return dbHelper.ReadDataString(reader, key, defVal);
        }

        /// <summary>
        /// The key overload finds the column by name and the ordinal overload by position; both
        /// hand the default value on to the helper.
        /// </summary>
        public T ReadDataValue<T>(DbDataReader reader, string key, T defVal = default(T))
        {
            var dbHelper = CreateDbHelper();
            return dbHelper.ReadDataValue(reader, key, defVal);
        }

        public T ReadDataValue<T>(DbDataReader reader, int ordinal, T defVal = default(T))
        {
            var dbHelper = CreateDbHelper();
            return dbHelper.ReadDataValue(reader, ordinal, defVal);
        }
        #endregion

        #region 简易CUD操作函数
        /// <summary>
        ///     更新数据
        /// </summary>
        /// <param name="tableName">要更新数据的数据表名</param>
        /// <param name="values">要跟新的数据。每个元素的格式为 Key:列名,Value:数据</param>
        /// <param name="where">更新条件。每个元素的格式为 Key:列名,Value:数据，此处的数据仅支持常量，暂不支持函数</param>
        public int UpdateData(System.Data.Common.DbConnection conn, string tableName, IDictionary<string, object> values, IDictionary<string, object> where, System.Data.Common.DbTransaction transaction = null)
        {
            // A non-null transaction is refused with NotSupportedException rather than ignored, so
            // the update can never silently run outside the caller's transaction; the helper
            // always receives null.
            if (transaction != null)
            {
                throw new NotSupportedException("改版后不再支持事务，请确认");
            }

            var dbHelper = CreateDbHelper();
           return dbHelper.UpdateTableData(conn, tableName, values,where, null);
        }

        public int InsertData(System.Data.Common.DbConnection conn, string tableName, IDictionary<string, object> values, System.Data.Common.DbTransaction transaction = null)
        {
            // As in UpdateData, only a null transaction is accepted and the helper receives null;
            // the return value is whatever the helper returns.
            if (transaction != null)
            {
                throw new NotSupportedException("改版后不再支持事务，请确认");
            }

            var dbHelper = CreateDbHelper();
            return dbHelper.InsertTableData(conn, tableName, values, null);
        }
#endregion
    }
}
