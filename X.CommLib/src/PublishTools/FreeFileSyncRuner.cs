using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace X.CommLib.PublishTools
{
    /// <summary>
    /// 运行 FreeFileSync 同步
    /// </summary>
    public class FreeFileSyncRuner
    {
        /// <summary>
        /// 把界面配置(.ffs_gui)转为完成后自动关闭的批处理任务, 运行并等待其结束
        /// </summary>
        /// <param name="guiConfigPath">界面配置文件</param>
        /// <param name="freeFileSyncPath">FreeFileSync 程序, 为空时自动查找</param>
        public void SyncGuiConfig(string guiConfigPath, string freeFileSyncPath)
        {
            if (!File.Exists(guiConfigPath))
            {
                throw new FileNotFoundException("同步配置文件不存在", guiConfigPath);
            }

            freeFileSyncPath = freeFileSyncPath ?? FindFreeFileSync();
            var batchPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ffs_batch");
            CreateBatchConfig(guiConfigPath, batchPath);
            try
            {
                using (var process = Process.Start(new ProcessStartInfo(freeFileSyncPath, "\"" + batchPath + "\"")
                                                   {
                                                       UseShellExecute = false
                                                   }))
                {
                    process.WaitForExit();
                    // 0 成功, 1 有警告, 2 有错误, 3 被中止
                    if (process.ExitCode > 1)
                    {
                        throw new ApplicationException(string.Format("同步失败, 返回代码:{0}", process.ExitCode));
                    }
                }
            }
            finally
            {
                File.Delete(batchPath);
            }
        }

        private static void CreateBatchConfig(string guiConfigPath, string batchPath)
        {
            var document = XDocument.Load(guiConfigPath);
            var root = document.Root;
            root.SetAttributeValue("XmlType", "BATCH");
            root.Elements("Gui").Remove();
            root.Elements("Batch").Remove();
            root.Add(new XElement("Batch",
                                  new XElement("ProgressDialog",
                                               new XAttribute("Minimized", "true"),
                                               new XAttribute("AutoClose", "true")),
                                  new XElement("ErrorDialog", "Cancel"),
                                  new XElement("PostSyncAction", "None")));
            document.Save(batchPath);
        }

        private static string FindFreeFileSync()
        {
            var folders = new[]
                          {
                              Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "FreeFileSync")
                          }.Concat((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator));
            foreach (var folder in folders.Where(f => f.Length > 0))
            {
                foreach (var name in new[] { "FreeFileSync.exe", "FreeFileSync" })
                {
                    var path = Path.Combine(folder, name);
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }
            }
            throw new FileNotFoundException("可能未安装 FreeFileSync");
        }
    }
}
