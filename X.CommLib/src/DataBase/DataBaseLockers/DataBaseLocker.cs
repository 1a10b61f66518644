/*
 * Holds a read or write lock on a given ReaderWriterLockSlim for its lifetime. The constructor
 * enters the lock, and Dispose or Close exits the same kind.
 */
using System;
using System.Threading;

namespace X.CommLib.DataBase.DataBaseLockers
{
    public class DataBaseLocker : IDisposable
    {
        #region Fields

        private readonly ReaderWriterLockSlim _dbReaderWriterLock;

        private readonly bool _isReadLocker;

        private readonly int _threadId;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// With the default Timeout.Infinite, the constructor blocks until the lock is granted.
        /// </summary>
        public DataBaseLocker(bool getReadLocker, ReaderWriterLockSlim readerWriterLock, int millisecondsTimeout = Timeout.Infinite)
        {
            _dbReaderWriterLock = readerWriterLock;
            _isReadLocker = getReadLocker;
            if (getReadLocker)
            {
                _dbReaderWriterLock.TryEnterReadLock(millisecondsTimeout);
                return;
            }

            _dbReaderWriterLock.TryEnterWriteLock(millisecondsTimeout);
        }

        #endregion

        #region Public Methods and Operators

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~DataBaseLocker()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Nothing is released from the finalizer: a ReaderWriterLockSlim must be exited by the
            // thread that entered it, and finalizers run on another thread.
            if (!disposing || _dbReaderWriterLock == null)
            {
                return;
            }

            // Only the kind of lock this object took is released, because with recursion a thread
            // may hold both locks at once.
            if (!_isReadLocker && _dbReaderWriterLock.IsWriteLockHeld)
            {
                // IsWriteLockHeld and IsReadLockHeld report only the calling thread's holdings, so
                // a Dispose run on another thread leaves the lock as it is.
                _dbReaderWriterLock.ExitWriteLock();
            }
            if (_isReadLocker && _dbReaderWriterLock.IsReadLockHeld)
            {
                _dbReaderWriterLock.ExitReadLock();
            }
        }
        #endregion
    }
}
