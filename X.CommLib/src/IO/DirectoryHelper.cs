using System;
using System.IO;
using System.IO.Compression;
using System.Security.AccessControl;

namespace X.CommLib.IO
{
    // 目录帮助类
    public static class DirectoryHelper
    {
        /// <summary>
        /// Returns the parent directory of a file path, creating it if missing. Returns null when
        /// the path has no directory part, such as a bare file name or a root.
        /// </summary>
        public static DirectoryInfo CreateDirectoryFromFilePath(string path, DirectorySecurity directorySecurity)
        {
            string directory = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(directory))
            {
                return null;
            }

            if (!Directory.Exists(directory))
            {
                // directorySecurity is null when called through the overload below.
                return Directory.CreateDirectory(directory, directorySecurity);
            }

            return new DirectoryInfo(directory);
        }


        public static DirectoryInfo CreateDirectoryFromFilePath(string path)
        {
            return CreateDirectoryFromFilePath(path, null);
        }

        /// <summary>
        /// 判断指定目录是否为空目录；
        /// 目录不存在或不包含任何文件和子目录时返回 true，否则返回 false;
        /// </summary>
        /// <param name="path"> 需要判断的目录路径 </param>
        /// <returns> 若指定目录是空目录，返回 true，否则返回false </returns>
        public static bool IsEmpty(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return true;
            }

            if (!Directory.Exists(path))
            {
                return true;
            }

            //  查看目录是否为空
            string[] files = Directory.GetFileSystemEntries(path);
            // Any file or subdirectory makes the directory non-empty.
            return files.Length == 0;
        }


        /// <summary>
        /// 清理路径末尾的分隔符；
        /// </summary>
        public static string CleanLastPathSeparator(string path)
        {
            // Both separator kinds are trimmed, so "C:\" becomes "C:".
            return string.IsNullOrEmpty(path) ? path : path.TrimEnd('\\', '/');
        }

        public static bool IsSameFile(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1) || string.IsNullOrEmpty(path2))
            {
                return false;
            }

            var info1 = new FileInfo(path1);
            var info2 = new FileInfo(path2);
            if (!info1.Exists || !info2.Exists)
            {
                return false;
            }

            // 先对比文件大小；
            if (info1.Length != info2.Length)
            {
                return false;
            }

            // 对比 MD5 值；
            using (var hashCoder = new HashCodeCreater())
            {
                return HashCodeCreater.IsSameHashCode(hashCoder.GetHashCode(path1), hashCoder.GetHashCode(path2));
            }
        }
    }
}
