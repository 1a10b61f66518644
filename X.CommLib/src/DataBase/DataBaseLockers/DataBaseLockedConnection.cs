/*
 * Pairs a database connection with a read or write lock on a shared ReaderWriterLockSlim. The lock
 * is taken when the object is built, and both the connection and the lock are given back when it
 * is disposed.
 */
using System;
using X.CommLib.DbTools;

namespace X.CommLib.DataBase.DataBaseLockers
{
    public class DataBaseLockedConnection : IDisposable
    {
        #region Fields

        private readonly DataBaseLocker _baseLocker;

        private readonly System.Data.IDbConnection _dbConnection;

        private readonly Guid _lockerId;

        private readonly int _lockerThreadId;

        #endregion

        #region Constructors and Destructors

        public DataBaseLockedConnection(System.Data.IDbConnection dbConnection, DataBaseLockerFactory baseLockerFactory,
            bool createReadLock)
        {
            _dbConnection = dbConnection;
            // The lock is taken here, inside DataBaseLocker's constructor, so construction can
            // block until other holders release it.
            _baseLocker = createReadLock ? baseLockerFactory.CreateDBReaderLock() : baseLockerFactory.CreateDBWriterLock();
        }

        #endregion

        #region Public Properties

        public System.Data.IDbConnection Connection
        {
            get { return _dbConnection; }
        }

        #endregion

        #region Public Methods and Operators

        public void Close()
        {
            Dispose();
        }

        ~DataBaseLockedConnection()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The finalizer passes false, so it releases neither the connection nor the lock; only
            // Dispose or Close releases them.
            if (disposing)
            {
                // The connection is disposed before the lock is released, so the next lock holder
                // cannot overlap this connection's work.
                _dbConnection?.Dispose();
                _baseLocker?.Dispose();
            }
        }

        /// <summary>
        ///     Performs application-defined tasks associated with freeing,
        ///     releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
