/*
 * Typed wrapper over DataBaseLockedConnection. The constructor casts the provider connection
 * through object to IDbConnection, and GetConnection casts it back to T, opening it first on
 * request, so callers get the concrete type while the lock stays held.
 */
namespace X.CommLib.DataBase.DataBaseLockers
{
    public class BradeNiaDataLockedBaseConnection<T> : DataBaseLockedConnection
    {
        public BradeNiaDataLockedBaseConnection(T dbConnection, DataBaseLockerFactory baseLockerFactory, bool createReadLock)
            : base((System.Data.IDbConnection) (object) dbConnection, baseLockerFactory, createReadLock)
        {
        }

        public T GetConnection(bool open)
        {
            var connection = Connection;
            // A connection that is already open is left as it is.
            if (open && connection.State != System.Data.ConnectionState.Open)
            {
                connection.Open();
            }

            return (T) (object) Connection;
        }
    }
}
