using System;
using System.IO;
using Microsoft.Win32;
using X.CommLib.Consoles;
using X.CommLib.Logs;
using X.CommLib.Miscellaneous;

namespace X.CommLib.PublishTools
{
    public class DotNetReactor
    {
        static void Test()
        {
            var reactor = new DotNetReactor();
            reactor.BuildProject(
                @"E:\Develop\MyCodes\AliBaBa\AliBaBaCollector\AliBaBaCollector\发布工具\混淆.nrproj");
        }

        // 编译
        public void BuildProject(string projectFilePath)
        {
            var projectDir = Path.GetDirectoryName(projectFilePath);
            if (string.IsNullOrEmpty(projectDir))
            {
                projectDir = Directory.GetCurrentDirectory();
            }

            var appPath = GetAppPath();
            var argParser = new CommandLineArgParser("-", " ", true)
                {
                    AppPath = appPath
                };

            argParser.AddArg("project", projectFilePath);
            var startInfo = ConsoleCommand.CreateConsoleAppStartInfo(appPath, argParser.ArgString, projectDir, null);
            string respose;
            using (var process = System.Diagnostics.Process.Start(startInfo))
            {
                if (process == null)
                {
                    throw new NotSupportedException("启动编译程序失败");
                }

                respose = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
            }
            bool isOk = System.Text.RegularExpressions.Regex.IsMatch(respose, @"- Successfully Protected!$");
            if (!isOk)
            {
                throw new ApplicationException("编译失败；" + respose);
            }
        }

        // 获取 DotNetReactor 工具安装位置的方法
        private string GetAppPath()
        {
            var comamndKey = Registry.ClassesRoot.OpenSubKey(@"NETReactorproj\Shell\Load .NET Reactor Project File\Command");
            if (comamndKey == null)
            {
                throw new ApplicationException("可能未安装 DotNetReactor");
            }

            try
            {
                object commandReg = comamndKey.GetValue(string.Empty);
                var cmdString = commandReg as string;
                if (string.IsNullOrEmpty(cmdString))
                {
                    throw new NotSupportedException("无法找到 DotNetReactor 安装路径");
                }

                string[] argArrs = CommandLineArgParser.SplitArgs(cmdString);
                var argParserer = new CommandLineArgParser(argArrs, "/", " ", true);
                string appPath = argParserer.AppPath;

                // 命令台程序
                string directory = Path.GetDirectoryName(appPath);
                if (string.IsNullOrEmpty(directory))
                {
                    throw new ApplicationException("获取 DotNetReactor 安装路径失败");
                }

                appPath = Path.Combine(directory, "dotNET_Reactor.Console.exe");
                if (!File.Exists(appPath))
                {
                    throw new FileNotFoundException(" DotNetReactor 编译器不存在", appPath);
                }

                return appPath;
            }
            finally
            {
                comamndKey.Close();
            }
        }
    }
}
