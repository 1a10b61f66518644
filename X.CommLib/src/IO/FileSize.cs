using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace X.CommLib.IO
{
    public class FileSize
    {
        public FileSize(string filePath)
        {
            FilePath = filePath;
        }

        [DllImport("Shlwapi.dll", CharSet = CharSet.Auto)]
        static extern long StrFormatByteSize(long fileSize, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder buffer,
            int bufferSize);


        private static void Test()
        {
            var fileSize = new FileSize(@"C:\Users\demo\Desktop\阿里小蜜蜂-导入测试数据\AliBee.exe");
            fileSize.CountFormatSize();
        }

        public string FilePath { get; private set; }

        public long CountSize()
        {
            return CountSize(FilePath);
        }

        public long TryCountSize()
        {
            if (!Exists())
            {
                return 0;
            }

            return CountSize();
        }

        public virtual bool Exists()
        {
            return IsExists(FilePath);
        }

        private static bool IsExists(string filePath)
        {
            return !string.IsNullOrEmpty(filePath) && File.Exists(filePath);
        }

        protected virtual long CountSize(string filePath)
        {
            if (!IsExists(filePath))
            {
                throw new FileNotFoundException("文件不存在", filePath);
            }

            return new FileInfo(filePath).Length;
        }

        public string CountFormatSize()
        {
            return GetFormatSize(CountSize());
        }


        // 格式化字节单位的显示；
        public static string GetFormatSize(long size)
        {
            var sb = new StringBuilder(256);
            StrFormatByteSize(size, sb, 256);
            return sb.ToString();
        }
    }

    public class DirectorySize : FileSize
    {
        private static void Test()
        {
            var dirSize = new DirectorySize(@"C:\Users\demo\Desktop\阿里小蜜蜂-导入测试数据");
            dirSize.CountFormatSize();
        }

        public DirectorySize(string filePath)
            : base(filePath)
        {
        }


        private static bool IsExists(string filePath)
        {
            return !string.IsNullOrEmpty(filePath) && Directory.Exists(filePath);
        }

        public override bool Exists()
        {
            return IsExists(FilePath);
        }

        protected override long CountSize(string filePath)
        {
            if (!IsExists(filePath))
            {
                throw new FileNotFoundException("目录不存在", filePath);
            }

            long count = 0;
            string[] files = Directory.GetFiles(filePath);
            Array.ForEach(files, file => { count += base.CountSize(file); });

            string[] subDirs = Directory.GetDirectories(filePath);
            Array.ForEach(subDirs, subDir => { count += CountSize(subDir); });

            return count;
        }
    }
}
