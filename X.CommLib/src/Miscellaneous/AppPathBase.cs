using System;
using System.IO;

namespace X.CommLib.Miscellaneous
{
    public static class AppPathBase
    {
        /// <summary>
        /// 程序的基目录
        /// </summary>
        public static string RunPath
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// 从basePath目录看path的相对路径
        /// </summary>
        public static string MakeRelativePath(string basePath, string path, bool basePathIsDirectory)
        {
            if (basePathIsDirectory && !basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            var relative = new Uri(Path.GetFullPath(basePath)).MakeRelativeUri(new Uri(Path.GetFullPath(path)));
            return Uri.UnescapeDataString(relative.ToString()).Replace('/', Path.DirectorySeparatorChar);
        }
    }
}
