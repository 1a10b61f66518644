/*
 * Finds MSBuild.exe under the Windows directory's Microsoft.NET folder, trying Framework64 before
 * Framework and the highest version folder first. It then runs it on a project file with the
 * arguments from BuildParams.ToString, waits for it to exit, and turns a nonzero exit code into a
 * BuildFaildException. BuildProject wraps this with a build.log on the desktop, deleting the log
 * on success and opening it on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace X.CommLib.VisualStudioTools
{
    /// <summary>
    /// 编译器
    /// </summary>
    public class MsBuilder
    {
        /// <summary>
        /// 编译项目
        /// </summary>
        /// <param name="projectPath">项目路径</param>
        /// <param name="properties">参数</param>
        public void Build(string projectPath, IDictionary<string, string> properties)
        {
            // The dictionary's keys become case-insensitive properties, so two keys differing only
            // in case end up as one entry.
            var buildParams = new BuildParams(properties);
            this.Build(projectPath, buildParams);
        }

        /// <summary>
        /// 编译
        /// </summary>
        /// <param name="projectPath">编译项目</param>
        /// <param name="buildParams">编译参数</param>
        /// <exception cref="System.ArgumentNullException">参数未设置<see cref="BuildParams"/></exception>
        /// <exception cref="System.IO.FileNotFoundException">编译程序不存在<see cref="MsBuilder.GetMsBuildFilePath"/></exception>
        /// <exception cref="System.NotSupportedException">编译项目文件不存在</exception>
        /// <exception cref="X.CommLib.VisualStudioTools.BuildFaildException">执行编译失败,程序代码不为0</exception>
        public void Build(string projectPath, BuildParams buildParams)
        {
            // Checks run in a fixed order: missing parameters first, then the compiler, then the
            // project file, so the first problem found decides which exception is thrown.
            if (buildParams == null)
            {
                throw new ArgumentNullException("buildParams", "构建参数未设置");
            }

            // GetMsBuildFilePath can itself throw NotSupportedException when the windir variable
            // is empty.
            string exePath = GetMsBuildFilePath();
            if (string.IsNullOrEmpty(exePath) || File.Exists(exePath) == false)
            {
                throw new FileNotFoundException("编译程序不存在", exePath);
            }

            if (File.Exists(projectPath) == false)
            {
                throw new NotSupportedException("构建配置文件不存在");
            }

            // Quotes the project path so paths with spaces stay one argument; for example
            // "C:\p\a.csproj" /t:"rebuild" /p:"Configuration=Release".
            string exeParam = string.Format("\"{0}\" {1}", projectPath, buildParams);

            var workDirectory = Path.GetDirectoryName(projectPath);
            using (var process = Process.Start(exePath, exeParam))
            {
                // Process.Start can return null without throwing, so this case is turned into an
                // exception.
                if (process == null)
                {
                    throw new ApplicationException("启动编译器失败");
                }

                // Blocks with no timeout until MSBuild exits, and the exit code is read only after
                // that.
                process.WaitForExit();
                var exitCode = process.ExitCode;
                if (exitCode != 0)
                {
                    // BuildResult carries only the exit code text, not MSBuild's output.
                    var buildFaildException = new BuildFaildException("编译失败");
                    buildFaildException.BuildResult = string.Format("返回代码:{0}", exitCode);
                    throw buildFaildException;
                }
            }
        }

        /// <summary>
        /// 查找编译程序路径
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.NotSupportedException">无法获取系统目录</exception>
        private string GetMsBuildFilePath()
        {
            var windowsDir = Environment.GetEnvironmentVariable("windir");
            if (string.IsNullOrEmpty(windowsDir))
            {
                throw new NotSupportedException("无法获取系统目录");
            }

            var netDir = Path.Combine(windowsDir, "Microsoft.NET");

            var frameworkDir64 = Path.Combine(netDir, "Framework64");
            var frameworkDir32 = Path.Combine(netDir, "Framework");

            //在系统中查找编译文件
            var msbuildExePath = GetMsBuildFilePathFromDirectory(frameworkDir64);
            // The 32-bit Framework folder is searched only when no Framework64 folder holds an
            // MSBuild.exe.
            if (string.IsNullOrEmpty(msbuildExePath))
            {
                //64目录中未找到，尝试32目录
                msbuildExePath = GetMsBuildFilePathFromDirectory(frameworkDir32);
            }

            return msbuildExePath;
        }

        private string GetMsBuildFilePathFromDirectory(string frameworkDirectory)
        {
            if (Directory.Exists(frameworkDirectory) == false)
            {
                return null;
            }

            // GetDirectories returns full paths, which ParsePathVersion relies on when it looks
            // for a backslash before the v.
            var verPaths = Directory.GetDirectories(frameworkDirectory, "v*");
            // After the descending sort the newest version is checked first; for example
            // v2.0.50727, v3.5 and v4.0.30319 are tried as v4.0.30319, v3.5, v2.0.50727.
            Array.Sort(verPaths, this.VerDirectoryComparison);
            foreach (var verPath in verPaths)
            {
                var msbuildExePath = Path.Combine(verPath, "MSBuild.exe");
                if (File.Exists(msbuildExePath))
                {
                    return msbuildExePath;
                }
            }

            return null;
        }

        private int VerDirectoryComparison(string path1, string path2)
        {
            Version ver1 = ParsePathVersion(path1);
            Version ver2 = ParsePathVersion(path2);

            // Comparing ver2 to ver1 reverses the natural order, which gives the descending sort.
            return ver2.CompareTo(ver1);
        }

        private Version ParsePathVersion(string path)
        {
            // Takes the digits and dots after the first "\v" in the path; for
            // "...\Framework64\v4.0.30319" that is 4.0.30319.
            var match = Regex.Match(path, @"\\v(?<ver>[\d.]*)", RegexOptions.IgnoreCase);
            string verString = match.Groups["ver"].Value;

            // A folder name without at least a major.minor number, such as "v4" or "vNext", makes
            // the Version constructor throw, and the sort then fails.
            return new Version(verString);
        }

        /// <summary>
        /// 编译项目
        /// </summary>
        /// <param name="projectFile">项目文件路径</param>
        /// <param name="buildPlatform">编译平台</param>
        /// <param name="configuration">构建配置名称</param>
        /// <exception cref="System.NotSupportedException">编译项目文件不存在</exception>
        /// <exception cref="X.CommLib.VisualStudioTools.BuildFaildException">执行编译失败,程序代码不为0</exception>
        public static void BuildProject(string projectFile, string buildPlatform = "AnyCPU", string configuration = "Release")
        {
            // Both outcomes below depend on this fixed desktop path, and Normal verbosity is
            // needed because GetLogger writes no log at Quiet.
            var desktopdirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var buildLogFile = Path.Combine(desktopdirectory, "build.log");
            var buildParam = new BuildParams()
            {
                Configuration = configuration,
                Platform = buildPlatform,
                LogFile = buildLogFile,
                Verbosity = BuildParams.LogLevel.Normal
            };

            try
            {
                var builder = new MsBuilder();
                builder.Build(projectFile, buildParam);
                if (File.Exists(buildLogFile))
                {
                    File.Delete(buildLogFile);
                }
            }
            catch
            {
                // Opens the log with the program the system associates with it so the failure can
                // be inspected, then the bare throw rethrows the original exception with its stack
                // trace.
                if (File.Exists(buildLogFile))
                {
                    Process.Start(buildLogFile);
                }
                throw;
            }
        }
    }
}
