/*
 * Tests for file sizes, command-line splitting, the progress bar, fonts and a tray icon, several
 * of them driving real processes. Xvfb, trayer and xdotool give tray tests a private X display,
 * tmux gives a terminal, and NativeConsoleChild.exe runs under mono as the program being driven.
 * Start, Run, Next and WaitFor are the process helpers; Next and WaitFor bound every wait, so a
 * stuck child fails the test instead of hanging it. Font installation tests point windir at a
 * temporary folder through WithWindir, which restores the old value afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Ionic.Zip;
using X.CommLib.Consoles;
using X.CommLib.IO;
using X.CommLib.Threader;
using X.CommLib.Miscellaneous;
using X.CommLib.Office;
using Xunit;

namespace X.CommLib.Tests
{
    // "windir" is one variable for the whole process: classes that set it share this collection.
    [Collection("windir")]
    public class NativeConsoleTests
    {
        /// <summary>
        /// The font tests need the DejaVu Sans file at this path.
        /// </summary>
        const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        /// <summary>
        /// The child program is expected beside the test assembly.
        /// </summary>
        static readonly string Child = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NativeConsoleChild.exe");

        static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "nct-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static Process Start(string file, string args, string display = null)
        {
            // UseShellExecute must be false both to redirect output and to set environment
            // variables.
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            // Only DISPLAY is overridden; the rest of the environment is inherited.
            if (display != null) info.EnvironmentVariables["DISPLAY"] = display;
            return Process.Start(info);
        }

        static string Run(string file, string args, string display = null)
        {
            using (var p = Start(file, args, display))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot block the
                // child.
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // A nonzero exit code gives null, which WaitFor conditions treat as not ready yet.
                return p.ExitCode == 0 ? output : null;
            }
        }

        static string Next(Process p)
        {
            var line = p.StandardOutput.ReadLineAsync();
            // Each line read is bounded by 20 s; a null result means the child's output has ended.
            Assert.True(line.Wait(20000), "no line from the child");
            return line.Result;
        }

        static void WaitFor(Func<bool> done)
        {
            for (int i = 0; !done(); i++)
            {
                // At most 200 polls of 100 ms each, about 20 s, before the test fails.
                Assert.True(i < 200, "timed out");
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void FileAndDirectorySizesAreCountedAndFormatted()
        {
            var dir = NewDir();
            File.WriteAllBytes(Path.Combine(dir, "a"), new byte[1000]);
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            // 1000 + 1048 = 2048 bytes spread over a file and a subfolder file, so the directory
            // count is recursive and formats as exactly 2.00 KB.
            File.WriteAllBytes(Path.Combine(dir, "sub", "b"), new byte[1048]);

            Assert.Equal("1000 bytes", new FileSize(Path.Combine(dir, "a")).CountFormatSize());
            Assert.Equal(2048, new DirectorySize(dir).TryCountSize());
            Assert.Equal("2.00 KB", new DirectorySize(dir).CountFormatSize());
            Directory.Delete(dir, true);
        }

        [Fact]
        public void MissingFileOrFolderIsZeroToTryAndRefusedToCount()
        {
            var missing = Path.Combine(Path.GetTempPath(), "nct-missing-" + Guid.NewGuid());
            // TryCountSize gives 0 for a missing path, while CountSize and CountFormatSize throw
            // FileNotFoundException naming the path.
            Assert.Equal(0, new FileSize(missing).TryCountSize());
            Assert.Equal(0, new DirectorySize(missing).TryCountSize());
            Assert.Equal(missing, Assert.Throws<FileNotFoundException>(() => new FileSize(missing).CountSize()).FileName);
            Assert.Equal(missing, Assert.Throws<FileNotFoundException>(() => new DirectorySize(missing).CountFormatSize()).FileName);
        }

        /// <summary>
        /// Three significant digits, truncated rather than rounded: 10239 bytes is 9.999 KB, shown
        /// as 9.99, and 1023999 is 999.99 KB, shown as 999. Reaching 1000 of a unit moves to the
        /// next unit, so 1024000 is 0.976 MB, shown as 0.97, and long.MaxValue is 7.999 EB.
        /// </summary>
        [Theory]
        [InlineData(0, "0 bytes")]
        [InlineData(1023, "1023 bytes")]
        [InlineData(1024, "1.00 KB")]
        [InlineData(1536, "1.50 KB")]
        [InlineData(10239, "9.99 KB")]
        [InlineData(10240, "10.0 KB")]
        [InlineData(102399, "99.9 KB")]
        [InlineData(102400, "100 KB")]
        [InlineData(1023999, "999 KB")]
        [InlineData(1024000, "0.97 MB")]
        [InlineData(122683392, "117 MB")]
        [InlineData(1L << 30, "1.00 GB")]
        [InlineData(1L << 40, "1.00 TB")]
        [InlineData(1L << 50, "1.00 PB")]
        [InlineData(long.MaxValue, "7.99 EB")]
        public void SizeTextFollowsWindowsUnits(long size, string text)
        {
            Assert.Equal(text, FileSize.GetFormatSize(size));
        }

        /// <summary>
        /// Whitespace separates arguments, quotes group and are removed, and "" gives an empty
        /// argument. Backslashes are literal unless they precede a quote: 2n of them give n and
        /// toggle quoting, 2n+1 give n plus a literal quote. An open quote runs to the end, and
        /// leading spaces make the program name empty.
        /// </summary>
        [Theory]
        [InlineData(@"prog a  b	c", "prog|a|b|c")]
        [InlineData(@"""C:\Program Files\p.exe"" -x:""a b"" """"", @"C:\Program Files\p.exe|-x:a b|")]
        [InlineData(@"p a\b\\c d\", @"p|a\b\\c|d\")]
        [InlineData(@"p a\\""b c""", @"p|a\b c")]
        [InlineData(@"p a\\\""b c", @"p|a\""b|c")]
        [InlineData(@"p ""a b", @"p|a b")]
        [InlineData(@"  x", @"|x")]
        public void SplitArgsFollowsWindowsRules(string line, string args)
        {
            Assert.Equal(args, string.Join("|", CommandLineArgParser.SplitArgs(line)));
        }

        [Fact]
        public void EmptyLineSplitsToTheRunningProgram()
        {
            // An empty line yields one argument, the path of the running program, which must
            // exist.
            var args = CommandLineArgParser.SplitArgs("");
            Assert.Single(args);
            Assert.True(File.Exists(args[0]), args[0]);
        }

        // A tray (trayer) on an X server (Xvfb) of the test's own; the child's icon is the tray's
        // first, at (13, 13). Clicks and keys go through xdotool.
        static void WithTray(string mode, Action<Process, Action<string>> act)
        {
            // -displayfd 1 makes Xvfb choose a free display number and print it on stdout, where
            // Next reads it.
            var xvfb = Start("Xvfb", "-displayfd 1 -screen 0 640x480x24");
            Process tray = null, child = null;
            try
            {
                var display = ":" + Next(xvfb).Trim();
                // A 30-pixel tray in the top-left corner, which puts the first icon's centre where
                // the clicks land.
                tray = Start("trayer", "--edge top --align left --widthtype pixel --width 30 --heighttype pixel --height 30", display);
                // Waits until the tray's panel window exists before starting the child.
                WaitFor(() => Run("xwininfo", "-tree -name panel", display) != null);
                // The mode argument selects what the child does; its first output line must be
                // True before the icon is looked for.
                child = Start("mono", "\"" + Child + "\" " + mode, display);
                Assert.Equal("True", Next(child));
                // Show put the icon in the tray: the panel holds its socket and the icon window.
                WaitFor(() => Regex.Matches(Run("xwininfo", "-tree -name panel", display), @"(?m)^\s+0x").Count >= 3);
                // act receives a function that moves the pointer onto the icon and runs the given
                // xdotool actions there.
                act(child, a => Run("xdotool", "mousemove 13 13 " + a, display));
            }
            finally
            {
                // Processes are stopped child first, then tray, then X server; any that never
                // started or have already exited are skipped.
                foreach (var p in new[] { child, tray, xvfb }.Where(p => p != null && !p.HasExited))
                {
                    Run("kill", p.Id.ToString()); // SIGTERM: Xvfb removes its lock and socket
                    // Killed only if SIGTERM did not end the process within 5 s.
                    if (!p.WaitForExit(5000)) p.Kill();
                }
            }
        }

        [Fact]
        public void NotifyIconTogglesTheConsoleAndItsExitEndsTheProgram()
        {
            WithTray("tray", (child, x) =>
            {
                // A double left click toggles the console and the child prints False; in the menu,
                // Down Return picks the first item (True again) and Down Down Return picks the
                // second, which ends the program.
                x("click --repeat 2 --delay 80 1");
                Assert.Equal("False", Next(child));
                x("click 3 sleep 1 key Down Return");
                Assert.Equal("True", Next(child));
                x("click --repeat 2 --delay 80 1");
                Assert.Equal("False", Next(child));
                x("click 3 sleep 1 key Down Down Return");
                string line;
                // Lines before the exit line are skipped; the child must print exit True and end
                // with code 0.
                while (!(line = Next(child)).StartsWith("exit")) { }
                Assert.Equal("exit True", line);
                Assert.True(child.WaitForExit(20000));
                Assert.Equal(0, child.ExitCode);
            });
        }

        [Fact]
        public void CallersMenuReplacesTheDefaultOne()
        {
            WithTray("menu", (child, x) =>
            {
                // Its one item is where the default menu has show/hide, which would print "False".
                x("click 3 sleep 1 mousemove 63 20 click 1");
                Assert.Equal("mine", Next(child));
                // Running the caller's item leaves the program running.
                Assert.False(child.HasExited);
            });
        }

        [Fact]
        public void LabelAndProgressBarDrawInATerminalAndEnterStops()
        {
            // A unique -L socket name gives this test its own tmux server, which the finally block
            // kills.
            var tmux = "-L nct" + Guid.NewGuid().ToString("N") + " ";
            Func<string> screen = () => Run("tmux", tmux + "capture-pane -p -e -t c");
            // A detached 80×12 session runs the child in bar mode; sleep 60 keeps the pane alive
            // after the child ends, so its last text can still be captured.
            Run("tmux", tmux + "new-session -d -s c -x 80 -y 12 \"mono '" + Child + "' bar; sleep 60\"");
            try
            {
                WaitFor(() => screen().Contains("ready"));
                // -e keeps colour escape codes in the capture, which the bar check needs; lines[1]
                // has them stripped before its text is compared.
                var lines = screen().Split('\n');
                Assert.Equal("second", lines[0].TrimEnd());
                Assert.StartsWith("Copy，按回车键中止：", Regex.Replace(lines[1], @"\e\[\d+m", ""));
                // 25% of a bar of 64 cells (80% of the width), drawn yellow over dark cyan.
                Assert.Matches(@"^25\.00%  \e\[103m {16}\e\[46m", lines[2]);
                // Enter stops the copy, and the child then prints its stop text.
                Run("tmux", tmux + "send-keys -t c Enter");
                WaitFor(() => screen().Contains("stopped 用户中止"));
            }
            finally
            {
                Run("tmux", tmux + "kill-server");
            }
        }

        [Fact]
        public void ProgressStepBelowZeroOrPastTheMaximumIsRefused()
        {
            var bar = new ProcessCtrl("t", 10);
            // The step must lie between 0 and the maximum: -1 gives ArgumentException, and 11 over
            // a maximum of 10 gives ArgumentOutOfRangeException.
            Assert.Throws<ArgumentException>(() => bar.SetStep(-1));
            Assert.Throws<ArgumentOutOfRangeException>(() => bar.SetStep(11));
        }

        [Fact]
        public void FontsAreFoundByFamilyAndLoadedFromFile()
        {
            var helper = new FontHelper();
            Assert.True(helper.FontIsInstalled("DejaVu Sans"));
            Assert.False(helper.FontIsInstalled("No Such Family " + Guid.NewGuid()));
            // The font loaded from the file reports the family name stored in it.
            Assert.Equal("DejaVu Sans", helper.LoadFontFile(Font).Name);
        }

        static void WithWindir(string windir, Action act)
        {
            var old = Environment.GetEnvironmentVariable("windir");
            // windir is process-wide, so the old value is restored in finally; a null old value
            // removes the variable again.
            Environment.SetEnvironmentVariable("windir", windir);
            try { act(); }
            finally { Environment.SetEnvironmentVariable("windir", old); }
        }

        [Fact]
        public void FontFileIsCopiedIntoTheWindowsFontsFolder()
        {
            var windir = NewDir();
            Directory.CreateDirectory(Path.Combine(windir, "Fonts"));
            WithWindir(windir, () => new FontHelper().InstallFontFile(Font));
            // InstallFontFile copies into windir's Fonts folder under the same file name, byte for
            // byte.
            Assert.Equal(File.ReadAllBytes(Font), File.ReadAllBytes(Path.Combine(windir, "Fonts", "DejaVuSans.ttf")));
            Directory.Delete(windir, true);
        }

        [Fact]
        public void ZipFontsInstallAndAFailingOneIsLogged()
        {
            var windir = NewDir();
            var fonts = Path.Combine(windir, "Fonts");
            // Folders in the way: b.ttf cannot be copied (Mono copies into a folder, so two deep).
            Directory.CreateDirectory(Path.Combine(fonts, "b.ttf", "b.ttf"));
            var zipPath = Path.Combine(windir, "fonts.zip");
            using (var zip = new ZipFile())
            {
                foreach (var name in new[] { "a.ttf", "b.ttf", "c.ttf" }) zip.AddEntry(name, File.ReadAllBytes(Font));
                zip.Save(zipPath);
            }
            var helper = new FontHelper();
            LoggingEventArgs logged = null;
            // The handler keeps only the last event; b.ttf's failure is the one expected.
            helper.OnLogginEvent += (s, e) => logged = e;

            WithWindir(windir, () => helper.InstallZipFont(zipPath));

            // a.ttf and c.ttf are installed although b.ttf fails between them, so one failure does
            // not stop the rest.
            Assert.True(File.Exists(Path.Combine(fonts, "a.ttf")) && File.Exists(Path.Combine(fonts, "c.ttf")));
            Assert.Equal(LoggingType.Error, logged.Type);
            // The logged error is the copy's UnauthorizedAccessException, and the message ends
            // with the failing entry's name.
            Assert.IsType<UnauthorizedAccessException>(logged.Error);
            Assert.Matches(@"^安装字体失败：.*b\.ttf$", logged.Message);
            Directory.Delete(windir, true);
        }

        [Fact]
        public void FontInstallIsRefusedWithoutWindirOrFontsFolder()
        {
            var windir = NewDir();
            // Without windir the install throws NotSupportedException; with windir but no Fonts
            // folder it throws FileNotFoundException.
            WithWindir(null, () => Assert.Throws<NotSupportedException>(() => new FontHelper().InstallFontFile(Font)));
            WithWindir(windir, () => Assert.Throws<FileNotFoundException>(() => new FontHelper().InstallFontFile(Font)));
            Directory.Delete(windir, true);
        }
    }
}
