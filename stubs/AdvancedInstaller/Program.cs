// Stand-in for the Advanced Installer command line (AdvancedInstaller.com), installed as
// <folder>/bin/x86/AdvancedInstaller.com, <folder> registered by stubs/install-hosts.sh.
// It does the commands AdvInstBuilder sends to a small project XML (DOCUMENT/COMPONENT[@cid]/ROW):
//   /newproject <file> -type t -lang l            creates the project file
//   /edit <file> /SetProperty Name=Value          sets a MsiPropsComponent row
//   /edit <file> /SetVersion v                    sets ProductVersion
//   /edit <file> /SetPackageName n -buildname b   sets the build's PackageFileName
//   /edit <file> /SetOutputLocation -buildname b -path p   sets the build's PackageFolder
//   /edit <file> /SetAppdir|/SetShortcutdir -buildname b -path p   checks the build, keeps the folder
//   /edit <file> /AddFile APPDIR path             adds a MsiFilesComponent row
//   /save <file>                                  rewrites the file
//   /build|/rebuild <file> [-buildslist a;b]      writes <PackageFolder>/<PackageFileName>.msi for
//                                                 each build, listing its files, and prints the success line
// Edits print nothing when they succeed and an error line otherwise. Every command line received is
// appended to <file>.log beside the project.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// Main appends the received command line to the log and hands off to Run, which loads the project
/// XML, applies one command to it and saves it again; any exception becomes an "Error:" line and
/// exit code 1.
/// </summary>
static class Program
{
    const string Prefix = "caphyon.advinst.msicomp.";

    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Error: usage: /command <project file> [...]");
            return 1;
        }
        var project = Path.GetFullPath(args[1]);
        File.AppendAllText(project + ".log", string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a)) + Environment.NewLine);
        try
        {
            return Run(args[0].ToLowerInvariant(), project, args);
        }
        catch (Exception e)
        {
            Console.WriteLine("Error: " + e.Message);
            return 1;
        }
    }

    static int Run(string command, string project, string[] args)
    {
        if (command == "/newproject")
        {
            new XDocument(new XElement("DOCUMENT",
                new XAttribute("Type", "Advanced Installer"), new XAttribute("Modules", Option(args, "-type")),
                Component("MsiPropsComponent", Row("Property", "ProductVersion", "Value", "1.0.0"),
                                              Row("Property", "ProductLanguage", "Value", Option(args, "-lang"))),
                Component("BuildComponent", Row("BuildKey", "DefaultBuild", "BuildName", "DefaultBuild", "PackageFileName", Path.GetFileNameWithoutExtension(project), "PackageFolder", ""),
                          new XElement("ATTRIBUTE", new XAttribute("name", "CurrentBuild"), new XAttribute("value", "DefaultBuild"))),
                Component("MsiFilesComponent"))).Save(project);
            return 0;
        }
        var doc = XDocument.Load(project);
        if (command == "/save")
        {
            doc.Save(project);
            return 0;
        }
        if (command == "/build" || command == "/rebuild")
        {
            var names = Option(args, "-buildslist");
            var builds = names == null ? BuildRows(doc).ToArray() : names.Split(';').Select(n => BuildRow(doc, n)).ToArray();
            foreach (var build in builds)
            {
                var folder = (string)build.Attribute("PackageFolder");
                folder = Path.Combine(Path.GetDirectoryName(project), string.IsNullOrEmpty(folder) ? Path.GetFileNameWithoutExtension(project) + "-SetupFiles" : folder);
                Directory.CreateDirectory(folder);
                var files = Rows(doc, "MsiFilesComponent").Select(r => (string)r.Attribute("SourcePath"));
                // The .msi written here is only a text file listing each source path on its own
                // line, whereas Advanced Installer builds a real Windows Installer package.
                File.WriteAllLines(Path.Combine(folder, build.Attribute("PackageFileName").Value + ".msi"), files);
                Console.WriteLine("Building {0} ... done", build.Attribute("BuildName").Value);
            }
            Console.WriteLine("Build finished successfully.");
            return 0;
        }
        if (command != "/edit" || args.Length < 3)
        {
            throw new NotSupportedException("unknown command " + command);
        }
        switch (args[2].ToLowerInvariant())
        {
            case "/setproperty":
                var pair = args[3].Split(new[] { '=' }, 2);
                SetProperty(doc, pair[0], pair[1]);
                break;
            case "/setversion":
                SetProperty(doc, "ProductVersion", new Version(args[3]).ToString());
                break;
            case "/setpackagename":
                BuildRow(doc, Option(args, "-buildname")).SetAttributeValue("PackageFileName", args[3]);
                break;
            case "/setoutputlocation":
                BuildRow(doc, Option(args, "-buildname")).SetAttributeValue("PackageFolder", Option(args, "-path"));
                break;
            case "/setappdir":
            case "/setshortcutdir":
                BuildRow(doc, Option(args, "-buildname")).SetAttributeValue(args[2].Substring(4), Option(args, "-path"));
                break;
            case "/addfile":
                if (!File.Exists(args[4]))
                {
                    throw new FileNotFoundException("file not found " + args[4]);
                }
                Component(doc, "MsiFilesComponent").Add(Row("File", Path.GetFileName(args[4]), "Directory_", args[3], "SourcePath", args[4]));
                break;
            default:
                throw new NotSupportedException("unknown edit command " + args[2]);
        }
        doc.Save(project);
        return 0;
    }

    static string Option(string[] args, string name)
    {
        var i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    static XElement Component(string cid, params object[] rows)
    {
        return new XElement("COMPONENT", new XAttribute("cid", Prefix + cid), rows);
    }

    static XElement Row(params string[] attributes)
    {
        var row = new XElement("ROW");
        for (var i = 0; i < attributes.Length; i += 2)
        {
            row.SetAttributeValue(attributes[i], attributes[i + 1]);
        }
        return row;
    }

    static XElement Component(XDocument doc, string cid)
    {
        var component = doc.Root.Elements("COMPONENT").FirstOrDefault(c => (string)c.Attribute("cid") == Prefix + cid);
        if (component == null)
        {
            doc.Root.Add(component = Component(cid));
        }
        return component;
    }

    static System.Collections.Generic.IEnumerable<XElement> Rows(XDocument doc, string cid)
    {
        return Component(doc, cid).Elements("ROW");
    }

    static System.Collections.Generic.IEnumerable<XElement> BuildRows(XDocument doc)
    {
        return Rows(doc, "BuildComponent").Where(r => r.Attribute("BuildName") != null);
    }

    static XElement BuildRow(XDocument doc, string name)
    {
        var row = BuildRows(doc).FirstOrDefault(r => (string)r.Attribute("BuildName") == name);
        if (row == null)
        {
            throw new ArgumentException("no build named " + name);
        }
        return row;
    }

    static void SetProperty(XDocument doc, string name, string value)
    {
        var row = Rows(doc, "MsiPropsComponent").FirstOrDefault(r => (string)r.Attribute("Property") == name);
        if (row == null)
        {
            Component(doc, "MsiPropsComponent").Add(row = Row("Property", name));
        }
        row.SetAttributeValue("Value", value);
    }
}
