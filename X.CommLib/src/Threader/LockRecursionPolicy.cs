namespace X.CommLib.Threader
{
    /// <summary>
    /// 递归锁模式
    /// </summary>
    public enum LockRecursionPolicy
    {
        /// <summary>
        /// 不允许递归
        /// </summary>
        NoRecursion = 0,
        /// <summary>
        /// 支持递归
        /// </summary>
        SupportsRecursion = 1,
    }
}
