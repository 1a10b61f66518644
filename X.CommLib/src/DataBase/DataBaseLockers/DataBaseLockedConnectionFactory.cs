/*
 * Base for factories that hand out connections guarded by one lock per factory. Subclasses create
 * the raw connection, and CreateConnection wraps it with a read or write lock from the factory's
 * own DataBaseLockerFactory. RunSql and RunSQlCommand pass the factory to DataBaseTools, which
 * takes the lock, runs the callback and disposes everything.
 */
using X.CommLib.DbTools;

namespace X.CommLib.DataBase.DataBaseLockers
{
    public abstract class DataBaseLockedConnectionFactory<T> where T : System.Data.Common.DbConnection
    {
        #region Fields

        /// <summary>
        /// There is one locker factory, and so one ReaderWriterLockSlim, per instance. Connections
        /// from the same factory exclude each other's writes; connections from different factories
        /// do not.
        /// </summary>
        private readonly DataBaseLockerFactory _dataBaseLockerFactory = new DataBaseLockerFactory();

        #endregion

        #region Public Methods and Operators

        public BradeNiaDataLockedBaseConnection<T> CreateConnection(bool createReadLock)
        {
            T connection = CreateConnection();
            return new BradeNiaDataLockedBaseConnection<T>(connection, _dataBaseLockerFactory, createReadLock);
        }

        protected abstract T CreateConnection();

        public TOut RunSql<TOut, TTransaction>(
            DataBaseTools.RunSqlFunc<TOut, T, TTransaction> func, bool readOnly = true,
            bool needTranscation = true) where TTransaction : System.Data.Common.DbTransaction
        {
            return DataBaseTools.RunSql(this, func, readOnly, needTranscation);
        }

        public TOut RunSQlCommand<TOut, TTransaction, TCommand>(
            DataBaseTools.RunSqlCommandFunc<TOut, TCommand> func, bool readOnly = true,
            bool needTranscation = true) where TTransaction : System.Data.Common.DbTransaction
                                         where TCommand : System.Data.Common.DbCommand
        {
            return DataBaseTools.RunSqlCommand<TOut, T, TTransaction, TCommand>(this, func, readOnly, needTranscation);
        }

        #endregion
    }
}
