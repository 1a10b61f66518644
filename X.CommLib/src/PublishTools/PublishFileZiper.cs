using System;
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zip;
using X.CommLib.Miscellaneous;

namespace X.CommLib.PublishTools
{
    // 压缩发布文件；
    public class PublishFileZiper
    {
        private static void Test()
        {
            var data = new PublishFileZiper();
            data.Zip("AliPigeon.exe", @"C:\Users\builder\Desktop\阿里信使", "阿里信使");
        }

        // 打包方法；
        public void Zip(string appName, string appDirectory, string zipName, string zipDirctory = null)
        {
            // Defaults to the desktop when no folder is given.
            if (string.IsNullOrEmpty(zipDirctory))
            {
                zipDirctory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            }

            string appPath = Path.Combine(appDirectory, appName);
            Version version = ProductAppInfo.GetFileVersion(appPath);
            string saveName = string.Format("{0} {1}.zip", zipName, version);
            string savePath = Path.Combine(zipDirctory, saveName);

            if (File.Exists(savePath))
            {
                // An existing archive for the same version is replaced rather than appended to.
                File.Delete(savePath);
            }

            // 压缩文件；
            using (var zip = new ZipFile(savePath, Encoding.UTF8))
            {
                // Files are stored under a top-level folder named zipName inside the archive.
                zip.AddDirectory(appDirectory, zipName);
                zip.Save();
            }
        }
    }
}
