using System;
using System.Linq;
using System.IO;
using X.CommLib.Consoles;
using X.CommLib.VisualStudioTools;
namespace X.CommLib.PublishTools
{
    // 发布命令；
    public class PublishCommand
        : ConsoleCommand
    {
        public EventHandler<EventArgs> OnFileBuildedEvent;        // 编译完成时发生
        public EventHandler<EventArgs> OnFileObsuredEvent;        // 混淆完成时发生
        public EventHandler<EventArgs> OnFilePublishedEvent;        // 同步完成是发生
        public EventHandler<EventArgs> OnFileZipedEvent;        // 保存完成时发生

        public string AppName { get; set; }

        public string BuildPlatform { get; set; }

        public string BuildProjectFile { get; set; }

        public override string MenuName
        {
            get { return string.Format("{0}发布工具", PublishName); }
        }

        public string ObscureProjectFile { get; set; }

        public string PublishDirectory { get; set; }

        public string PublishName { get; set; }

        public string SyncProjectFile { get; set; }



        /// <summary>
        /// The steps run in fixed order: clean, build, obscure, sync, zip. Each event fires only
        /// after its step returns, and an exception stops the later steps.
        /// </summary>
        protected override void RunCommand()
        {
            string desktop = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);


            WriteMessageLine("清空发布目录");
            // Deletes the previous publish output, so only files from this run are zipped.
            CleanPublishDirctory(PublishDirectory);


            //  BuildProject
            WriteMessageLine("编译程序");
            BuildProject(BuildProjectFile, BuildPlatform);
            SendEvent(OnFileBuildedEvent);


            // ObscureProject
            WriteMessageLine("混淆程序");
            // Does nothing when ObscureProjectFile is empty, but OnFileObsuredEvent still fires.
            ObscureProject(ObscureProjectFile);
            SendEvent(OnFileObsuredEvent);


            // SyncProject
            WriteMessageLine("同步程序");
            SyncProject(SyncProjectFile);
            SendEvent(OnFilePublishedEvent);

            // 打包；
            WriteMessageLine("打包程序");
            // The archive goes to the desktop, the same folder opened at the end.
            ZipProject(PublishDirectory, AppName, PublishName, desktop);
            SendEvent(OnFileZipedEvent);


            // 启动发布后目录
            WriteLines(2);
            WaiteAnyKey("发布完成", "按任意键退出");
            // Opens the desktop only after a key is pressed.
            System.Diagnostics.Process.Start(desktop);
        }

        #region Method

        // 测试方法
        private static void Test()
        {
            string desktop = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            string workDirctory = System.IO.Directory.GetCurrentDirectory();
            string projectDirectory = System.IO.Path.Combine(workDirctory, "..");
            var command = new PublishCommand();
            command.PublishName = "访客信息记录器";
            command.AppName = "BlogVisitorCollector.exe";
            command.BuildProjectFile = Path.Combine(projectDirectory, @"BlogVisitorCollector.csproj");
            command.BuildPlatform = "x86";
            command.ObscureProjectFile = Path.Combine(workDirctory, @"混淆.nrproj");
            command.SyncProjectFile = Path.Combine(workDirctory, @"同步.ffs_gui");
            command.PublishDirectory = Path.Combine(desktop, "访客信息记录器");
        }


        // BuildProject 编译程序
        private void BuildProject(string projectFile, string buildPlatform = "x86")
        {
            // Always builds the Release configuration.
            MsBuilder.BuildProject(projectFile, buildPlatform, "Release");
        }

        // 清理编译目录
        private void CleanPublishDirctory(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                // Throws before anything is deleted.
                throw new ApplicationException("发布目录未定义");
            }

            if (Directory.Exists(directory))
            {
                // Recursive delete removes everything under the directory, including
                // subdirectories.
                Directory.Delete(directory, true);
            }

            Directory.CreateDirectory(directory);
        }


        // 混淆
        private void ObscureProject(string projectFile)
        {
            if (string.IsNullOrEmpty(projectFile))
            {
                return;
            }

            var runer = new DotNetReactor();
            runer.BuildProject(projectFile);
        }

        // 同步
        private void SyncProject(string projectFile)
        {

            var runer = new FreeFileSyncRuner();
            runer.SyncGuiConfig(projectFile, null);
        }


        // 打包
        private void ZipProject(string publishDirectory, string appName, string publishName, string zipDirectory)
        {
            var ziper = new PublishFileZiper();
            ziper.Zip(appName, publishDirectory, publishName, zipDirectory);
        }


        #endregion


        private void SendEvent(EventHandler<EventArgs> eventHandler)
        {
            if (eventHandler == null)
            {
                return;
            }

            // Sender is this command, with a fresh EventArgs each time.
            eventHandler(this, new EventArgs());
        }
    }
}
