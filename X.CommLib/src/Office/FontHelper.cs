/*
 * Checks, loads and installs TrueType fonts on Windows. Installing copies a font file into the
 * Windows Fonts directory, registers it with AddFontResource and broadcasts a font-change message
 * to all top-level windows. A zip package is extracted to a temporary folder; it is then either
 * handed to its own FONTINST.EXE or installed file by file. When a batch is installed, each
 * failure is logged through the inherited PostLoggingMessage and the rest still run.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using X.CommLib.Logs;


namespace X.CommLib.Office
{
    public class FontHelper : NormalLogginger
    {
        #region Win32常量,函数
        /// <summary>
        /// SendMessage is used with a broadcast handle to tell running applications that the font
        /// set changed; AddFontResource adds a font to the system font table.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, EntryPoint = "SendMessage")]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        [DllImport("gdi32.dll")]
        private static extern int AddFontResource(string lpszFilename);
        #endregion

        #region OldCode
        void Test()
        {
            string[] msyhfonts = new string[] { @"C:\Users\demo\Desktop\msyh.ttf", @"C:\Users\demo\Desktop\msyhbd.ttf" };
            foreach (var item in msyhfonts)
            {
                LoadFontFile(item);
            }
        }
        #endregion

        #region 公共函数
        /// <summary>
        /// 判断封装是否已安装
        /// </summary>
        /// <param name="fontFamily"></param>
        /// <returns></returns>
        public bool FontIsInstalled(FontFamily fontFamily)
        {
            return FontIsInstalled(fontFamily.Name);
        }

        /// <summary>
        /// 判断封装是否已安装
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool FontIsInstalled(string name)
        {
            // The installed collection is disposed after the check. The match ignores case and
            // culture, so "arial" finds "Arial".
            using (var fonts = new InstalledFontCollection())
            {
                return Array.Exists(fonts.Families, (family) => StringExtension.CompareOrdinalIgnoreCase(name, family.Name) == 0);
            }
        }

        /// <summary>
        /// 加载指定的字体文件
        /// </summary>
        /// <param name="filePath"></param>
        public FontFamily LoadFontFile(string filePath)
        {
            // Loads the file into a private collection for this process, without installing it,
            // and returns its first family.
            var fonts = new PrivateFontCollection();
            fonts.AddFontFile(filePath);

            return fonts.Families[0];
        }

        /// <summary>
        /// 复制字体到字体的安装目录
        /// </summary>
        /// <param name="fontPath"></param>
        /// <returns></returns>
        string CopyFontToFontsDirectory(string fontPath)
        {
            var fontDir = GetFontDir();

            var name = Path.GetFileName(fontPath);
            if (string.IsNullOrEmpty(name))
            {
                throw new ApplicationException("无法获取字体名称");
            }

            var to = Path.Combine(fontDir, name);
            // An existing file of the same name is left alone and its path is still returned, so a
            // second install does not overwrite it.
            if (!System.IO.File.Exists(to))
            {
                // The Windows Script Host FileSystemObject performs the copy, with overwrite set.
                IWshRuntimeLibrary.FileSystemObject file = new IWshRuntimeLibrary.FileSystemObjectClass();
                file.CopyFile(fontPath, to, true);
            }
            return to;
        }

        /// <summary>
        /// 安装字体
        /// </summary>
        /// <param name="filePath"></param>
        public void InstallFontFile(string filePath)
        {
            var fileName = Path.GetFileName(filePath);

            CopyFontToFontsDirectory(filePath);
            // Registers the font by file name only, not by the copied path, and then notifies
            // other applications.
            SendFontChangeMessage(fileName);
        }

        /// <summary>
        /// 安装压缩包中的字体文件，文件包应该可以直接解压到一个目录下
        /// </summary>
        /// <param name="zipPath"></param>
        public void InstallZipFont(string zipPath)
        {
            // A random name under the temp path gives each extraction its own folder.
            var tempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile(zipPath))
            {
                zip.ExtractAll(tempFolder);
            }

            if (!Directory.Exists(tempFolder))
                throw new FileNotFoundException("字体目录不存在", tempFolder);

            var msInstaller = Path.Combine(tempFolder, "FONTINST.EXE");
            // A FONTINST.EXE at the top of the package takes over; in that case the temporary
            // folder is not deleted.
            if (File.Exists(msInstaller))
            {
                InstallMsFont(msInstaller);
            }
            else
            {
                //这里不支持多个文件夹的安装情况
                InstallFont(tempFolder);
                // The fonts are copied into the fonts folder, so the extracted files go.
                Directory.Delete(tempFolder, true);
            }
        }


        /// <summary>
        /// If fontinst.inf sits beside the installer, the installer runs once with no arguments.
        /// Otherwise each .ttf under the folder is copied to Fonts and the installer runs once per
        /// font, with the copied path as its argument. Each run is waited on for at most 5 seconds
        /// and is left running if it has not finished.
        /// </summary>
        void InstallMsFont(string installer)
        {
            var folder = Path.GetDirectoryName(installer);
            // GetDirectoryName can return null for a root path; the empty string then makes the
            // inf path relative.
            folder = folder ?? string.Empty;

            string installInfo = (string.IsNullOrEmpty(folder) ? "fontinst.inf" : Path.Combine(folder, "fontinst.inf"));
            if (File.Exists(installInfo))
            {
                using (var proc = System.Diagnostics.Process.Start(installer))
                {
                    if (proc != null)
                    {
                        proc.WaitForExit(5000);
                    }
                }
                return;
            }
            var fonts = Directory.GetFiles(folder, "*.ttf", SearchOption.AllDirectories);
            foreach (var item in fonts)
            {
                var dest = CopyFontToFontsDirectory(item);
                using (var process = System.Diagnostics.Process.Start(installer, dest))
                {
                    if (process != null)
                    {
                        process.WaitForExit(5000);
                    }
                }
            }
        }
        /// <summary>
        /// 文件夹中存在字体文件，直接安装到字体的文件系统中
        /// </summary>
        /// <param name="folder"></param>
        void InstallFont(string folder)
        {
            // Takes .ttf files from all subfolders; other font file types are not picked up.
            var fonts = Directory.GetFiles(folder, "*.ttf", SearchOption.AllDirectories);
            InstallFonts(fonts);
        }

        void InstallFonts(System.Collections.Generic.IEnumerable<string> fontPaths)
        {
            // A failing file is logged and skipped, so the remaining fonts still install.
            foreach (var origin in fontPaths)
            {
                try
                {
                    InstallFontFile(origin);
                }
                catch (Exception ex)
                {
                    this.PostLoggingMessage(string.Format("安装字体失败：{0}", origin), ex);
                }
            }
        }

        /// <summary>
        /// 让其他的应用安装好原来的字体
        /// </summary>
        void SendFontChangeMessage(string fontName)
        {
            AddFontResource(fontName);
            // 0xFFFF is the broadcast handle, so the message reaches all top-level windows.
            var HWND_BROADCAST = new IntPtr(0xFFFF);
            SendMessage(HWND_BROADCAST, 0x1D, IntPtr.Zero, IntPtr.Zero);
        }     
        #endregion

        private string GetFontDir()
        {
            //获取windows的目录
            var windows = Environment.GetEnvironmentVariable("windir");
            // Both the variable and the Fonts folder must exist; otherwise installation stops with
            // an exception before anything is copied.
            if (string.IsNullOrEmpty(windows))
                throw new NotSupportedException("无法定位windows目录");

            var fontDir = System.IO.Path.Combine(windows, "Fonts");
            if (!Directory.Exists(fontDir))
                throw new FileNotFoundException("无法定义字体目录", fontDir);

            return fontDir;
        }

    }
}
