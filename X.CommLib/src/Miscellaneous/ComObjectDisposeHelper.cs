/*
 * Releases the runtime-callable wrappers of COM objects through two extension methods on object.
 * DisposeObject drops the wrapper's whole reference count at once and then forces a collection.
 * ReleaseObject decrements the count by one.
 */
namespace X.CommLib.Miscellaneous
{
    /// <summary>
    /// 对象回首
    /// </summary>
    public static class ComObjectDisposeHelper
    {
        /// <summary>
        /// 释放com对象资源
        /// </summary>
        /// <param name="obj"></param>
        /// 收集、等待回收并释放

        public static void DisposeObject(this object obj)
        {
            if (obj == null) return;

            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(obj);
            obj = null;

            // Collecting and then waiting for pending finalizers lets other unreachable wrappers
            // be released before the method returns.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// 释放com对象资源
        /// </summary>
        /// <param name="obj"></param>
        public static void ReleaseObject(this object obj)
        {
            if (obj == null) return;
            try
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
            }
            finally
            {
                obj = null;
            }
        }
    }
}
