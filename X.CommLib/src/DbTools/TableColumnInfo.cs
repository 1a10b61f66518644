/*
 * Describes table columns by name and type text, and provides a base class for stores kept in a
 * SQLite file. SqliteDataManager guards its work with one static ReaderWriterLockSlim shared by
 * every instance of every subclass. Load runs the subclass's InitDataBase under the write lock and
 * inside a transaction, then stores the path. ExecuteConnection, QueryConnection and CleanTables
 * then each open a fresh connection and run in their own transaction, committing on success and
 * rolling back on any exception. TrySetValues lets subclasses build value dictionaries that
 * contain no null entries.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Dapper;
using X.CommLib.Miscellaneous;

namespace X.CommLib.DbTools
{
    public class TableColumnInfo
    {
        public TableColumnInfo(string name, string type)
        {
            Name = name;
            Type = type;
        }
        public string Name { get; private set; }
        public string Type { get; private set; }

        /// <summary>
        /// Formatting is handed to an ObjectDetailOutput built over this instance, so subclasses
        /// such as AccessTableColumnInfo take the same path.
        /// </summary>
        public override string ToString()
        {
            var output = new ObjectDetailOutput(this);
            return output.ToString();
        }
    }

    public class AccessTableColumnInfo: TableColumnInfo
    {
        public AccessTableColumnInfo(string name, string type) : base(name, type)
        {
        }

        public AccessDataType DataType { get; set; }
    }

    /// <summary>
    /// 针对sqlite进行的底层数据存储管理
    /// </summary>
    public abstract class SqliteDataManager : Logs.NormalLogginger
    {
        /// <summary>
        /// Runs inside the write lock and a transaction that commits only if this returns normally,
        /// so the set-up either applies fully or not at all.
        /// </summary>
        protected abstract void InitDataBase(SQLiteConnection connection, SQLiteTransaction transaction);

        /// <summary>
        /// Static, so every manager instance shares it, even those working on different files. The
        /// lock is non-recursive by default: code already holding it must not call another locked
        /// method, or it throws LockRecursionException.
        /// </summary>
        static readonly System.Threading.ReaderWriterLockSlim LockSlim = new System.Threading.ReaderWriterLockSlim();
        /// <summary>
        /// Set only after InitDb succeeds. The parameterless OpenConnection relies on it, so Load
        /// must run before any other data method.
        /// </summary>
        string dataBasePath;

        public virtual void Load(string dbpath)
        {
            InitDb(dbpath);
            this.dataBasePath = dbpath;
        }

        /// <summary>
        /// Deletes every row from each named table in one transaction and returns the largest
        /// per-table count, e.g. tables with 3 and 7 rows give 7. With no names, Max on the empty
        /// result throws, and the transaction is rolled back.
        /// </summary>
        protected int CleanTables(params string[] tableNames)
        {
            var tool = new SqliteDbTool();
            try
            {
                EnterWriteLock();
                using (var connection = OpenConnection())
                {
                    var transaction = connection.BeginTransaction();
                    try
                    {
                        var deleteCommands = tableNames.Select(tablename => $"delete from {tool.FormatColumnName(tablename)} ;");
                        // ToArray forces every delete to run before Commit; the lazy Select on its
                        // own would execute nothing.
                        var ret = deleteCommands.Select(sqlCommand => connection.Execute(sqlCommand,transaction)).ToArray();
                        transaction.Commit();
                        return ret.Max();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            finally
            {
                ExitWriteLock();
            }
           
        }

        protected void EnterReadLock()
        {
            LockSlim.EnterReadLock();
        }

        protected void EnterWriteLock()
        {
            LockSlim.EnterWriteLock();
        }

        /// <summary>
        /// Read-only work takes the shared lock and can overlap other readers; all other work takes
        /// the exclusive lock. Either way each call gets its own connection and transaction, and
        /// the lock is released in finally even when opening the connection fails.
        /// </summary>
        protected T ExecuteConnection<T>(Func<SQLiteConnection, SQLiteTransaction, T> func, bool isReadonly = false)
        {
            try
            {
                if (isReadonly)
                {
                    EnterReadLock();
                }
                else
                {
                    EnterWriteLock();
                }
                using (var conn = OpenConnection())
                {
                    var trans = conn.BeginTransaction();
                    try
                    {
                        var result = func(conn, trans);
                        trans.Commit();
                        return result;
                    }
                    catch
                    {
                        trans.Rollback();
                        throw;
                    }
                }
            }
            finally
            {
                if (isReadonly)
                {
                    ExitReadLock();
                }
                else
                {
                    ExitWriteLock();
                }
            }
        }

        protected void ExitReadLock()
        {
            LockSlim.ExitReadLock();
        }

        protected void ExitWriteLock()
        {
            LockSlim.ExitWriteLock();
        }

        protected SQLiteConnection OpenConnection(string dbpath)
        {
            var dbtool = new SqliteDbTool();
            // Passes an empty password and autoCreate set to true; the caller disposes the
            // connection, which is returned already open.
            var conn = dbtool.CreateConnection(dbpath, string.Empty, true);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Same as ExecuteConnection but read-only unless told otherwise; the transaction is still
        /// committed.
        /// </summary>
        protected T QueryConnection<T>(Func<SQLiteConnection, SQLiteTransaction, T> func, bool isReadonly = true)
        {
            return ExecuteConnection(func, isReadonly);
        }

        /// <summary>
        /// Adds key or overwrites it with the unwrapped value, and does nothing when value is null.
        /// E.g. with Age=1 present, null keeps 1 and 5 replaces it.
        /// </summary>
        protected void TrySetValues<T>(IDictionary<string, object> values, string key, T? value) where T : struct
        {
            if (value == null)
            {
                return;
            }
            if (values.ContainsKey(key))
            {
                values[key] = value.Value;
            }
            else
            {
                values.Add(key, value.Value);
            }
        }

        /// <summary>
        /// Same add-or-replace rule for any object. A nullable struct passed here arrives boxed as
        /// its value or as null, so it behaves the same as the generic overload.
        /// </summary>
        protected void TrySetValues(IDictionary<string, object> values, string key, object value)
        {
            if (value == null)
            {
                return;
            }
            if (values.ContainsKey(key))
            {
                values[key] = value;
            }
            else
            {
                values.Add(key, value);
            }
        }
        void InitDb(string dbpath)
        {
            try
            {
                EnterWriteLock();
                using (var connection = OpenConnection(dbpath))
                {
                    var transaction = connection.BeginTransaction();
                    try
                    {
                       InitDataBase(connection, transaction);
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            finally
            {
                ExitWriteLock();
            }
        }

        SQLiteConnection OpenConnection()
        {
            return OpenConnection(dataBasePath);
        }
    }
}
