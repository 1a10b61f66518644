/*
 * Runs the library's build and publish wrappers end to end against the tool hosts on the machine,
 * then checks the files they leave and the errors they raise. xUnit makes a new instance for each
 * test, so every test works under its own random `_root`, and `Dispose` deletes it afterwards.
 * `Dir` and `Write` create folders and files on demand. `WriteAip`, `WriteNrproj`, `WriteProject`
 * and `WriteFfsGui` write minimal project files for each tool, and `Attr` reads one attribute back
 * from a saved installer project. The publish test also writes a zip to the desktop and deletes it
 * itself in a `finally` block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using X.CommLib.AdvInstTools;
using X.CommLib.ChmBuilders;
using X.CommLib.PublishTools;
using X.CommLib.VisualStudioTools;
using Xunit;

namespace X.CommLib.Tests
{
    /// <summary>
    /// The build and publish jobs, run against the hosts installed by stubs/install-hosts.sh
    /// (Advanced Installer, .NET Reactor, MSBuild through `windir`), the hhc.exe stand-in beside the
    /// tests and the real FreeFileSync.
    /// </summary>
    [Collection("windir")]
    public class ToolHostTests : IDisposable
    {
        /// <summary>
        /// The random folder name keeps repeated or parallel runs from sharing files. Being an
        /// instance field, it is fresh for every test.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "ToolHostTests", Path.GetRandomFileName());

        /// <summary>
        /// The existence check is needed because some tests never create `_root` (the null
        /// work-folder case, for example), and `Directory.Delete` throws on a missing folder.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }

        /// <summary>
        /// `CreateDirectory` does nothing if the folder already exists, so asking for the same name
        /// twice returns the same folder; the first call also creates `_root`.
        /// </summary>
        private string Dir(string name)
        {
            return Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        }

        /// <summary>
        /// The parent folders are created first because `File.WriteAllText` throws when the folder
        /// is missing. The path is returned so a call can be passed straight in as an argument.
        /// </summary>
        private static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private const string Cid = "caphyon.advinst.msicomp.";

        /// <summary>
        /// Each dictionary entry becomes a `COMPONENT` whose `cid` is `Cid` plus the key, holding
        /// the given rows. The rows feed the tests below: version 2.3.10, two builds with
        /// `CurrentBuild` naming key `Cd`, a shortcut whose `Name` holds short|long parts, a url
        /// file with URL and IconIndex rows, and `NoUrl.url` with no URL row. Source paths are
        /// relative so the builder resolves them against the project folder.
        /// </summary>
        private string WriteAip()
        {
            var rows = new Dictionary<string, string>
            {
                { "MsiPropsComponent", "<ROW Property='ProductVersion' Value='2.3.10'/>" },
                { "BuildComponent", "<ROW BuildKey='DefaultBuild' BuildName='DefaultBuild' PackageFileName='Setup'/><ROW BuildKey='Cd' BuildName='CdBuild' PackageFileName='SetupCd'/><ATTRIBUTE name='CurrentBuild' value='Cd'/>" },
                { "MsiFilesComponent", "<ROW File='App.exe' SourcePath='bin/App.exe'/>" },
                { "MsiShortsComponent", "<ROW Shortcut='s1' Name='LongSh~1|LongShortcutName'/>" },
                { "MsiIniFileComponent", "<ROW IniFile='u1' FileName='OldUrl.url' Key='URL' Value='http://old/'/><ROW IniFile='u2' FileName='OldUrl.url' Key='IconIndex' Value='0'/><ROW IniFile='u3' FileName='NoUrl.url' Key='IconIndex' Value='0'/>" },
                { "MsiBinaryComponent", "<ROW Name='logo' SourcePath='old.jpg'/>" },
                { "MsiIconsComponent", "<ROW Name='appIcon' SourcePath='app.ico' Index='0'/>" },
                { "BootstrOptComponent", "<ROW BootstrOptKey='b' EulaPath='old.rtf'/>" },
                { "MsiControlComponent", "<ROW Dialog_='LicenseAgreementDlg' Control='AgreementText' Text='old.rtf'/>" },
            };
            var xml = string.Concat(rows.Select(r => string.Format("<COMPONENT cid='{0}{1}'>{2}</COMPONENT>", Cid, r.Key, r.Value)));
            // The project sits in its own folder so the `res`, `out`, `Setup-cache` and
            // `Setup-SetupFiles` folders that tests expect appear beside it.
            return Write(Path.Combine(Dir("aip"), "Setup.aip"), "<?xml version='1.0' encoding='utf-8'?><DOCUMENT Type='Advanced Installer'>" + xml + "</DOCUMENT>");
        }

        /// <summary>
        /// `Attr` reloads the file on every call, so assertions see only what was saved to disk.
        /// The string cast gives null for a missing attribute, but an XPath that matches nothing
        /// throws a null reference.
        /// </summary>
        private static string Attr(string aip, string xPath, string name)
        {
            return (string)XDocument.Load(aip).XPathSelectElement(xPath).Attribute(name);
        }

        /// <summary>
        /// Mixes edits made in memory (committed by `Save`) with edits and builds that run the
        /// tool; the tool host appends each command line to `aip + ".log"`.
        /// </summary>
        [Fact]
        public void AdvInstBuilderEditsAndBuildsThroughTheTool()
        {
            var aip = WriteAip();
            var dir = Path.GetDirectoryName(aip);
            var extra = Write(Path.Combine(dir, "res", "Extra.dll"), "x");
            var builder = new AdvInstBuilder(aip);

            // Non-ASCII text and braces check that the value survives saving unchanged.
            builder.UpdateProductProperty(ProductPropertyType.ProductName, "示例 {应用}");
            Assert.Equal(new Version(2, 3, 10), builder.Version);
            // `IncreaseVersion` both returns the new version and updates `Version`; from 2.3.10
            // the test expects 2.4.12.
            Assert.Equal(new Version(2, 4, 12), builder.IncreaseVersion());
            Assert.Equal(new Version(2, 4, 12), builder.Version);
            // With no build name the folder change goes to every build, which the log shows as one
            // `SetAppdir` line for each of the two builds.
            builder.ChangeApplicationFolder("[AI_ProgramFiles]Sample");
            // The build-name argument limits the edit to `CdBuild`, so only one `SetShortcutdir`
            // line is expected.
            builder.ChangeApplicationShortcutFolder("[ProgramMenuFolder]Sample", "CdBuild");
            builder.ChangeOutFile("OEM_Setup");
            // The relative `out` is stored as an absolute path under the project folder.
            builder.ChangeOutDirctory("out", "CdBuild");
            // The file becomes resolvable by a case-insensitive name lookup, which the `extra.dll`
            // check below relies on.
            builder.AddFiles(null, extra);
            builder.Save();
            builder.Build();
            // `Rebuild` runs last, so its command must be the final log line.
            builder.Rebuild("CdBuild");

            Assert.Equal("示例 {应用}", Attr(aip, "//ROW[@Property='ProductName']", "Value"));
            // `ChangeOutFile` without a build name renames the package of both builds.
            Assert.Equal("OEM_Setup", builder.GetPackageFileName("DefaultBuild"));
            Assert.Equal("OEM_Setup", builder.GetPackageFileName("CdBuild"));
            Assert.Equal(Path.Combine(dir, "out"), Attr(aip, "//ROW[@BuildName='CdBuild']", "PackageFolder"));
            Assert.Equal(extra, builder.GetFilePath("extra.dll"));
            // The package written by the host lists the project's files, so finding `extra` there
            // proves `AddFiles` reached the build.
            Assert.Contains(extra, File.ReadAllLines(Path.Combine(dir, "out", "OEM_Setup.msi")));
            Assert.True(File.Exists(Path.Combine(dir, "Setup-SetupFiles", "OEM_Setup.msi")));
            var log = File.ReadAllLines(aip + ".log");
            // Expects exactly twelve command lines in the log, so any extra or missing tool call
            // fails the test.
            Assert.Equal(12, log.Length);
            Assert.Contains(string.Format("/edit {0} /SetAppdir -buildname DefaultBuild -path [AI_ProgramFiles]Sample", aip), log);
            Assert.Contains(string.Format("/edit {0} /SetAppdir -buildname CdBuild -path [AI_ProgramFiles]Sample", aip), log);
            Assert.Contains(string.Format("/edit {0} /SetShortcutdir -buildname CdBuild -path [ProgramMenuFolder]Sample", aip), log);
            Assert.Equal(string.Format("/rebuild {0} -buildslist CdBuild", aip), log.Last());
        }

        /// <summary>
        /// Covers edits that change only the project XML, plus the read-only queries.
        /// </summary>
        [Fact]
        public void AdvInstBuilderEditsTheProjectXml()
        {
            var aip = WriteAip();
            var dir = Path.GetDirectoryName(aip);
            var builder = new AdvInstBuilder(aip);

            builder.ChangeShortcut("LongShortcutName", "启动示例", new ShortcutInfo { IconFile = "oemIcon", IconIndex = 1 });
            // Every row of the renamed url file is updated: both `u1` and `u2` get the short|long
            // name built with `GetShortName`, and the URL row gets the new value.
            builder.ChangeUrlShortcut("OldUrl.url", "NewUrlName.url", "http://new/");
            // Paths under the project folder are stored relative with forward slashes, for example
            // `res/logo.jpg`. None of these files has to exist.
            builder.ChangeBinaryResourceFile("logo", Path.Combine(dir, "res", "logo.jpg"));
            builder.AddIconResource("oemIcon", Path.Combine(dir, "res", "oem.dll"));
            // The EULA is replaced in both the bootstrapper option row and the licence dialog
            // control.
            builder.ChangeEulaFile(Path.Combine(dir, "res", "eula.rtf"));
            // A nested subfolder proves `DeleteCacheDirectory` removes the `<project>-cache`
            // folder recursively.
            Directory.CreateDirectory(Path.Combine(dir, "Setup-cache", "sub"));
            builder.DeleteCacheDirectory();

            var shortcut = XDocument.Load(aip).XPathSelectElement("//ROW[@Shortcut='s1']");
            Assert.Equal(new[] { "启动示例", "oemIcon", "1" }, new[] { "Name", "Icon_", "IconIndex" }.Select(a => (string)shortcut.Attribute(a)));
            Assert.Equal("NewUrl~1.url|NewUrlName.url", Attr(aip, "//ROW[@IniFile='u2']", "FileName"));
            Assert.Equal("http://new/", Attr(aip, "//ROW[@IniFile='u1' and @FileName='NewUrl~1.url|NewUrlName.url']", "Value"));
            Assert.Equal("res/logo.jpg", Attr(aip, "//ROW[@Name='logo']", "SourcePath"));
            Assert.Equal("res/oem.dll", Attr(aip, "//ROW[@Name='oemIcon']", "SourcePath"));
            Assert.Equal("res/eula.rtf", Attr(aip, "//ROW[@BootstrOptKey='b']", "EulaPath"));
            Assert.Equal("res/eula.rtf", Attr(aip, "//ROW[@Control='AgreementText']", "Text"));
            Assert.False(Directory.Exists(Path.Combine(dir, "Setup-cache")));
            // Build names come in document order. The default build is the one keyed
            // `DefaultBuild`, while the current build maps the `CurrentBuild` key `Cd` to
            // `CdBuild`.
            Assert.Equal(new[] { "DefaultBuild", "CdBuild" }, builder.GetBuildNames());
            Assert.Equal("SetupCd", builder.GetPackageFileName("CdBuild"));
            Assert.Equal("DefaultBuild", builder.GetDefaultBuildName());
            Assert.Equal("CdBuild", builder.GetCurrentBuildName());
            Assert.Equal(Path.Combine(dir, "bin", "App.exe"), builder.GetFilePath("APP.EXE"));
            Assert.Null(builder.GetFilePath("none.exe"));
        }

        /// <summary>
        /// The builder can be constructed for a path that does not exist yet. `CreateConfigFile`
        /// then creates the project through the tool, and a second call throws once the file
        /// exists.
        /// </summary>
        [Fact]
        public void AdvInstBuilderCreatesAProjectOnlyOnce()
        {
            var aip = Path.Combine(_root, "new", "New.aip");
            var builder = new AdvInstBuilder(aip);
            builder.CreateConfigFile(AdvInstProjectType.Professional);

            Assert.Equal("professional", Attr(aip, "/DOCUMENT", "Modules"));
            Assert.Equal(string.Format("/newproject {0} -type professional -lang zh", aip), File.ReadAllText(aip + ".log").Trim());
            Assert.Throws<NotSupportedException>(() => builder.CreateConfigFile());
        }

        [Fact]
        public void AdvInstBuilderRefusesWhatItCannotDo()
        {
            var aip = WriteAip();
            var builder = new AdvInstBuilder(aip);

            // A missing file to add raises `FileNotFoundException` rather than writing a row for
            // it.
            Assert.Throws<FileNotFoundException>(() => builder.AddFiles(null, Path.Combine(_root, "missing.dll")));
            // `appIcon` already exists in the project, so adding an icon under that name is
            // refused.
            Assert.Throws<ApplicationException>(() => builder.AddIconResource("appIcon", "other.ico"));
            Assert.Throws<FileNotFoundException>(() => builder.ChangeShortcut("Missing", "New"));
            // `NoUrl.url` has no URL row to change, which gives `NotSupportedException`.
            Assert.Throws<NotSupportedException>(() => builder.ChangeUrlShortcut("NoUrl.url", "New.url", "http://x/"));
            // the tool prints an error for an unknown build: an edit fails on any output, a build on a missing success line
            Assert.Contains("no build named NoSuchBuild", Assert.Throws<BuildFaildException>(() => builder.ChangeApplicationFolder("x", "NoSuchBuild")).BuildResult);
            // `BuildFaildException.BuildResult` carries the tool's output.
            Assert.Throws<BuildFaildException>(() => builder.Build("NoSuchBuild"));
        }

        /// <summary>
        /// Names longer than 8.3 keep the first six characters plus `~1`, and the extension is cut
        /// to three: `LongFileName.text` becomes `LongFi~1.tex`, and the nine-character `NineChars`
        /// becomes `NineCh~1`; `short.txt` already fits and is unchanged.
        /// </summary>
        [Theory]
        [InlineData("LongFileName.text", "LongFi~1.tex")]
        [InlineData("short.txt", "short.txt")]
        [InlineData("NineChars", "NineCh~1")]
        public void AdvInstBuilderMakesShortNames(string name, string shortName)
        {
            Assert.Equal(shortName, AdvInstBuilder.GetShortName(name));
        }

        [Fact]
        public void SimpleChmBuilderCompilesTheFolder()
        {
            var work = Dir("html");
            foreach (var page in new[] { "CoverPage.html", "a.html", "sub/c.html" })
            {
                Write(Path.Combine(work, page), "<html><body>" + page + "</body></html>");
            }
            var root = new ContentNode("报告", "CoverPage.html");
            // Adds one child node per matching file, titled by the file name without extension
            // (`c`) with `Local` prefixed by `sub/`.
            root.LoadFromDirectory(Path.Combine(work, "sub"), "sub", "*.html");
            // Added after the loaded nodes, so its entry must follow `c` in the contents file.
            root.AddNodes(new ContentNode("价格", "a.html"));
            var chm = Path.Combine(_root, "out", "report.chm");

            // The output folder `out` does not exist yet, so `Build` has to create it.
            using (var builder = new SimpleChmBuilder { WorkDirectory = work, Title = "示例报告", DefaultPage = "CoverPage.html", HomePage = "a.html", ContentFont = "宋体,12,0", ContentNodes = new[] { root } })
            {
                builder.Build(chm);
            }

            // The work folder still holds only the three pages, so the generated contents and
            // project files are not left behind in it.
            Assert.Equal(3, Directory.GetFiles(work, "*", SearchOption.AllDirectories).Length);
            // The output is opened as a zip archive whose entries must be exactly the pages, the
            // generated contents file and `#SYSTEM`.
            using (var zip = Ionic.Zip.ZipFile.Read(chm))
            {
                Func<string, string> read = name => new StreamReader(zip[name].OpenReader()).ReadToEnd();
                // The contents file name is not fixed, so it is found by extension; `Single` fails
                // if there are none or several.
                var hhc = zip.EntryFileNames.Single(n => n.EndsWith(".hhc"));
                Assert.Equal(new[] { "CoverPage.html", "a.html", "sub/c.html", hhc, "#SYSTEM" }.OrderBy(n => n), zip.EntryFileNames.OrderBy(n => n));
                var contents = read(hhc);
                Assert.Contains("<param name=\"Font\" value=\"宋体,12,0\">", contents);
                Assert.Contains("<param name=\"Name\" value=\"报告\"><param name=\"Local\" value=\"CoverPage.html\">", contents);
                Assert.Contains("<param name=\"Name\" value=\"c\"><param name=\"Local\" value=\"sub/c.html\">", contents);
                Assert.True(contents.IndexOf("value=\"c\"") < contents.IndexOf("value=\"价格\""));
                var system = read("#SYSTEM").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                // `Assert.Subset` allows other lines in `#SYSTEM` beyond these.
                Assert.Subset(new HashSet<string>(system), new HashSet<string> { "Title=示例报告", "Default topic=CoverPage.html", "Default Window=main", "Contents File=" + hhc, "Language=0x804 中文(简体/中国)" });
                Assert.Contains(string.Format("main=\"示例报告\", \"{0}\", , \"CoverPage.html\", \"a.html\", , , , , 0x20, 220, 0x104E, [10,10,900,600], 0x010B0000, , , 0, 0, 0", hhc), system);
            }
        }

        [Theory]
        [InlineData(null, typeof(InvalidOperationException))]
        [InlineData("missing", typeof(FileNotFoundException))]
        public void SimpleChmBuilderRefusesAMissingWorkFolder(string folder, Type error)
        {
            // A null `WorkDirectory` must give `InvalidOperationException`, and a path that does
            // not exist must give `FileNotFoundException`.
            using (var builder = new SimpleChmBuilder { WorkDirectory = folder == null ? null : Path.Combine(_root, folder) })
            {
                Assert.Throws(error, () => builder.Build(Path.Combine(_root, "x.chm")));
            }
        }

        private string WriteNrproj(string dir, string main, string target)
        {
            // Paths inside the project are relative to its folder. The non-ASCII file name checks
            // that the path reaches the tool intact.
            return Write(Path.Combine(dir, "混淆.nrproj"), string.Format("<project><main_assembly>{0}</main_assembly><target_file>{1}</target_file></project>", main, target));
        }

        [Fact]
        public void DotNetReactorProtectsAProjectAndThrowsTheToolsError()
        {
            var dir = Dir("reactor");
            Write(Path.Combine(dir, "bin", "App.exe"), "app");
            new DotNetReactor().BuildProject(WriteNrproj(dir, "bin/App.exe", "protected/App.exe"));
            // Expects the main assembly's content to appear at the target path.
            Assert.Equal("app", File.ReadAllText(Path.Combine(dir, "protected", "App.exe")));

            var missing = Path.Combine(dir, "missing.nrproj");
            var e = Assert.Throws<ApplicationException>(() => new DotNetReactor().BuildProject(missing));
            // The exception message is a fixed prefix followed by the tool's error text.
            Assert.Equal(string.Format("编译失败；Error: project file \"{0}\" not found", missing), e.Message);
        }

        private string WriteProject(string name, string code)
        {
            var dir = Dir(name);
            Write(Path.Combine(dir, "Program.cs"), code);
            return Write(Path.Combine(dir, name + ".csproj"), "<Project Sdk='Microsoft.NET.Sdk'><PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net48</TargetFramework><FileVersion>1.2.3.4</FileVersion></PropertyGroup>" +
                "<ItemGroup><PackageReference Include='Microsoft.NETFramework.ReferenceAssemblies' Version='1.0.3' PrivateAssets='all' /></ItemGroup></Project>");
        }

        [Fact]
        public void MsBuilderBuildsAProjectAndReportsAFailedBuild()
        {
            var project = WriteProject("App", "class P { static void Main() { } }");
            // This overload takes a plain property dictionary, and the Debug output is expected
            // under `bin/Debug/net48`.
            new MsBuilder().Build(project, new Dictionary<string, string> { { "Configuration", "Debug" } });
            Assert.True(File.Exists(Path.Combine(_root, "App", "bin", "Debug", "net48", "App.exe")));

            var broken = WriteProject("Broken", "class P { void }");
            var e = Assert.Throws<BuildFaildException>(() => new MsBuilder().Build(broken, new BuildParams()));
            // A compile error reports the build's exit code in `BuildResult`.
            Assert.Equal("返回代码:1", e.BuildResult);
            // A project file that does not exist gives `NotSupportedException`, not
            // `FileNotFoundException`.
            Assert.Throws<NotSupportedException>(() => new MsBuilder().Build(Path.Combine(_root, "none.csproj"), new BuildParams()));
        }

        [Theory]
        [InlineData(BuildParams.LogLevel.Normal, "/tmp/b.log", " /flp:\"logfile=/tmp/b.log;verbosity=n\"")]
        [InlineData(BuildParams.LogLevel.Diagnostic, "/tmp/b.log", " /flp:\"logfile=/tmp/b.log;verbosity=diag\"")]
        [InlineData(BuildParams.LogLevel.Quiet, "/tmp/b.log", "")]
        [InlineData(BuildParams.LogLevel.Normal, null, "")]
        public void BuildParamsGiveTheMsBuildArguments(BuildParams.LogLevel level, string logFile, string logger)
        {
            var buildParams = new BuildParams { Configuration = "Debug", Platform = "x86", Verbosity = level, LogFile = logFile };
            buildParams.AddProperty("configuration", "Release");
            // `AddProperty` replaces `Configuration` regardless of case, and the result keeps the
            // `Configuration=Release` spelling before `Platform`. The target is `rebuild`, and a
            // file logger argument appears only when there is a log file and the level is not
            // Quiet.
            Assert.Equal("/t:\"rebuild\" /p:\"Configuration=Release\" /p:\"Platform=x86\"" + logger, buildParams.ToString());
        }

        /// <summary>
        /// The format template takes `{0}` for the left folder and `{1}` for the right, and doubled
        /// quotes are the verbatim-string escape. With the `Mirror` variant the right folder ends
        /// up as a copy of the left.
        /// </summary>
        private const string FfsGui = @"<?xml version=""1.0"" encoding=""utf-8""?>
<FreeFileSync XmlType=""GUI"" XmlFormat=""17"">
    <Compare><Variant>TimeAndSize</Variant><Symlinks>Exclude</Symlinks><IgnoreTimeShift/></Compare>
    <Synchronize><Variant>Mirror</Variant><DetectMovedFiles>false</DetectMovedFiles><DeletionPolicy>Permanent</DeletionPolicy><VersioningFolder Style=""Replace""/></Synchronize>
    <Filter><Include><Item>*</Item></Include><Exclude/><SizeMin Unit=""None"">0</SizeMin><SizeMax Unit=""None"">0</SizeMax><TimeSpan Type=""None"">0</TimeSpan></Filter>
    <FolderPairs><Pair><Left>{0}</Left><Right>{1}</Right></Pair></FolderPairs>
    <Errors Ignore=""false"" Retry=""0"" Delay=""5""/>
    <PostSyncCommand Condition=""Completion""/>
    <LogFolder/>
    <EmailNotification Condition=""Always""/>
    <Gui><GridViewType>Action</GridViewType></Gui>
</FreeFileSync>";

        private string WriteFfsGui(string left, string right)
        {
            return Write(Path.Combine(_root, "同步.ffs_gui"), string.Format(FfsGui, left, right));
        }

        [Fact]
        public void FreeFileSyncRunerSynchronisesTheFolders()
        {
            var left = Dir("left");
            var right = Dir("right");
            Write(Path.Combine(left, "sub", "a.txt"), "new");
            Write(Path.Combine(right, "stale.txt"), "old");

            new FreeFileSyncRuner().SyncGuiConfig(WriteFfsGui(left, right), null);

            // The mirror deleted `stale.txt` and copied `sub/a.txt`, so that file is the only one
            // left on the right.
            Assert.Equal(new[] { Path.Combine(right, "sub", "a.txt") }, Directory.GetFiles(right, "*", SearchOption.AllDirectories));
            Assert.Equal("new", File.ReadAllText(Path.Combine(right, "sub", "a.txt")));
            Assert.Throws<FileNotFoundException>(() => new FreeFileSyncRuner().SyncGuiConfig(Path.Combine(_root, "none.ffs_gui"), null));
        }

        private static string Desktop()
        {
            // The desktop folder may be missing on a headless machine, so it is created before
            // use.
            return Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop)).FullName;
        }

        [Fact]
        public void PublishCommandBuildsProtectsSynchronisesAndZips()
        {
            var project = WriteProject("Tool", "class P { static void Main() { } }");
            var dir = Path.GetDirectoryName(project);
            var publish = Path.Combine(_root, "publish");
            Write(Path.Combine(publish, "old.txt"), "old");
            // A random suffix keeps the zip on the shared desktop from colliding with other runs.
            var name = "Tool" + Path.GetRandomFileName();
            // The zip is named after the publish name and the built file's version, 1.2.3.4.
            var zip = Path.Combine(Desktop(), name + " 1.2.3.4.zip");
            var events = new List<string>();
            var command = new PbulishCommand
            {
                PublishName = name,
                AppName = "Tool.exe",
                BuildProjectFile = project,
                BuildPlatform = "AnyCPU",
                ObscureProjectFile = WriteNrproj(dir, "bin/Release/net48/Tool.exe", "protected/Tool.exe"),
                SyncProjectFile = WriteFfsGui(Path.Combine(dir, "protected"), publish),
                PublishDirectory = publish,
                OnFileBuildedEvent = (s, e) => events.Add("built"),
                OnFileObsuredEvent = (s, e) => events.Add("protected"),
                OnFilePublishedEvent = (s, e) => events.Add("synchronised"),
                OnFileZipedEvent = (s, e) => events.Add("zipped"),
            };
            try
            {
                // Whatever `Run` throws as `Win32Exception` is ignored here, but the assertions
                // below still require all four steps to have run in order.
                try
                {
                    command.Run();
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // the last step: Mono 6.8 cannot shell-open a folder (it never falls back to xdg-open)
                }

                Assert.Equal(new[] { "built", "protected", "synchronised", "zipped" }, events);
                // Mirroring the protected folder removed `old.txt`, leaving only the protected
                // exe.
                Assert.Equal(new[] { Path.Combine(publish, "Tool.exe") }, Directory.GetFiles(publish));
                using (var archive = Ionic.Zip.ZipFile.Read(zip))
                {
                    // Archive entries sit under a folder named after `PublishName`.
                    Assert.Contains(name + "/Tool.exe", archive.EntryFileNames);
                }
            }
            finally
            {
                // The zip lives outside `_root`, so it is removed here even when an assertion
                // fails; `File.Delete` does not throw for a missing file.
                File.Delete(zip);
            }
        }

        [Fact]
        public void PublishFileZiperZipsTheFolderUnderItsVersion()
        {
            var app = Dir("app");
            // The test assembly is copied in because it has a real file version for the zipper to
            // read.
            File.Copy(typeof(ToolHostTests).Assembly.Location, Path.Combine(app, "T.dll"));
            Write(Path.Combine(app, "data", "d.txt"), "d");
            var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(ToolHostTests).Assembly.Location).FileVersion;
            // A stale file with the target zip name already exists, so the zipper must replace it;
            // otherwise reading it as an archive would fail.
            Write(Path.Combine(_root, "zips", "App " + version + ".zip"), "stale");

            new PublishFileZiper().Zip("T.dll", app, "App", Path.Combine(_root, "zips"));

            using (var archive = Ionic.Zip.ZipFile.Read(Path.Combine(_root, "zips", "App " + version + ".zip")))
            {
                // An ordinal sort gives a stable order, and the entries include folder entries
                // ending in `/` under the root name `App`.
                Assert.Equal(new[] { "App/", "App/T.dll", "App/data/", "App/data/d.txt" }, archive.EntryFileNames.OrderBy(n => n, StringComparer.Ordinal));
            }
        }
    }
}
