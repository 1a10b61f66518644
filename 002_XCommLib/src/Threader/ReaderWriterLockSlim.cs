namespace X.CommLib.Threader
{
    /// <summary>
    /// 使用本库递归锁模式的读写锁
    /// </summary>
    public class ReaderWriterLockSlim : System.Threading.ReaderWriterLockSlim
    {
        public ReaderWriterLockSlim(LockRecursionPolicy recursionPolicy)
            : base((System.Threading.LockRecursionPolicy)recursionPolicy)
        {
        }
    }
}
