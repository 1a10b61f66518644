// Stand-in for the .NET Framework MSBuild.exe (%windir%\Microsoft.NET\Framework64\v4.0.30319\MSBuild.exe),
// installed by stubs/install-hosts.sh under the folder that `windir` names. It hands its arguments
// on to `dotnet msbuild -restore` (the restore is what an SDK project needs before a build) and
// returns its exit code, so the build is real.
using System;
using System.Diagnostics;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        var quoted = args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
        var start = new ProcessStartInfo("dotnet", "msbuild -restore -nologo " + string.Join(" ", quoted))
                    {
                        UseShellExecute = false
                    };
        using (var process = Process.Start(start))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
