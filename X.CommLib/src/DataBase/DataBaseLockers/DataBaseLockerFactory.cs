/*
 * Hands out read or write lockers that all share one recursive ReaderWriterLockSlim, so a thread
 * may re-enter a lock it holds. A thread that holds a read lock and asks for a write lock gets a
 * LockRecursionException.
 */
using System.Threading;

namespace X.CommLib.DataBase.DataBaseLockers
{
    public class DataBaseLockerFactory
    {
        #region Fields

        private readonly ReaderWriterLockSlim _dbReaderWriterLock =
            new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        #endregion

        #region Public Methods and Operators

        public DataBaseLocker CreateDBReaderLock()
        {
            return new DataBaseLocker(true, _dbReaderWriterLock);
        }

        public DataBaseLocker CreateDBWriterLock()
        {
            return new DataBaseLocker(false, _dbReaderWriterLock);
        }

        #endregion
    }
}
