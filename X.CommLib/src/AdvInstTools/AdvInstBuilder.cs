/*
 * Drives an installer project file in two ways: it edits the project's XML (DOCUMENT/COMPONENT/ROW
 * elements) directly, and it runs the authoring tool's console program with /edit-style commands.
 * Every XML query reloads the file from disk, and edits are written back to the same path. Because
 * of this, reads always see changes made by earlier tool runs or earlier saves, and calls can be
 * chained in any order. Tool runs are judged only by their captured standard output, never by exit
 * code. Plain edits must print nothing, and builds must print a known success phrase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using X.CommLib.VisualStudioTools;
using X.CommLib.Logs;
using X.CommLib.Miscellaneous;
using X.CommLib.Threader;
using System.Diagnostics;
using System.Xml;

namespace X.CommLib.AdvInstTools
{
    /// <summary>
    /// Edits one project file given at construction. The base class supplies PostLoggingMessage,
    /// which is used to log every command line.
    /// </summary>
    public class AdvInstBuilder : NormalLogginger
    {
        /// <summary>
        /// Full path of the console program, resolved once in the constructor. Construction throws
        /// if the tool cannot be found.
        /// </summary>
        private readonly string _advCmdPath;
        /// <summary>
        /// Project file that every XML read, every save and every command targets. Its directory is
        /// used as the tool's working directory and as the base for relative paths.
        /// </summary>
        private readonly string _configPath;

        /// <summary>
        /// Shows a complete rebranding pass in order: set product properties and folders, swap
        /// resources and shortcuts, redirect output, then rename each build's package with an OEM_
        /// prefix. Renaming each package needs GetPackageFileName per build, so that step runs
        /// after the other edits.
        /// </summary>
        private static
            void Test()
        {
            var workingPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var newFilePath = Path.Combine(workingPath, "Test.aip");
            // The template is copied over any existing Test.aip (overwrite is true), so repeated
            // runs start from the same content.
            File.Copy(@"E:\Develop\MyCodes\BradeNia\Install\Setup.aip", newFilePath, true);
            var packageName = Path.GetFileNameWithoutExtension(newFilePath);
            var adv = new AdvInstBuilder(newFilePath);
            adv.UpdateProductProperty(ProductPropertyType.ProductName, "示例应用");
            adv.UpdateProductProperty(ProductPropertyType.Manufacturer, "示例企业");
            adv.UpdateProductProperty(ProductPropertyType.ARPURLINFOABOUT, "http://www.sample-app.example/");
            adv.UpdateProductProperty(ProductPropertyType.ARPURLUPDATEINFO, "http://www.sample-app.example/download.html");
            adv.UpdateProductProperty(ProductPropertyType.ARPHELPLINK, "http://www.sample-app.example/faq.html");
            adv.ChangeApplicationFolder(@"[AI_ProgramFiles]SampleApp");
            adv.ChangeApplicationShortcutFolder("[ProgramMenuFolder][ProductName]");
            adv.ChangeBinaryResourceFile("companyLogoFile", @"E:\Develop\MyCodes\BradeNia\Codes\PublishProcess\Oem\示例企业\background.jpg");
            adv.ChangeEulaFile(@"E:\Develop\MyCodes\BradeNia\Codes\PublishProcess\Oem\示例企业\eula.rtf");
            adv.AddIconResource("oemIcon", @"E:\Develop\MyCodes\BradeNia\Codes\PublishProcess\Oem\示例企业\BradeNia.OemRes.dll");
            adv.AddFiles(null, @"E:\Develop\MyCodes\BradeNia\Codes\PublishProcess\Oem\示例企业\BradeNia.OemRes.dll");

            adv.GetFilePath("BradeNia.Exe", StringComparison.OrdinalIgnoreCase);
            adv.ChangeShortcut("启动大嘴鸟整合营销引擎", "启动示例应用", new ShortcutInfo
                                              {
                                                  IconFile = "oemIcon"
                                              });
            adv.ChangeShortcut("卸载大嘴鸟整合营销引擎", "卸载示例应用", null);
            adv.ChangeUrlShortcut("访问杭州大嘴鸟通信科技有限公司.url", "访问示例应用.url", "http://www.sample-app.example/");
            adv.ChangeOutDirctory(packageName);
            foreach (var buildName in adv.GetBuildNames())
            {
                var outFileName = adv.GetPackageFileName(buildName);
                // A build row without a PackageFileName has no name to prefix, so the pass stops
                // instead of producing "OEM_".
                if (string.IsNullOrEmpty(outFileName))
                {
                    throw new NotSupportedException("暂时不支持此情景");
                }
                adv.ChangeOutFile(string.Format("OEM_{0}", outFileName), buildName);
            }
            adv.DeleteCacheDirectory();
            if (File.Exists(newFilePath))
            {
                Process.Start(newFilePath);
            }

        }

        /// <summary>
        /// FindAdvInstCommandPath runs here, so creating a builder fails fast (registry or
        /// file-not-found exception) on a machine without the tool, even before the project file
        /// exists.
        /// </summary>
        public AdvInstBuilder(string configPath)
        {
            _configPath = configPath;
            _advCmdPath = FindAdvInstCommandPath();
        }

        /// <summary>
        /// For a config path like C:\proj\Setup.aip this is C:\proj.
        /// </summary>
        protected string WorkingDirectory { get { return Path.GetDirectoryName(_configPath); } }

        /// <summary>
        /// Reads the install directory from HKLM and appends bin\x86 and the console program name.
        /// It throws if the key, the value, or the executable is missing.
        /// </summary>
        private string FindAdvInstCommandPath()
        {
            var advInstRegPath = "SOFTWARE\\Caphyon\\Advanced Installer\\";
            // When the system-info helpers report a 64-bit OS and a process that is not running
            // under WOW64, the Wow6432Node key is read instead of the default key.
            if (GetSystemInfo.Is64BitSystem() && !GetSystemInfo.IsWow64Process())
            {
                advInstRegPath = "SOFTWARE\\Wow6432Node\\Caphyon\\Advanced Installer\\";
            }
            var advInstKey = Registry.LocalMachine.OpenSubKey(advInstRegPath);
            if (advInstKey == null)
            {
                throw new ApplicationException("无法找到adv installer 安装路径");
            }
            // The try/finally closes the registry key on every exit path, including the three
            // throws below.
            try
            {
                var path = advInstKey.GetValue("Advanced Installer Path");
                var installDir = path as string;
                if (string.IsNullOrEmpty(installDir))
                {
                    throw new NotSupportedException("无法找到adv installer 安装路径");
                }
                const string commandName = "AdvancedInstaller.com";
                var exePath = Path.Combine(installDir, string.Format("bin\\x86\\{0}", commandName));
                if (!File.Exists(exePath))
                {
                    throw new FileNotFoundException("构建程序不存在", exePath);
                }
                return exePath;
            }
            finally
            {
                advInstKey.Close();
            }
        }

        /// <summary>
        /// Refuses to overwrite an existing file. It creates missing parent folders, then asks the
        /// tool to create the project with the given type and Chinese language.
        /// </summary>
        public void CreateConfigFile(AdvInstProjectType projectType = AdvInstProjectType.Enterprise)
        {
            var path = _configPath;
            if (File.Exists(path))
            {
                throw new NotSupportedException(string.Format("配置文件已经存在，无法再次创建"));
            }
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var cmd = BuildCommand("newproject");
            var param = CreateArguments();
            // The enum name is lowercased, so Enterprise is passed as "enterprise".
            param.AddArg("type", string.Format("{0}", projectType).ToLower());
            param.AddArg("lang", "zh");
            var result = RumAdvInstallCommand(cmd, param);
            VerifyRunningResult("创建项目", result);
            // The tool printing nothing is not proof of success, so the file's existence is
            // checked afterward as well.
            if (!File.Exists(path))
            {
                throw new ApplicationException("配置文件未创建");
            }
        }

        /// <summary>
        /// Produces the "short|long" form that the project stores for long names, or the name
        /// unchanged when it already fits 8.3. For example, "Readme.txt" stays "Readme.txt", while
        /// "Uninstall App.lnk" becomes "Uninst~1.lnk|Uninstall App.lnk".
        /// </summary>
        private string BuildShortcutName(string shortcutName)
        {
            var shortName = GetShortName(shortcutName);
            // The comparison ignores case, so "README.TXT" and "readme.txt" count as equal and get
            // no short prefix.
            if (string.Compare(shortName, shortcutName, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return string.Format("{0}|{1}", shortName, shortcutName);
            }
            return shortcutName;
        }

        /// <summary>
        /// Builds an 8.3-style name without checking for collisions, so the suffix is always ~1.
        /// Names over 8 characters keep their first 6 and gain ~1. The extension, which includes
        /// its dot, is cut to 4 characters. For example, "Installation.html" becomes
        /// "Instal~1.htm".
        /// </summary>
        public static string GetShortName(string fileName)
        {
            var fileNameValue = Path.GetFileNameWithoutExtension(fileName);
            var extName = Path.GetExtension(fileName);
            if (fileNameValue == null)
            {
                fileNameValue = string.Empty;
            }
            if (extName == null)
            {
                extName = string.Empty;
            }
            if (fileNameValue.Length > 8)
            {
                fileNameValue = string.Format("{0}~1", fileNameValue.Substring(0, 6));
            }
            if (extName.Length > 4)
            {
                extName = extName.Substring(0, 4);
            }
            return string.Format("{0}{1}", fileNameValue, extName);
        }

        /// <summary>
        /// Inverse of BuildShortcutName. It splits only at the first "|", so "a~1.txt|a|b.txt"
        /// yields "a|b.txt". A name without "|" comes back whole.
        /// </summary>
        private string ParseShortcutName(string shortcutName)
        {
            if (string.IsNullOrEmpty(shortcutName))
            {
                throw new ArgumentException("无效的快捷方式名称", "shortcutName");
            }
            const string splitFileNamePrefix = "|";
            var parts = shortcutName.Split(new[]
            {
                splitFileNamePrefix
            }, 2, StringSplitOptions.None);

            if (parts.Length != 2)
            {
                return shortcutName;
            }
            return parts[1];
        }

        /// <summary>
        /// Renames every shortcut row whose stored name matches orgName, and throws if none
        /// matches. Icon_ is written only when IconFile is set. IconIndex is written on every call,
        /// even when info is null and the defaults of a new ShortcutInfo are used.
        /// </summary>
        public void ChangeShortcut(string orgName, string newName, ShortcutInfo info = null)
        {
            info = info ?? new ShortcutInfo();
            // The lookup uses the same short|long form the project stores, so the plain display
            // name would not match.
            var shortcutName = BuildShortcutName(orgName);
            var cid = GetFullCidValue("MsiShortsComponent");
            var xPath = string.Format("DOCUMENT/COMPONENT[@cid='{0}']/ROW[@Name='{1}']", cid, shortcutName);
            var xmlNodes = SelectXmlNodes(xPath);
            if (xmlNodes.Length == 0)
            {
                throw new FileNotFoundException("无法找到对应快捷方式", orgName);
            }
            var newShortName = BuildShortcutName(newName);
            foreach (var xmlNode in xmlNodes)
            {
                SetXmlNodeAttribute(xmlNode, "Name", newShortName);
                if (!string.IsNullOrEmpty(info.IconFile))
                {
                    SetXmlNodeAttribute(xmlNode, "Icon_", info.IconFile);
                }
                SetXmlNodeAttribute(xmlNode, "IconIndex", info.IconIndex);
            }
            // All matched nodes come from one SelectXmlNodes load, so they share one document, and
            // the file is written once.
            SaveNodes(xmlNodes);
        }

        /// <summary>
        /// Renames every INI row of a .url file and sets the value of its URL key. If no row has
        /// Key=URL, it throws after renaming the rows only in memory, so nothing reaches disk. A
        /// name with no rows at all also ends in that throw.
        /// </summary>
        public void ChangeUrlShortcut(string orgName, string newName, string url)
        {
            var shortcutName = BuildShortcutName(orgName);

            var cid = GetFullCidValue("MsiIniFileComponent");
            var xPath = string.Format("DOCUMENT/COMPONENT[@cid='{0}']/ROW[@FileName='{1}']", cid, shortcutName);
            var xmlNodes = SelectXmlNodes(xPath);
            var newShortcutName = BuildShortcutName(newName);
            Array.ForEach(xmlNodes, node => SetXmlNodeAttribute(node, "FileName", newShortcutName));
            var urlNode = Array.Find(xmlNodes, node => HasXmlNodeAttribut(node, "Key", "URL"));
            if (urlNode == null)
            {
                throw new NotSupportedException("指定节点没有设置url");
            }
            SetXmlNodeAttribute(urlNode, "Value", url);
            SaveNodes(xmlNodes);
        }

        /// <summary>
        /// A null node throws, while a node without attributes or without the named attribute
        /// simply returns false. The value comparison ignores case.
        /// </summary>
        private bool HasXmlNodeAttribut(XmlNode xmlNode, string attrName, string attrValue)
        {
            if (xmlNode == null)
            {
                throw new ArgumentNullException("xmlNode", "节点不能为null");
            }
            if (xmlNode.Attributes == null)
            {
                return false;
            }
            var keyAttr = xmlNode.Attributes[attrName];
            if (keyAttr == null)
            {
                return false;
            }
            return string.Compare(keyAttr.Value, attrValue, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Overwrites the attribute if present, otherwise appends it. Values are formatted with
        /// string.Format, so a null value becomes an empty string and an int such as 0 becomes "0".
        /// </summary>
        private void SetXmlNodeAttribute(XmlNode xmlNode, string attrName, object attrValue)
        {
            if (xmlNode == null)
            {
                throw new ArgumentNullException("xmlNode", "节点不能为null");
            }
            if (xmlNode.Attributes == null)
            {
                throw new NotSupportedException("当前节点不支持修改属性");
            }
            var attr = xmlNode.Attributes[attrName];
            if (attr != null)
            {
                attr.Value = string.Format("{0}", attrValue);
                return;
            }
            AppendXmlNodeAttribute(xmlNode, attrName, attrValue);
        }

        /// <summary>
        /// The attribute is created through the owner document, because a node can only receive
        /// attributes created by its own document.
        /// </summary>
        private void AppendXmlNodeAttribute(XmlNode xmlNode, string attrName, object attrValue)
        {
            if (xmlNode == null)
            {
                throw new ArgumentNullException("xmlNode", "节点不能为null");
            }
            var doc = xmlNode.OwnerDocument;
            if (doc == null)
            {
                throw new NotSupportedException("节点不属于任何文档");
            }
            var attr = doc.CreateAttribute(attrName);
            attr.Value = string.Format("{0}", attrValue);
            if (xmlNode.Attributes == null)
            {
                throw new NotSupportedException("当前节点不支持修改属性");
            }
            xmlNode.Attributes.Append(attr);
        }

        /// <summary>
        /// Loads a fresh writable XmlDocument on each call. Edits to the returned node reach disk
        /// only through SaveNode or SaveNodes.
        /// </summary>
        private XmlNode SelectSingleXmlNode(string xPath)
        {
            var doc = CreateXmlDocument();
            return doc.SelectSingleNode(xPath);
        }

        /// <summary>
        /// Copies the live XmlNodeList into an array, so callers can use Array.ForEach and
        /// Array.Find and save the nodes afterward. No match yields an empty array.
        /// </summary>
        private XmlNode[] SelectXmlNodes(string xPath)
        {
            var doc = CreateXmlDocument();
            var xmlNodeList = doc.SelectNodes(xPath);
            if (xmlNodeList == null)
            {
                return new XmlNode[0];
            }
            var nodes = new List<XmlNode>();
            foreach (XmlNode node in xmlNodeList)
            {
                nodes.Add(node);
            }
            return nodes.ToArray();
        }

        private XmlDocument CreateXmlDocument()
        {
            var doc = new XmlDocument();
            doc.Load(_configPath);
            return doc;
        }

        /// <summary>
        /// Returns the COMPONENT element itself, for appending rows or querying beneath it. It
        /// throws if the project lacks that component.
        /// </summary>
        private XmlNode GetComponentXmlNode(string component)
        {
            var cid = GetFullCidValue(component);
            var xPath = string.Format("DOCUMENT/COMPONENT[@cid='{0}']", cid);
            var node = SelectSingleXmlNode(xPath);
            if (node == null)
            {
                throw new FileNotFoundException("组件不存在", component);
            }
            return node;
        }

        /// <summary>
        /// Accepts any node, even an attribute node as in ChangeEulaFile, because only its owner
        /// document is saved.
        /// </summary>
        private void SaveNode(XmlNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node", "需要保存的节点不能为null");
            }
            SaveNodes(node);
        }

        /// <summary>
        /// Collects the distinct owner documents and writes each one to the project path. If nodes
        /// came from two loads, the document saved last overwrites the other's changes. An empty
        /// array writes nothing.
        /// </summary>
        private void SaveNodes(params XmlNode[] nodes)
        {
            var docs = new Dictionary<XmlDocument, object>();
            foreach (var node in nodes)
            {
                var doc = node.OwnerDocument;
                if (doc == null)
                {
                    throw new ArgumentException("有节点未设置有效文档", "nodes");
                }
                if (!docs.ContainsKey(doc))
                {
                    docs.Add(doc, null);
                }
            }

            var allDocs = new XmlDocument[docs.Count];
            docs.Keys.CopyTo(allDocs, 0);
            Array.ForEach(allDocs, doc => doc.Save(_configPath));
        }

        /// <summary>
        /// Creates an element in the node's own document and appends it as the last child. The
        /// caller must still save it.
        /// </summary>
        private XmlNode AppendChildXmlNode(XmlNode node, string nodeName, object value = null)
        {
            var doc = node.OwnerDocument;
            if (doc == null)
            {
                throw new NotSupportedException("节点不属性任何文档");
            }
            var newNode = doc.CreateElement(nodeName);
            if (value != null)
            {
                newNode.Value = string.Format("{0}", value);
            }
            node.AppendChild(newNode);
            return newNode;
        }

        /// <summary>
        /// Points an existing binary resource row at a new file. Absolute paths are stored relative
        /// to the project folder, and relative paths are kept as given.
        /// </summary>
        public void ChangeBinaryResourceFile(string name, string filePath)
        {
            if (Path.IsPathRooted(filePath))
            {
                filePath = AppPathBase.MakeRelativePath(WorkingDirectory, filePath, true);
            }
            var node = GetResourceNode("MsiBinaryComponent", name);

            if (node == null)
            {
                throw new FileNotFoundException("没有找到指定的二进制资源节点", name);
            }
            SetXmlNodeAttribute(node, "SourcePath", filePath);
            SaveNode(node);
        }

        /// <summary>
        /// Returns null instead of throwing when no row has that Name, so each caller decides
        /// whether absence is an error.
        /// </summary>
        private XmlNode GetResourceNode(string component, string name)
        {
            var cid = GetFullCidValue(component);
            var xPath = string.Format("DOCUMENT/COMPONENT[@cid='{0}']/ROW[@Name='{1}']", cid, name);
            return SelectSingleXmlNode(xPath);
        }

        /// <summary>
        /// Adds a new icon row and refuses duplicates by name. The duplicate check and the append
        /// use separate loads of the file; the append's document is the one saved.
        /// </summary>
        public void AddIconResource(string iconName, string iconFile, int index = 0)
        {
            if (Path.IsPathRooted(iconFile))
            {
                iconFile = AppPathBase.MakeRelativePath(WorkingDirectory, iconFile, true);
            }
            var node = GetResourceNode("MsiIconsComponent", iconName);
            if (node != null)
            {
                throw new ApplicationException("节点已经存在：" + iconName);
            }
            var iconComponent = GetComponentXmlNode("MsiIconsComponent");
            var icon = AppendChildXmlNode(iconComponent, "ROW");
            SetXmlNodeAttribute(icon, "Name", iconName);
            SetXmlNodeAttribute(icon, "SourcePath", iconFile);
            SetXmlNodeAttribute(icon, "Index", index);
            SaveNode(icon);
        }

        /// <summary>
        /// With no build names given it applies to every build in the project. A project without
        /// build rows therefore makes this a no-op.
        /// </summary>
        public void ChangeApplicationFolder(string folder, params string[] buildNames)
        {
            if (buildNames.Length == 0)
            {
                buildNames = GetBuildNames();
            }
            Array.ForEach(buildNames, buildName => ChangeApplicationFolder(folder, buildName));
        }

        private void ChangeApplicationFolder(string folder, string buildName)
        {
            if (string.IsNullOrEmpty(folder))
            {
                throw new ArgumentException("没有设置有效的文件夹名称", "folder");
            }
            if (string.IsNullOrEmpty(buildName))
            {
                throw new ArgumentException("没有设置有效的构建名称", "buildName");
            }
            // Produces one tool invocation of the form /edit "<project>" followed by the SetAppdir
            // command carrying the build name and path arguments.
            var args = CreateArguments();
            args.AddArg("buildname", buildName);
            args.AddArg("path", folder);
            var cmd = BuildCommand("edit");
            var cmds = new[]
                       {
                           cmd,
                           BuildCommand("SetAppdir", args)
                       };
            var result = RumAdvInstallCommand(cmds);
            VerifyRunningResult("修改程序安装目录", result);
        }

        /// <summary>
        /// Same per-build expansion as ChangeApplicationFolder, but it sets the shortcut folder
        /// instead of the install folder.
        /// </summary>
        public void ChangeApplicationShortcutFolder(string folder, params string[] buildNames)
        {
            if (buildNames.Length == 0)
            {
                buildNames = GetBuildNames();
            }
            Array.ForEach(buildNames, buildName => ChangeApplicationShortcutFolder(folder, buildName));
        }

        private void ChangeApplicationShortcutFolder(string folder, string buildName)
        {
            if (string.IsNullOrEmpty(folder))
            {
                throw new ArgumentException("没有设置有效的文件夹名称", "folder");
            }
            if (string.IsNullOrEmpty(buildName))
            {
                throw new ArgumentException("没有设置有效的构建名称", "buildName");
            }
            var args = CreateArguments();
            args.AddArg("buildname", buildName);
            args.AddArg("path", folder);
            var cmd = BuildCommand("edit");
            var cmds = new[]
                       {
                           cmd,
                           BuildCommand("SetShortcutdir", args)
                       };
            var result = RumAdvInstallCommand(cmds);
            VerifyRunningResult("修改程序快捷方式目录", result);
        }


        /// <summary>
        /// Sets the output package file name for the given builds, or for all builds when none are
        /// given.
        /// </summary>
        public void ChangeOutFile(string packageName, params string[] buildNames)
        {
            if (buildNames.Length == 0)
            {
                buildNames = GetBuildNames();
            }
            Array.ForEach(buildNames, buildName => ChangeOutFile(packageName, buildName));
        }

        private void ChangeOutFile(string packageName, string buildName)
        {
            if (string.IsNullOrEmpty(packageName))
            {
                throw new ArgumentException("没有设置有效的输出文件名称", "packageName");
            }
            if (string.IsNullOrEmpty(buildName))
            {
                throw new ArgumentException("没有设置有效的构建名称", "buildName");
            }
            // Unlike the folder setters, the build name argument is not attached to
            // SetPackageName. It is appended after the whole joined command line by
            // RumAdvInstallCommand.
            var edit = BuildCommand("edit");
            var args = CreateArguments();
            args.AddArg("buildname", buildName);
            var cmds = new[]
                       {
                           edit,
                           BuildCommand("SetPackageName", packageName)
                       };

            var result = RumAdvInstallCommand(cmds, args);
            VerifyRunningResult("修改输出文件名", result);
        }

        /// <summary>
        /// A relative directory is resolved against the project folder. For example, "Out" with
        /// C:\proj\Setup.aip becomes C:\proj\Out. Each build then gets its own edit run.
        /// </summary>
        public void ChangeOutDirctory(string directory, params string[] buildNames)
        {
            if (buildNames.Length == 0)
            {
                buildNames = GetBuildNames();
            }
            foreach (var buildName in buildNames)
            {
                var args = CreateArguments();
                args.AddArg("buildname", buildName);
                // After the first pass the reassigned directory is rooted, so later builds reuse
                // the same combined path instead of combining it again.
                if (!Path.IsPathRooted(directory))
                {
                    directory = Path.Combine(WorkingDirectory, directory);
                }
                args.AddArg("path", directory);
                var cmd = BuildCommand("edit");
                var cmds = new[]
                           {
                               cmd,
                               BuildCommand("SetOutputLocation", args)
                           };
                var result = RumAdvInstallCommand(cmds);
                VerifyRunningResult("修改输出目录", result);
            }
        }

        /// <summary>
        /// Points both license places at the same file, relative to the project folder: the
        /// bootstrapper's EulaPath and the AgreementText control of LicenseAgreementDlg. Either
        /// place is skipped silently if its attribute is absent, but a missing component throws.
        /// </summary>
        public void ChangeEulaFile(string filePath)
        {
            var relativePath = AppPathBase.MakeRelativePath(WorkingDirectory, filePath, true);
            //eula
            var boot = GetComponentXmlNode("BootstrOptComponent");
            var eulaPathNode = boot.SelectSingleNode("./ROW/@EulaPath");
            if (eulaPathNode != null)
            {
                eulaPathNode.Value = relativePath;
                SaveNode(eulaPathNode);
            }

            //组件
            boot = GetComponentXmlNode("MsiControlComponent");
            eulaPathNode = boot.SelectSingleNode("./ROW[@Dialog_='LicenseAgreementDlg' and @Control='AgreementText']/@Text");
            if (eulaPathNode != null)
            {
                eulaPathNode.Value = relativePath;
                SaveNode(eulaPathNode);
            }
        }

        /// <summary>
        /// Finds the first file row whose File attribute matches under the given comparison, and
        /// returns null if none matches. An empty SourcePath is returned as is. A relative one is
        /// resolved against the project folder, so "..\bin\App.exe" under C:\proj gives
        /// C:\bin\App.exe.
        /// </summary>
        public string GetFilePath(string fileName, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        {
            var cid = GetFullCidValue("MsiFilesComponent");
            var xPath = string.Format("DOCUMENT/COMPONENT[@cid='{0}']/ROW", cid);
            var nodes = SelectNodes(xPath);
            System.Xml.XPath.XPathNavigator foundNode = null;
            foreach (var node in nodes)
            {
                var aFile = node.GetAttribute("File", string.Empty);
                if (string.Compare(aFile, fileName, comparison) == 0)
                {
                    foundNode = node;
                    break;
                }
            }
            if (foundNode == null)
            {
                return null;
            }

            var sourcePath = foundNode.GetAttribute("SourcePath", string.Empty);
            if (string.IsNullOrEmpty(sourcePath))
            {
                return sourcePath;
            }
            if (Path.IsPathRooted(sourcePath))
            {
                return sourcePath;
            }
            var fullPath = Path.Combine(WorkingDirectory, sourcePath);
            return Path.GetFullPath(fullPath);
        }

        /// <summary>
        /// Adds each file to the given folder key, defaulting to APPDIR, with one tool run per
        /// file. A missing file throws only when reached, so files earlier in the list are already
        /// added by then.
        /// </summary>
        public void AddFiles(string appDir, params string[] filePaths)
        {
            appDir = string.IsNullOrEmpty(appDir) ? "APPDIR" : appDir;
            foreach (var aFile in filePaths)
            {
                if (!File.Exists(aFile))
                {
                    throw new FileNotFoundException("待添加文件不存在", aFile);
                }
                // This parser is given an empty prefix and a space separator, unlike the
                // dash-prefixed one from CreateArguments, so the folder key is written as a bare
                // argument before the file path.
                var args = new CommandLineArgParser(new string[0], "", " ", true);
                args.AddArg(appDir, aFile);
                var cmd = BuildCommand("edit");
                var cmds = new[]
                           {
                               cmd,
                               BuildCommand("AddFile", args)
                           };
                var result = RumAdvInstallCommand(cmds);
                VerifyRunningResult("添加文件", result);
            }
        }

        /// <summary>
        /// The getter reads ProductVersion straight from the XML. A missing or empty value gives
        /// 0.0, and a malformed one makes the Version constructor throw. The setter goes through
        /// the tool's SetVersion command, with the value quoted.
        /// </summary>
        public Version Version
        {
            get
            {
                var productVersion = FindNodeValueByProperty("MsiPropsComponent", "ProductVersion");
                if (!string.IsNullOrEmpty(productVersion))
                {
                    return new Version(productVersion);
                }
                return new Version();
            }
            set
            {
                var cmd = BuildCommand("edit");
                var cmds = new[]
                           {
                               cmd,
                               BuildCommand("SetVersion", value)
                           };
                var result = RumAdvInstallCommand(cmds);
                VerifyRunningResult("设置版本", result);
            }
        }

        public Version IncreaseVersion()
        {
            var preVersion = Version;
            var nextVersion = new Version(preVersion.Major, preVersion.Minor + 1, preVersion.Build + 2);
            Version = nextVersion;
            return nextVersion;
        }

        /// <summary>
        /// The enum member's name is used as the property name. The parser is given an empty prefix
        /// and "=" instead of the dash/space pair, so the property name and value are joined with
        /// "=".
        /// </summary>
        public void UpdateProductProperty(ProductPropertyType propertyType, string value)
        {
            var args = new CommandLineArgParser(new string[0], "", "=", true);
            args.AddArg(propertyType.ToString(), value);
            var cmd = BuildCommand("edit");
            var cmds = new[]
                       {
                           cmd,
                           BuildCommand("SetProperty", args)
                       };
            var result = RumAdvInstallCommand(cmds);
            VerifyRunningResult("设置属性", result);
        }

        /// <summary>
        /// Returns null when no ROW has that Property, and an empty string when the row lacks a
        /// Value attribute.
        /// </summary>
        private string FindNodeValueByProperty(string cid, string property)
        {
            System.Xml.XPath.XPathNavigator foundNode = FindNodeByProperty(cid, property);
            if (foundNode == null)
            {
                return null;
            }
            return foundNode.GetAttribute("Value", string.Empty);
        }

        private System.Xml.XPath.XPathNavigator FindNodeByProperty(string cid, string property)
        {
            var fullCid = GetFullCidValue(cid);
            var xPath = string.Format("DOCUMENT/COMPONENT[@cid='{0}']/ROW[@Property='{1}']", fullCid, property);
            return SelectSingleNode(xPath);
        }

        /// <summary>
        /// Short component names get the fixed project namespace prepared before them, so
        /// "MsiFilesComponent" becomes that prefix plus ".MsiFilesComponent". Any name containing a
        /// dot is treated as already qualified.
        /// </summary>
        private string GetFullCidValue(string cid)
        {
            if (string.IsNullOrEmpty(cid))
            {
                throw new ArgumentException("无效的组件名称", "cid");
            }
            if (cid.IndexOf('.') == -1)
            {
                cid = string.Format("caphyon.advinst.msicomp.{0}", cid);
            }
            return cid;
        }

        private System.Xml.XPath.XPathNavigator SelectSingleNode(string xPath)
        {
            System.Xml.XPath.XPathNavigator nvi = CreateNavigator();
            return nvi.SelectSingleNode(xPath);
        }

        /// <summary>
        /// Read-only access: an XPathDocument loaded fresh from disk on each call, used by the
        /// query methods that never write.
        /// </summary>
        private System.Xml.XPath.XPathNavigator CreateNavigator()
        {
            var xmlDoc = new System.Xml.XPath.XPathDocument(_configPath);
            return xmlDoc.CreateNavigator();
        }

        /// <summary>
        /// Materialises the iterator into an array; no match yields an empty array.
        /// </summary>
        private System.Xml.XPath.XPathNavigator[] SelectNodes(string xPath)
        {
            var nodes = new List<System.Xml.XPath.XPathNavigator>();
            var nvi = CreateNavigator();
            var itor = nvi.Select(xPath);
            foreach (System.Xml.XPath.XPathNavigator node in itor)
            {
                nodes.Add(node);
            }
            return nodes.ToArray();
        }

        /// <summary>
        /// Asks the tool to save the project. It has no effect on the XML edits above, which write
        /// the file themselves.
        /// </summary>
        public void Save()
        {
            var cmd = BuildCommand("save");
            var result = RumAdvInstallCommand(cmd);
            VerifyRunningResult("保存项目", result);
        }

        /// <summary>
        /// Returns the BuildName attribute of every build row, in document order. The array is
        /// empty when there are none.
        /// </summary>
        public string[] GetBuildNames()
        {
            var  cid = GetFullCidValue("BuildComponent");
            var nodes = SelectNodes(string.Format("DOCUMENT/COMPONENT[@cid='{0}']/ROW/@BuildName", cid));
            return Array.ConvertAll(nodes,
                                    (node) => node.Value);
        }

        public string GetDefaultBuildName()
        {
            return GetBuildNameByBuildKey("DefaultBuild");
        }

        /// <summary>
        /// Throws when no row has that build name, but returns an empty string when the row lacks
        /// PackageFileName.
        /// </summary>
        public string GetPackageFileName(string buildName)
        {
            var cid = GetFullCidValue("BuildComponent");
            var xPath = string.Format("DOCUMENT/COMPONENT[@cid='{0}']/ROW[@BuildName='{1}']", cid, buildName);
            var node = SelectSingleNode(xPath);
            if (node == null)
            {
                throw new FileNotFoundException("无法找到对应节点", buildName);
            }
            return node.GetAttribute("PackageFileName", string.Empty);
        }

        private  string GetBuildNameByBuildKey(string buildKey)
        {
            var cid = GetFullCidValue("BuildComponent");
            var xPath = string.Format("DOCUMENT/COMPONENT[@cid='{0}']/ROW[@BuildKey='{1}']/@BuildName", cid, buildKey);
            System.Xml.XPath.XPathNavigator nvi = SelectSingleNode(xPath);
            if (nvi != null)
            {
                return nvi.Value;
            }
            return null;
        }

        /// <summary>
        /// The CurrentBuild attribute holds a build key, not a name, so it is mapped through
        /// BuildKey to the row's BuildName. Either step may yield null.
        /// </summary>
        public string GetCurrentBuildName()
        {
            var cid = GetFullCidValue("BuildComponent");
            var xPath = string.Format("DOCUMENT/COMPONENT[@cid='{0}']/ATTRIBUTE[@name='CurrentBuild']/@value", cid);
            System.Xml.XPath.XPathNavigator nvi = SelectSingleNode(xPath);
            if (nvi != null)
            {
                return GetBuildNameByBuildKey(nvi.Value);
            }
            return null;
        }

        public void Build(params string[] buildNames)
        {
            BuildCore("build", buildNames);
        }

        public void Rebuild(params string[] buildNames)
        {
            BuildCore("rebuild", buildNames);
        }

        /// <summary>
        /// Joins the names with ";", so Build("Default", "Lite") passes "Default;Lite". With no
        /// names, no buildslist argument is sent.
        /// </summary>
        private void BuildCore(string buildCommand,params string[] buildNames)
        {
            var cmd = BuildCommand(buildCommand);
            var args = CreateArguments();
            if (buildNames.Length > 0)
            {
                args.AddArg("buildslist", string.Join(";", buildNames));
            }
            var result = RumAdvInstallCommand(cmd, args);
            VerifyBuildingResult(result);
        }

        /// <summary>
        /// For Setup.aip the cache is the Setup-cache folder beside it, deleted with all its
        /// contents.
        /// </summary>
        public void DeleteCacheDirectory()
        {
            var srcFileName = Path.GetFileNameWithoutExtension(_configPath);
            var cacheDir = Path.Combine(WorkingDirectory, string.Format("{0}-cache", srcFileName));
            if (Directory.Exists(cacheDir))
            {
                Directory.Delete(cacheDir,true);
            }
        }

        /// <summary>
        /// A build counts as successful only if its output contains one of the two completion
        /// phrases. Empty output and any other text both throw with the full result attached.
        /// </summary>
        private void VerifyBuildingResult(BuildResult result)
        {
            var successMeaages = new[]
                                 {
                                     "Build finished successfully.",
                                     "构建成功完成。"
                                 };
            if (!result.HasDescription)
            {
                throw new BuildFaildException("编译失败, 没有获得编译结果", result);
            }
            foreach (var successMsg in successMeaages)
            {
                if (result.Description.IndexOf(successMsg, StringComparison.Ordinal) != -1)
                {
                    return;
                }
            }
            throw new BuildFaildException("编译失败", result);
        }

        /// <summary>
        /// Edit-type commands print nothing when they succeed. Any output, even a warning, is
        /// therefore treated as an error for the named action.
        /// </summary>
        private void VerifyRunningResult(string activeName, BuildResult result)
        {
            if (!result.HasDescription)
            {
                return;
            }
            var message = string.Format("{0}发生错误", activeName);
            throw new BuildFaildException(message, result);
        }

        /// <summary>
        /// Default argument parser for dash-style options such as buildname, path and type. It
        /// starts with no parsed input.
        /// </summary>
        private CommandLineArgParser CreateArguments()
        {
            return new CommandLineArgParser(new string[0], "-", " ", true);
        }

        private string BuildCommand(string commad, CommandLineArgParser parser)
        {
            if (parser == null)
            {
                throw new ArgumentNullException("parser");
            }
            return string.Format("/{0} {1}",
                                 commad,
                                 parser);
        }

        /// <summary>
        /// The value is wrapped in quotes, so a package name or version containing spaces stays one
        /// argument. Example: /SetVersion "1.3.5".
        /// </summary>
        private string BuildCommand(string commad, object commandArgs)
        {
            if (commandArgs == null)
            {
                throw new ArgumentNullException("commandArgs");
            }
            return string.Format("/{0} \"{1}\"",
                                 commad,
                                 commandArgs);
        }

        /// <summary>
        /// Targets the project file itself, as /edit, /save, /build and /newproject expect.
        /// </summary>
        private string BuildCommand(string commad)
        {
            return string.Format("/{0} \"{1}\"",
                                 commad,
                                 _configPath);
        }

        /// <summary>
        /// Joins several commands with spaces into one invocation, so /edit "&lt;project&gt;" and
        /// the edit command that follows run in a single process.
        /// </summary>
        private BuildResult RumAdvInstallCommand(string[] commands, CommandLineArgParser parser = null)
        {
            return RumAdvInstallCommand(string.Join(" ", commands), parser);
        }

        private BuildResult RumAdvInstallCommand(string command, CommandLineArgParser parser = null)
        {
            // A missing parser is replaced by an empty one, so the line always ends with the
            // parser's text, even when it has no arguments.
            parser = parser ?? CreateArguments();

            var arg = string.Format("{0} {1}", command, parser);
            PostLoggingMessage(LoggingType.Debug, string.Format("运行参数：{0}", arg), null);
            var start = Consoles.ConsoleCommand.CreateConsoleAppStartInfo(_advCmdPath,
                                                                          arg,
                                                                          WorkingDirectory,
                                                                          null);

            using (var process = Process.Start(start))
            {
                // All output is read before WaitForExit, the order that keeps a child blocked on a
                // full output pipe from waiting forever. The exit code is not looked at, and
                // callers judge success from this text alone.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new BuildResult
                             {
                                 FileName = _advCmdPath,
                                 Config = _configPath,
                                 Arguments = arg,
                                 Description = output
                             };
            }
        }
    }
}
