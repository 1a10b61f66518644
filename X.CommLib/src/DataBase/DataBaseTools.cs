/*
 * Static helpers for database work. The schema methods each build a new DbTools.DbHelper and
 * forward to it. The RunSql and RunSqlCommand families open a connection when needed, wrap a
 * callback in an optional transaction, commit or roll back, and close only what they opened. The
 * factory overloads first take a read or write lock through DataBaseLockedConnectionFactory and
 * hold it until the connection is disposed. The command overloads feed into RunSql or into the
 * innermost RunSqlCommand, which creates and disposes the command.
 */
using System;
using System.Data;
using X.CommLib.DataBase.DataBaseLockers;

namespace X.CommLib.DataBase
{
    [Obsolete("不推荐使用，请使用DbTools下相关函数")]
    public static class DataBaseTools
    {
        public static bool NeedOpenConnection(IDbConnection connection)
        {
            var dbHelper = new DbTools.DbHelper();
            return dbHelper.NeedOpenConnection(connection);
        }

        public static bool NeedOpenConnection(ConnectionState connectionState)
        {
            var dbHelper = new DbTools.DbHelper();
            return dbHelper.NeedOpenConnection(connectionState);
        }

        public static DbTools.TableColumnInfo[] GetTableColumnInfos(System.Data.Common.DbConnection conn, string tableName)
        {
            var dbHelper = new DbTools.DbHelper();
            return dbHelper.GetTableColumnInfos(conn, tableName);
        }

        public static bool UserColumnIsExist(System.Data.Common.DbConnection conn, string tableName, string columnName)
        {
            var dbHelper = new DbTools.DbHelper();
            return dbHelper.UserColumnIsExist(conn, tableName, columnName);
        }

        public static string[] GetUserTableNames(System.Data.Common.DbConnection conn)
        {
            var dbHelper = new DbTools.DbHelper();
            return dbHelper.GetUserTableNames(conn);
        }

        public static bool UserTableIsExist(System.Data.Common.DbConnection conn, string tableName)
        {
            var dbHelper = new DbTools.DbHelper();
            return dbHelper.UserTableIsExist(conn, tableName);
        }

        public static string GenerateCreateIndexSql(string idxName, string tableName,
            params string[] columnNames)
        {
            var dbHelper = new DbTools.DbHelper();
            return dbHelper.GenerateCreateIndexSql(idxName, tableName, columnNames);
        }

        public static bool UserIndexIsExist(System.Data.Common.DbConnection conn, string indexName)
        {
            var dbHelper = new DbTools.DbHelper();
            return dbHelper.UserIndexIsExist(conn,indexName);
        }

        public static void OutputDBSchema(System.Data.Common.DbConnection dbConnection)
        {
            var dbHelper = new DbTools.DbHelper();
            dbHelper.ShowDbSchemanInfo(dbConnection);
        }

        public static TOut RunSql<TOut, TConnection, TTransaction>
            (
            TConnection connection, RunSqlFunc<TOut, TConnection, TTransaction> func, bool needTranscation = true)
            where TConnection : System.Data.Common.DbConnection
            where TTransaction : System.Data.Common.DbTransaction
        {
            // The state at entry decides the cleanup. A connection that was already open is left
            // open for the caller; one opened here is closed in the finally, even when the
            // callback throws.
            var inConnectionState = connection.State;
            try
            {
                if (inConnectionState != ConnectionState.Open)
                {
                    connection.Open();
                }

                // Without a transaction, the callback receives default(TTransaction), which is
                // null.
                TTransaction transaction = default(TTransaction);
                if (needTranscation)
                {
                    // The cast throws InvalidCastException if TTransaction is not the provider's
                    // own transaction type, e.g. SQLiteTransaction for a SQLiteConnection.
                    transaction = (TTransaction) connection.BeginTransaction();
                }
                try
                {
                    // Commit is inside the try, so a failing Commit also reaches the catch, a
                    // rollback is tried, and the exception is rethrown.
                    var result = func(connection, transaction);
                    transaction?.Commit();
                    return result;
                }
                catch
                {
                    transaction?.Rollback();
                    throw;
                }
            }
            finally
            {
                if (inConnectionState != ConnectionState.Open)
                {
                    connection.Close();
                }
            }
        }

        public static TOut RunSql<TOut, TConnection, TTransaction>
            (
            DataBaseLockedConnectionFactory<TConnection> connection, RunSqlFunc<TOut, TConnection, TTransaction> func,
            bool readOnly = true, bool needTranscation = true)
            where TConnection : System.Data.Common.DbConnection
            where TTransaction : System.Data.Common.DbTransaction
        {
            // readOnly picks either a read lock, which others can share, or an exclusive write
            // lock. The lock is released only when this outer using ends, after the commit and the
            // disposal of the connection.
            using (BradeNiaDataLockedBaseConnection<TConnection> bradeNiaConnection = connection.CreateConnection(readOnly))
            {
                // GetConnection(true) opens the connection, so the inner RunSql finds it open and
                // does not close it; this using disposes it instead.
                using (TConnection sourceConnection = bradeNiaConnection.GetConnection(true))
                {
                    return
                        RunSql
                            <TOut, TConnection, TTransaction>(
                            sourceConnection,
                            func,
                            needTranscation);
                }
            }
        }


        public static T RunSqlCommand<T, TConnection, TTransaction, TCommand>(
            DataBaseLockedConnectionFactory<TConnection> connection, RunSqlCommandFunc<T, TCommand> func,
            bool readOnly = true, bool needTranscation = true)
            where TConnection : System.Data.Common.DbConnection
            where TTransaction : System.Data.Common.DbTransaction
            where TCommand : System.Data.Common.DbCommand
        {
            // The command work is wrapped in a RunSqlFunc so it goes through the locked,
            // transactional path above; the command is created and disposed inside that call.
            RunSqlFunc<T, TConnection, TTransaction> callFunc =
                (conn, transaction) =>
                {
                    using (var command = conn.CreateCommand())
                    {
                        if (transaction != null)
                        {
                            command.Transaction = transaction;
                        }

                        // The cast fails if TCommand is not the command type that this connection
                        // creates.
                        return func((TCommand)command);
                    }
                };

            return RunSql
                <T, TConnection, TTransaction>
                (connection, callFunc, readOnly, needTranscation);
        }

        public static T RunSqlCommand<T, TConnection, TCommand>(TConnection connection,
            RunSqlCommandFunc<T, TCommand> func, bool needTransaction = true)
            where TConnection : System.Data.Common.DbConnection
            where TCommand : System.Data.Common.DbCommand
        {
            // Records whether this call opened the connection, so the finally closes it only if it
            // was closed on entry.
            var needCloseConnection = false;
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
                needCloseConnection = true;
            }

            System.Data.Common.DbTransaction transaction = null;
            if (needTransaction)
            {
                transaction = connection.BeginTransaction();
            }
            try
            {
                // The connection is open by now, so the inner overload neither opens nor closes
                // it; it only creates the command and attaches the transaction.
                T result = RunSqlCommand<T,TConnection,System.Data.Common.DbTransaction, TCommand>(connection, func, transaction);
                transaction?.Commit();
                return result;
            }
            catch (Exception)
            {
                transaction?.Rollback();
                throw;
            }
            finally
            {
                if (needCloseConnection)
                {
                    connection.Close();
                }
            }
        }

        public static TOut RunSqlCommand<TOut, TConnection, TTransaction, TCommand>
            (
            TConnection connection, RunSqlCommandFunc<TOut, TCommand> func, TTransaction transaction = default(TTransaction))
            where TConnection : System.Data.Common.DbConnection
            where TTransaction : System.Data.Common.DbTransaction
            where TCommand : System.Data.Common.DbCommand
        {
            // When called with a transaction, as from the overload above, the connection is
            // already open, so nothing is opened or closed here.
            var inConnectionState = connection.State;

            try
            {
                if (inConnectionState != ConnectionState.Open)
                {
                    connection.Open();
                }
                // The command is disposed once func returns, and a connection opened here is
                // closed right after, so whatever func returns should not depend on either.
                using (TCommand command = (TCommand)connection.CreateCommand())
                {
                    if (transaction != null)
                    {
                        command.Transaction = transaction;
                    }
                    return func(command);
                }
            }
            finally
            {
                if (inConnectionState != ConnectionState.Open)
                {
                    connection.Close();
                }
            }
        }
        /// <summary>
        /// Callback for RunSql. It receives the open connection and the transaction, or null when
        /// none was requested, and its result is returned to the caller.
        /// </summary>
        public delegate T RunSqlFunc<out T, in TConnection, in TTransaction>
        (TConnection connection, TTransaction transaction);

        /// <summary>
        /// Callback for RunSqlCommand. It receives a command already bound to the connection and to
        /// any transaction.
        /// </summary>
        public delegate T RunSqlCommandFunc<out T, in TCommand>(TCommand command);
    }
}
