using System;
using System.IO;
using System.Security.Cryptography;


namespace X.CommLib.IO
{
    /// <summary>
    ///  生产文件的哈希码；
    /// </summary>
    public class HashCodeCreater : IDisposable
    {
        private HashAlgorithm _algorithm;

        public bool AutoCloseHashAlgorithm { get; set; }

        public HashAlgorithm Algorithm
        {
            get { return _algorithm ?? (_algorithm = new MD5CryptoServiceProvider()); }
            set { _algorithm = value; }
        }


        #region 比较哈希码

        public static bool IsSameHashCode(byte[] hashCode1, byte[] hashCode2)
        {
            if (hashCode1.Length != hashCode2.Length)
            {
                return false;
            }


            for (int i = 0; i < hashCode1.Length; i++)
            {
                byte v1 = hashCode1[i];
                byte v2 = hashCode2[i];
                if (v1 != v2)
                {
                    return false;
                }
            }

            return true;
        }


        #endregion

        #region 哈希码生成器；

        /// <summary>
        /// 获取文件的哈希码
        /// </summary>
        /// <param name="filePath"> 文件路径 </param>
        /// <returns> 文件的哈希码 </returns>
        public byte[] GetHashCode(string filePath)
        {
            using (var fileStream = File.OpenRead(filePath))
            {
                return GetHashCode(fileStream);
            }
        }

        public byte[] GetHashCode(Stream stream)
        {
            return Algorithm.ComputeHash(stream);
        }

        public byte[] GetHashCode(byte[] source)
        {
            return Algorithm.ComputeHash(source);
        }

        #endregion

        #region IDisposable 接口的实现

        ~HashCodeCreater()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && AutoCloseHashAlgorithm)
            {
                HashAlgorithm algorithm = _algorithm;
                if (algorithm != null)
                {
                    algorithm.Clear();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
