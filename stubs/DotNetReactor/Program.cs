// Stand-in for the .NET Reactor console (dotNET_Reactor.Console.exe), installed beside the
// dotNET_Reactor.exe that HKEY_CLASSES_ROOT\NETReactorproj\Shell\Load .NET Reactor Project File\Command
// names (registered by stubs/install-hosts.sh). It takes "-project <file>"; the project is this
// stand-in's own small XML, <project><main_assembly>in.exe</main_assembly><target_file>out.exe</target_file></project>,
// paths relative to the project. "Protecting" copies the main assembly to the target file and
// prints "- Successfully Protected!"; a missing project or assembly prints an error text instead.
using System;
using System.IO;
using System.Xml.Linq;

static class Program
{
    static int Main(string[] args)
    {
        var i = Array.FindIndex(args, a => string.Equals(a, "-project", StringComparison.OrdinalIgnoreCase));
        var project = i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        if (project == null || !File.Exists(project))
        {
            Console.WriteLine("Error: project file \"{0}\" not found", project);
            return 1;
        }
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(project));
            var root = XDocument.Load(project).Root;
            var main = Path.Combine(dir, (string)root.Element("main_assembly"));
            var target = Path.Combine(dir, (string)root.Element("target_file") ?? Path.Combine("Secured", Path.GetFileName(main)));
            Console.WriteLine("Protecting {0}", main);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(main, target, true);
            Console.WriteLine("Writing {0}", target);
            Console.WriteLine("- Successfully Protected!");
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("Error: " + e.Message);
            return 1;
        }
    }
}
