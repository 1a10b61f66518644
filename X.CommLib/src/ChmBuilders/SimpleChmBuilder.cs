/*
 * Builds a compiled HTML Help (.chm) file from a folder of pages. Build checks WorkDirectory and
 * gathers the file list (BuildFiles, or every file under the folder as relative paths). It writes
 * a .hhc contents file from the ContentNodes tree using an embedded template and picks a random
 * output name. It then writes a .hhp project whose OPTIONS section comes from the shared
 * _projectParams dictionary and compiles it, either with hhc.exe beside the application or through
 * hha.dll, before copying the result to the requested path. Every generated file is recorded in
 * _cleanFiles and deleted in Build's finally block and on dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using X.CommLib.AssemblyLoaders;
using X.CommLib.Consoles;
using X.CommLib.Logs;
using X.CommLib.Miscellaneous;
using X.CommLib.Office;
using X.CommLib.Threader;

using HtmlAgilityPack;

namespace X.CommLib.ChmBuilders
{
    /// <summary>
    /// chm编译器
    /// </summary>
    public class SimpleChmBuilder : NormalLogginger, IDisposable
    {
        /// <summary>
        /// Native compiler entry point used when hhc.exe is absent. Its two callbacks route
        /// compiler log and progress text into this logger. BuildWithHha always passes 0 for stack.
        /// </summary>
        [DllImport("hha.dll")]
        private static extern void HHA_CompileHHP(string hhpFile, LoggingEventFunc loggingFunc, ProcessEventFunc processFunc, int stack);

        /// <summary>
        /// 
        /// </summary>
        /// <param name="log"></param>
        /// <returns></returns>
        private delegate bool LoggingEventFunc(string log);

        /// <summary>
        /// 
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        private delegate bool ProcessEventFunc(string process);

        /// <summary>
        /// Full paths of the temporary files this build created (.hhc, .hhp, .chm). CleanFiles
        /// deletes them and then empties the list.
        /// </summary>
        private readonly List<string> _cleanFiles = new List<string>();

        /// <summary>
        /// Key/value pairs written as the OPTIONS section. Keys are case-insensitive, so "title"
        /// and "Title" share one entry. The dictionary is reset at the start of each Build.
        /// CreateWindowInfo reads Title and Contents File back from it.
        /// </summary>
        private readonly IDictionary<string, string> _projectParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sample usage: a cover page with three child pages becomes a single-root contents tree,
        /// the build writes to a chms folder on the desktop, and the result is opened if it was
        /// created.
        /// </summary>
        private static void Test()
        {
            string desktopDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string chmFile = Path.Combine(desktopDirectory, @"chms\temp.chm");
            string htmlsDirectory = System.IO.Path.Combine(desktopDirectory, "HtmlFiles");

            ContentNode node = new ContentNode("统计报告", "CoverPage.html");
            node.AddNodes(new ContentNode("价格调整", "价格调整.html"),
                                new ContentNode("企业投资","企业投资.html"),
                                new ContentNode("新工艺研发","新工艺研发.html"));

            // The using block makes Dispose delete the temporary files even if Build throws.
            using (var builder = new SimpleChmBuilder())
            {
                builder.WorkDirectory = htmlsDirectory;
                builder.Title = "示例集团采集统计报告";
                builder.DefaultPage = "CoverPage.html";
                builder.HomePage = "CoverPage.html";

                //目录
                builder.ContentNodes = new ContentNode[] { node };

                builder.Build(chmFile);
            }

            if (File.Exists(chmFile))
            {
                System.Diagnostics.Process.Start(chmFile);
            }
        }

        /// <summary>
        /// 工作目录
        /// </summary>
        public string WorkDirectory { get; set; }

        /// <summary>
        /// 文档标题
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// 主页（用于显示目录）
        /// </summary>
        public string HomePage { get; set; }

        /// <summary>
        /// 默认打开的页面
        /// </summary>
        public string DefaultPage { get; set; }


        #region IDisposable 成员

        /// <summary>
        /// 释放
        /// </summary>
        public void Dispose()
        {
            // Runs the same file cleanup as the finalizer. SuppressFinalize then stops the
            // finalizer from repeating it.
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放
        /// </summary>
        ~SimpleChmBuilder()
        {
            Dispose(false);
        }

        /// <summary>
        /// 释放
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Both dispose paths only delete the files recorded in _cleanFiles.
            CleanFiles();
        }

        private void AddCleanFiles(params string[] files)
        {
            _cleanFiles.AddRange(files);
        }

        #endregion

        /// <summary>
        /// 构建chm
        /// </summary>
        /// <param name="chmFile"></param>
        public void Build(string chmFile)
        {
            // Deletes anything left from an earlier Build on this instance before starting.
            CleanFiles();

            //初始化工程文件
            InitProjectParams();

            try
            {
                string workingDirectory = WorkDirectory;
                // A null or empty WorkDirectory throws before any file is written or any parameter
                // is used.
                if (string.IsNullOrEmpty(workingDirectory))
                {
                    throw new InvalidOperationException("没有定义工作目录");
                }

                if (!Directory.Exists(workingDirectory))
                {
                    throw new FileNotFoundException("工作目录不存在", workingDirectory);
                }

                //构建文件列表
                string[] allFiles = GetBuildFiles(workingDirectory);

                Array.ForEach(allFiles, file =>
                                        {
                                        });

                //创建索引
                CreateIndexFile(workingDirectory, allFiles);

                //创建目录
                CreateContentFile(workingDirectory);

                //初始化chm信息
                string chmFilePath = InitChmFileInfo(workingDirectory);

                //编译chm
                BuildProject(workingDirectory, allFiles);

                //另存为指定的文件路径
                string chmDirectory = Path.GetDirectoryName(chmFile);
                // GetDirectoryName returns an empty string for a bare name such as temp.chm,
                // meaning the current directory, so nothing needs creating.
                if (!string.IsNullOrEmpty(chmDirectory) && !Directory.Exists(chmDirectory))
                {
                    Directory.CreateDirectory(chmDirectory);
                }
                // Overwrites an existing target. If the compiler produced no file, File.Copy
                // throws, and the finally block still removes the temporary files.
                File.Copy(chmFilePath, chmFile, true);
            }
            finally
            {
                // Runs on both success and failure, so the temporary .chm in the work directory is
                // removed only after it has been copied.
                CleanFiles();
            }
        }

        private string InitChmFileInfo(string workingDirectory)
        {
            // GetRandomFileName already has a dot and extension, so the result looks like
            // abcdefgh.xyz.chm. Registering it as Compiled File tells the compiler where to write
            // inside the work directory.
            string chmFileName = string.Format("{0}.chm", Path.GetRandomFileName());
            UpdateProjectParam("Compiled File", chmFileName);

            string chmFilePath = Path.Combine(workingDirectory, chmFileName);
            AddCleanFiles(chmFilePath);

            return chmFilePath;
        }

        /// <summary>
        /// 清理文件
        /// </summary>
        public void CleanFiles()
        {
            // TryDeleteFile never throws, so one locked file does not stop the others. The list is
            // cleared even when a deletion failed, so those files are not retried.
            _cleanFiles.ForEach(TryDeleteFile);

            _cleanFiles.Clear();
        }

        private void TryDeleteFile(string filePath)
        {
            // Paths of files that were never created, for example when compilation failed, are
            // skipped quietly.
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            if (!File.Exists(filePath))
            {
                return;
            }

            try
            {
                File.Delete(filePath);
            }
            catch (Exception e)
            {
                // Logs instead of throwing, so cleanup in finally or the finalizer cannot replace
                // the exception that ended Build.
                PostLoggingMessage(string.Format("清理文件发生错误：{0}", filePath), e);
            }
        }

        private void CreateIndexFile(string workingDirectory, string[] files)
        {
        }

        /// <summary>
        /// 字体
        /// </summary>
        public string ContentFont { get; set; }

        /// <summary>
        /// 目录节点
        /// </summary>
        public ContentNode[] ContentNodes { get; set; }

        /// <summary>
        /// With no nodes, Contents File is never set, so the ToC field of the window definition
        /// stays empty.
        /// </summary>
        private void CreateContentFile(string workingDirectory)
        {
            //无目录内容
            if (ContentNodes == null || ContentNodes.Length == 0)
            {
                return;
            }

            PostLoggingMessage("创建文件列表");

            string contentFileName = string.Format("{0}.hhc", Path.GetRandomFileName());
            // Must run before CreateProjectFile, which writes this parameter into OPTIONS and
            // reads it back for the window definition.
            UpdateProjectParam("Contents File", contentFileName);

            string contentFilePath = Path.Combine(workingDirectory, contentFileName);
            AddCleanFiles(contentFilePath);

            // The template is an embedded resource. It is read with Encoding.Default, the same
            // encoding used to write the project file.
            using (var templateStream = AssemblyResource.LoadAssemblyStream(base.GetType(), "ChmContent.hhc"))
            {
                HtmlDocument document = new HtmlDocument();
                document.Load(templateStream, Encoding.Default);

                // The template must contain html/body. ChangeContentFont further needs an object
                // element directly under body when a font is set.
                HtmlNode bodyNode = document.DocumentNode.SelectSingleNode("html/body");

                //改变字体
                ChangeContentFont(document, bodyNode, ContentFont);

                //添加节点
                AppendContentChildren(document, bodyNode, ContentNodes);

                //保存文件
                document.Save(contentFilePath);

                templateStream.Close();
            }
        }

        /// <summary>
        /// Adds a Font param to the template's first object element under body. A null or empty
        /// font leaves the template's own settings.
        /// </summary>
        private void ChangeContentFont(HtmlDocument document, HtmlNode rootNode, string contentFont)
        {
            if (string.IsNullOrEmpty(contentFont))
            {
                //忽略
                return;
            }

            //构建 <param name="Font" value="宋体,12,0"/>
            HtmlNode fontNode = document.CreateElement("param");
            fontNode.Attributes.Add("name", "Font");
            fontNode.Attributes.Add("value", contentFont);

            HtmlNode helpNode = rootNode.SelectSingleNode("./object");

            helpNode.AppendChild(fontNode);
        }

        /// <summary>
        /// Recurses through Nods, and every call adds a UL even when there are no nodes. For one
        /// root with three leaf children, body gets UL &gt; LI(root) &gt; UL &gt; three LI, and
        /// each of those LI holds an empty UL.
        /// </summary>
        private void AppendContentChildren(HtmlDocument document, HtmlNode rootNode, params ContentNode[] contentNodes)
        {
            HtmlNode ulNode = document.CreateElement("UL");
            rootNode.AppendChild(ulNode);

            foreach (var contentNode in contentNodes)
            {
                HtmlNode liNode = AppendChild(document, ulNode, contentNode);

                AppendContentChildren(document, liNode, contentNode.Nods);
            }
        }

        /// <summary>
        /// Each entry is an LI wrapping an OBJECT of type text/sitemap with a Name param (display
        /// text) and a Local param (the page path). The LI is returned so its children can nest
        /// under it.
        /// </summary>
        private HtmlNode AppendChild(HtmlDocument document, HtmlNode rootNode, ContentNode contentNode)
        {
            HtmlNode liNode = document.CreateElement("LI");
            rootNode.AppendChild(liNode);

            HtmlNode objectNode = document.CreateElement("OBJECT");
            liNode.AppendChild(objectNode);
            objectNode.SetAttributeValue("type", "text/sitemap");


            HtmlNode nameNode = document.CreateElement("param");
            objectNode.AppendChild(nameNode);
            nameNode.SetAttributeValue("name", "Name");
            nameNode.SetAttributeValue("value", contentNode.Name);

            HtmlNode pathNode = document.CreateElement("param");
            objectNode.AppendChild(pathNode);
            pathNode.SetAttributeValue("name", "Local");
            pathNode.SetAttributeValue("value", contentNode.Path);

            return liNode;
        }

        /// <summary>
        /// Chooses the compiler: hhc.exe in the run folder if it exists, otherwise the hha.dll
        /// export.
        /// </summary>
        private void BuildProject(string workingDirectory, string[] allFiles)
        {
            //创建项目文件路径
            string projectFileName = Path.Combine(workingDirectory, string.Format("{0}.hhp", Path.GetRandomFileName()));
            string projectFilePath = Path.Combine(workingDirectory, projectFileName);
            // Recorded for deletion before it is written, so a failure during writing or compiling
            // still cleans it up.
            AddCleanFiles(projectFilePath);

            //生成项目文件
            CreateProjectFile(projectFilePath, allFiles);

            //调用HHC编译chm文件
            string hhcAppPath = GetHhcAppPath();

            if (File.Exists(hhcAppPath))
            {
                BuildWithHhc(projectFilePath);
            }
            else
            {
                BuildWithHha(projectFilePath);
            }
        }

        private void CreateProjectFile(string projectFilePath, string[] allFiles)
        {
            // CreateOptions must run first. It stores Title in _projectParams, and
            // CreateWindowInfo reads Title from there.
            string[] options = CreateOptions("main");
            string windowInfo = CreateWindowInfo("main");

            StringBuilder fileBuffer = new StringBuilder();

            AppendSecition(fileBuffer, "OPTIONS", options);
            AppendSecition(fileBuffer, "WINDOWS", windowInfo);
            // The FILES section lists each build file on its own line.
            AppendSecition(fileBuffer, "FILES", allFiles);

            File.WriteAllText(projectFilePath, fileBuffer.ToString(), Encoding.Default);
        }

        /// <summary>
        /// For example, ("WINDOWS", "main=...") appends "[WINDOWS]", then "main=...", then a blank
        /// line separating it from the next section.
        /// </summary>
        private void AppendSecition(StringBuilder fileBuffer, string sectionName, params string[] values)
        {
            fileBuffer.AppendLine(string.Format("[{0}]", sectionName));

            fileBuffer.AppendLine(string.Join(Environment.NewLine, values));

            fileBuffer.AppendLine();
        }

        /// <summary>
        /// Missing keys give an empty string. Index File is never set here, so that window field is
        /// always blank.
        /// </summary>
        private string GetProjectParam(string keyName)
        {
            string keyValue;

            if (!_projectParams.TryGetValue(keyName, out keyValue))
            {
                return string.Empty;
            }

            return keyValue;
        }

        /// <summary>
        /// Quotes non-empty values. An empty value becomes an empty string, which leaves its
        /// positional slot blank between commas.
        /// </summary>
        private string GetWindowInfoString(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                //添加双引号
                return string.Format("\"{0}\"", value);
            }

            return string.Empty;
        }

        /// <summary>
        /// Fixed language, compatibility and compile options are set first. Title, Default topic
        /// and Default Window are added only when non-empty. Every entry in _projectParams is then
        /// written as key=value, including Compiled File and Contents File set earlier in Build.
        /// </summary>
        private string[] CreateOptions(string windowName)
        {
            UpdateProjectParam("Language", "0x804 中文(简体/中国)");
            UpdateProjectParam("Compatibility", "1.1 or later");

            UpdateProjectParam("Enhanced decompilation", "Yes");
            UpdateProjectParam("Display compile progress", "Yes");

            UpdateProjectParamWithValue("Title", Title);
            UpdateProjectParamWithValue("Default topic", DefaultPage);

            if (!string.IsNullOrEmpty(windowName))
            {
                UpdateProjectParamWithValue("Default Window", windowName);
            }

            var props = new List<string>();

            foreach (var pair in _projectParams)
            {
                props.Add(string.Format("{0}={1}", pair.Key, pair.Value));
            }

            return props.ToArray();
        }

        private void UpdateProjectParamWithValue(string keyName, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                //忽略
                return;
            }

            UpdateProjectParam(keyName, value);
        }

        /// <summary>
        /// Clears values from a previous Build, such as an old Compiled File name, so they are not
        /// reused.
        /// </summary>
        private void InitProjectParams()
        {
            _projectParams.Clear();
        }

        /// <summary>
        /// Overwrites any existing value for the key. Keys are matched case-insensitively.
        /// </summary>
        private void UpdateProjectParam(string keyName, string value)
        {
            _projectParams[keyName] = value;
        }

        /// <summary>
        /// 路径2文本
        /// </summary>
        protected string Jump2Text { get; set; }

        /// <summary>
        /// 跳转2路径
        /// </summary>
        protected string Jump2Url { get; set; }

        /// <summary>
        /// 路径1文本
        /// </summary>
        protected string Jump1Text { get; set; }

        /// <summary>
        /// 跳转1路径
        /// </summary>
        protected string Jump1Url { get; set; }

        /// <summary>
        /// The window definition is positional: the compiler reads each comma-separated field by
        /// its place, so the array order below must not change. An empty window name yields an
        /// empty string and an empty WINDOWS section.
        /// </summary>
        private string CreateWindowInfo(string windowName)
        {
            if (string.IsNullOrEmpty(windowName))
            {
                return string.Empty;
            }

            //跳转内容文件
            /* > Caption=       标题
             * > ToC=           目录文件
             * > Index=         索引文件
             * > File=          打开的页
             * > Home=          主页
             * > Jump1=         跳转文件1
             * > JumpText=      名称1
             * > Jump2=         跳转文件2
             * > Jump2Text=     名称2
             * > Styles,        控制外观和行为的 windows 样式（十六进制数） 参见 HTML 帮助 API。
               > ExStyles,      控制外观和行为的 windows扩展样式（十六进制数） 参见 HTML 帮助 API。
               > NavStyles,     控制外观和行为的 HTML 帮助 API WS_HHWIN_PARAM_NAV2_FLAGS 样式（十六进制数） 参见 HTML 帮助 API。
               > Buttons,A combination of the following, delimited by +'s or 'None'.
                If you need more flexibility, you can also specify the exact numbers separated by commas.（按钮设定一组合的下列, 以 +, none 分隔）

                   Advanced - Adds an “Advanced>>” button to show the buttons on the tab.Add   添加 API to slide the navigation pane out to show tabs. See HTML Help(advanced>> 按钮以显示标签。添加 API 将导航窗格滑出显示选项卡。参见 HTML 帮助 API。)
                   Back - Back arrow button（返回箭头按钮 回退）
                   Forward - Forward arrow button（向前箭头按钮 向前）
                   Stop - Stop button（停止按钮）
                   Refresh - Refresh button（刷新按钮）
                   Home - Home Button（首页按钮）
                   Print -  Print button（打印按钮）
                   Hide - Show/Hide button（显示/隐藏按钮 例如 idh_help_button_hideshow is RES ID for hide button（例如= hide 按钮 idh_help_button_hideshow 是 RES ID））
                   Jump1 - Jump1 button（跳转 1 按钮）
               > Width, (INTEGER)按钮以像素计算的宽度
               > Window size and position（窗口大小和位置）, [left,top,right,bottom] (optional)
            */

            string[] sectionInfos = {GetWindowInfoString(GetProjectParam("Title")),
                                     GetWindowInfoString(GetProjectParam("Contents File")),
                                     GetWindowInfoString(GetProjectParam("Index File")),
                                     GetWindowInfoString(DefaultPage),//首页
                                     GetWindowInfoString(HomePage),//首页
                                     GetWindowInfoString(Jump1Url),
                                     GetWindowInfoString(Jump1Text),
                                     GetWindowInfoString(Jump2Url),
                                     GetWindowInfoString(Jump2Text),
                                     GetNavigationBarStyles(),
                                     GetNavigationBarWidth(),
                                     GetButtonSytles(),
                                     GetWidnowsRectang(),
                                     GetWindowStyles(),
                                     GetWindowExtStyles(),
                                     GetWindowShowState(),
                                     GetNavigationBarVisible(true),
                                     GetDefaultNavigationPanel(),
                                     GetNavigationSide()};

            // For a title of Report and contents file x.hhc this starts with main="Report",
            // "x.hhc", , followed by the remaining fields.
            return string.Format("{0}={1}", windowName, string.Join(", ", sectionInfos));
        }

        private string GetWindowExtStyles()
        {
            return string.Empty;
        }

        private string GetWindowStyles()
        {
            return "0x010B0000";
        }

        private string GetWindowShowState()
        {
            return string.Empty;
        }

        private string GetNavigationSide()
        {
            //WIDE：展开，NARROW：收缩
            return "0";
        }

        private string GetDefaultNavigationPanel()
        {
            return "0";
        }

        private string GetNavigationBarVisible(bool visible = true)
        {
            //仅内容窗口
            if (!visible)
                return "1";

            //内容窗口和导航窗口
            return "0";
        }

        /// <summary>
        /// Read as left, top, right, bottom, this gives an 890 by 590 pixel window at 10,10.
        /// </summary>
        private string GetWidnowsRectang()
        {
            //默认对话框大小
            return "[10,10,900,600]";
        }

        private string GetButtonSytles()
        {
            //显示隐藏，后退，前进，停止，刷新，主页，打印
            return "0x104E";
        }

        private string GetNavigationBarWidth()
        {
            return "220";
        }

        private string GetNavigationBarStyles()
        {
            //HHNTB_TOP 0x0020 目录显示在文档上面，而不是左边
            return "0x20";
        }

        private void BuildWithHha(string projectFilePath)
        {
            // Refuses to run in a 64-bit process and throws before calling the native export.
            if (GetSystemInfo.Is64BitProcess())
            {
                throw new NotSupportedException("chm 编译目前仅支持32位进程");
            }

            HHA_CompileHHP(projectFilePath, LoggingFunc, ProcessFunc, 0);
        }

        /// <summary>
        /// Always returns true. Progress text that the IsNullOrWhiteSpace check rejects is not
        /// logged.
        /// </summary>
        private bool ProcessFunc(string process)
        {
            if (!process.IsNullOrWhiteSpace())
            {
                PostLoggingMessage(LoggingType.Debug, string.Format("编译进程：{0}", process));
            }

            return true;
        }

        /// <summary>
        /// Always returns true. Log text that the IsNullOrWhiteSpace check rejects is not logged.
        /// </summary>
        private bool LoggingFunc(string log)
        {
            if (!log.IsNullOrWhiteSpace())
            {
                PostLoggingMessage(LoggingType.Debug, string.Format("编译日志：{0}", log));
            }            

            return true;
        }

        private string GetHhcAppPath()
        {
            // hhc.exe is looked for only in the application's run folder, not on the system path.
            return Path.Combine(AppPathBase.RunPath, "hhc.exe");
        }

        private void BuildWithHhc(string projectFilePath)
        {
            string hhcAppPath = GetHhcAppPath();           

            var startupInfo = ConsoleCommand.CreateConsoleAppStartInfo(hhcAppPath, projectFilePath);

            string outString;
            using (var process = System.Diagnostics.Process.Start(startupInfo))
            {
                // Output is read to the end before WaitForExit, so a full output pipe cannot leave
                // the child process blocked while this side waits.
                outString = process.StandardOutput.ReadToEnd();

                process.WaitForExit();
            }

            //写入日志
            string[] messages = outString.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // Splitting on both CR and LF with RemoveEmptyEntries drops the blanks that CRLF pairs
            // would leave. TrimEnd strips trailing spaces, so "a \r\n\r\nb" becomes "a" and "b".
            messages = Array.ConvertAll(messages, str => str.TrimEnd());

            string logging = string.Format("chm 编译日志:{0}{1}", Environment.NewLine, string.Join(Environment.NewLine, messages));

            PostLoggingMessage(LoggingType.Debug, logging);
        }

        /// <summary>
        /// 需要编译的文件
        /// </summary>
        public string[] BuildFiles { get; set; }


        /// <summary>
        /// A non-empty BuildFiles is used exactly as given. A null or empty array falls back to
        /// scanning the work directory.
        /// </summary>
        private string[] GetBuildFiles(string workingDirectory)
        {
            string[] buildFiles = BuildFiles;

            if (buildFiles != null && buildFiles.Length > 0)
            {
                return buildFiles;
            }

            return GetBuildFilesFromDirectory(workingDirectory);
        }

        private string[] GetBuildFilesFromDirectory(string directory)
        {
            // Searches all subfolders. It runs before this build creates any temporary files, and
            // leftovers from earlier builds have already been deleted, so neither appears in the
            // list.
            string[] files = Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories);

            //添加相对路径
            return Array.ConvertAll(files, file => AppPathBase.MakeRelativePath(directory, file, true));
        }
    }
}
