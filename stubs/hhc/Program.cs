// Stand-in for the HTML Help compiler hhc.exe, which SimpleChmBuilder looks for beside the program
// (AppPathBase.RunPath). It reads the .hhp project it is given and writes the file its "Compiled
// File" option names (relative to the project) as a zip archive holding the files of the [FILES]
// section, the "Contents File" (.hhc) and a "#SYSTEM" entry with the [OPTIONS] and [WINDOWS]
// lines, and prints a compile log. A missing file is reported and nothing is written.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1 || !File.Exists(args[0]))
        {
            Console.WriteLine("HHC3001: Error: project file not found: {0}", string.Join(" ", args));
            return 1;
        }
        var projectDir = Path.GetDirectoryName(Path.GetFullPath(args[0]));
        var sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var current = new List<string>();
        foreach (var line in File.ReadAllLines(args[0]).Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                sections[line.Substring(1, line.Length - 2)] = current = new List<string>();
            }
            else
            {
                current.Add(line);
            }
        }
        List<string> none = new List<string>();
        var options = sections.ContainsKey("OPTIONS") ? sections["OPTIONS"] : none;
        var option = options.Select(o => o.Split(new[] { '=' }, 2)).Where(o => o.Length == 2)
                            .ToDictionary(o => o[0].Trim(), o => o[1].Trim(), StringComparer.OrdinalIgnoreCase);
        string compiled;
        if (!option.TryGetValue("Compiled File", out compiled))
        {
            Console.WriteLine("HHC5010: Error: no \"Compiled File\" option");
            return 1;
        }
        var files = new List<string>(sections.ContainsKey("FILES") ? sections["FILES"] : none);
        string contents;
        if (option.TryGetValue("Contents File", out contents))
        {
            files.Add(contents);
        }
        var missing = files.Where(f => !File.Exists(Path.Combine(projectDir, f))).ToArray();
        if (missing.Length > 0)
        {
            Array.ForEach(missing, f => Console.WriteLine("HHC5003: Error: file not found: {0}", f));
            return 1;
        }
        Console.WriteLine("Compiling {0}", compiled);
        var target = Path.Combine(projectDir, compiled);
        using (var zip = ZipFile.Open(target, ZipArchiveMode.Create))
        {
            foreach (var file in files)
            {
                zip.CreateEntryFromFile(Path.Combine(projectDir, file), file.Replace('\\', '/'));
                Console.WriteLine("  {0}", file);
            }
            using (var writer = new StreamWriter(zip.CreateEntry("#SYSTEM").Open()))
            {
                options.Concat(sections.ContainsKey("WINDOWS") ? sections["WINDOWS"] : none).ToList().ForEach(writer.WriteLine);
            }
        }
        Console.WriteLine("Compile complete: {0} topics, {1} bytes", files.Count, new FileInfo(target).Length);
        return 0;
    }
}
