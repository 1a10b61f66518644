/*
 * Covers the miscellaneous utilities: command-line parsing and rebuilding, flag-enum helpers,
 * work-time ranges, stopwatch tracing, array shuffling, string extensions, directory copying and
 * checks, file hashing and CHM content nodes. Each file-based test makes its own folder through
 * NewDir, which LogTests also uses, and writes fixtures with Write, which creates missing parent
 * folders first. The assertions pin exact strings and counts, so they also fix formats such as
 * ArgString, WorkTimer.ToString and the StopWatcher trace lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using X.CommLib.ChmBuilders;
using X.CommLib.IO;
using X.CommLib.Miscellaneous;
using X.CommLib.Office;
using Xunit;

namespace X.CommLib.Tests
{
    public class MiscHelperTests
    {
        /// <summary>A new empty folder under the temp folder, for one test.</summary>
        internal static string NewDir()
        {
            // A GUID in "N" form keeps tests from sharing a folder; the folders are not removed
            // afterwards.
            var dir = Path.Combine(Path.GetTempPath(), "xmisc" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static string Write(string dir, string name, string text)
        {
            var path = Path.Combine(dir, name);
            // Creating the parent first lets the name include subfolders such as sub\deep\b.txt.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ArgParserSplitsKeysAndKeepsTheProgramPath()
        {
            // The first element is the program path; keys match case-insensitively with or without
            // the "-" prefix, and only the first ":" splits key from value, so C:\x:y survives.
            // "free" and "last" both have no key, so "last" replaces "free", and the empty string
            // is dropped, leaving 5 args.
            var parser = new CommandLineArgParser(new[] { @"C:\app.exe", "-mode:exe", "Name:x", @"-path:C:\x:y", "free", "", "last" });
            Assert.Equal(@"C:\app.exe", parser.AppPath);
            Assert.Equal("exe", parser["MODE"]);
            Assert.Equal("x", parser["name"]);
            Assert.Equal(@"C:\x:y", parser["path"]);
            Assert.Equal("last", parser[""]);
            Assert.Null(parser["none"]);
            Assert.Equal(5, parser.Args.Length);

            var noPath = new CommandLineArgParser(new[] { "-a:1", "-b:2" }, headIsPath: false);
            Assert.Null(noPath.AppPath);
            Assert.Equal("1", noPath["a"]);

            // With "/" as prefix and "=" as separator, an arg lacking the prefix gets it added and
            // the value keeps any later "=".
            var slash = new CommandLineArgParser("/", "=");
            slash.AddArgs(new[] { "/k=v=w", "j=1" });
            Assert.Equal(new[] { "/k=v=w", "/j=1" }, slash.Args);
        }

        [Fact]
        public void ArgStringQuotesWhatNeedsIt()
        {
            var parser = new CommandLineArgParser(new[] { "app.exe" });
            // A value with a space is quoted, and its trailing backslash is doubled so it cannot
            // escape the closing quote; embedded quotes become \" and are quoted only along with a
            // space; null gives an empty value, and a program path with a space is quoted too.
            parser.AddArg("dir", @"C:\My Dir\");
            parser.AddArg("plain", @"C:\x\");
            parser.AddArg("say", "say \"hi\"");
            parser.AddArg("q", "a\"b");
            parser.AddArg("empty", null);
            Assert.Equal(@"app.exe -dir:""C:\My Dir\\"" -plain:C:\x\ -say:""say \""hi\"""" -q:a\""b -empty:", parser.ArgString);
            Assert.Equal(parser.ArgString, parser.ToString());
            Assert.Equal(6, parser.Args.Length);
            Assert.Equal(@"""C:\My App\app.exe"" -a:1", new CommandLineArgParser(new[] { @"C:\My App\app.exe", "-a:1" }).ArgString);
        }

        [Fact]
        public void ArgParserValuesAndChanges()
        {
            var parser = new CommandLineArgParser(new[] { "app", "-n:12", "-e:", "-t:text" });
            // An empty value or a missing key yields the given default, while a value that cannot
            // be converted throws FormatException.
            Assert.Equal(12, parser.GetValue<int>("N"));
            Assert.Equal(3, parser.GetValue("e", 3));
            Assert.Equal(4, parser.GetValue("none", 4));
            Assert.Throws<FormatException>(() => parser.GetValue<int>("t"));
            Assert.Equal("text", parser.GetValueString("t"));
            Assert.Equal("d", parser.GetValueString("none", "d"));

            // TryAddArg adds a new key or fills an empty value ("e") but leaves a non-empty one
            // ("t"); AddArg and the indexer overwrite, AddArgs with several values keeps the last,
            // RemoveArgs ignores unknown keys, and new keys are appended after the existing ones.
            Assert.True(parser.TryAddArg("new", 1));
            Assert.True(parser.TryAddArg("e", 2));
            Assert.False(parser.TryAddArg("t", 3));
            Assert.Equal("2 text", parser["e"] + " " + parser["t"]);
            parser.AddArg("t", 5);
            parser.AddArgs("n", "a", "b");
            parser["x"] = "y";
            parser.RemoveArgs("new", "none");
            Assert.Equal(new[] { "app", "-n:b", "-e:2", "-t:5", "-x:y" }, parser.Args);
        }

        [Flags]
        public enum Opt { None = 0, A = 1, B = 2, [Description("西")] C = 4 }

        public enum Plain { X, Y }

        [Fact]
        public void EnumExtensionsWorkOnFlags()
        {
            // GetValues returns the declared values in order; Combin ORs its arguments, and no
            // arguments give the zero value.
            Assert.Equal(new[] { Opt.None, Opt.A, Opt.B, Opt.C }, EnumExtensions<Opt>.GetValues());
            Assert.Equal((Opt)5, EnumExtensions<Opt>.Combin(Opt.A, Opt.C));
            Assert.Equal(Opt.None, EnumExtensions<Opt>.Combin());

            var value = new EnumExtensions<Opt>(Opt.A, Opt.B);
            // Has needs every bit of its argument, so A|C fails without C; Is needs exact
            // equality; Add and Remove return new values, leaving EnumValue at A|B; ToString lists
            // None as well.
            Assert.True(value.Has(Opt.A));
            Assert.False(value.Has(Opt.A | Opt.C));
            Assert.True(value.Is(Opt.A | Opt.B));
            Assert.False(value.Is(Opt.A));
            Assert.Equal(Opt.A | Opt.B | Opt.C, value.Add(Opt.C));
            Assert.Equal(Opt.B, value.Remove(Opt.A));
            Assert.Equal(Opt.A | Opt.B, value.EnumValue);
            Assert.Equal("None | A | B", value.ToString());
            Assert.Equal(Opt.B, new EnumExtensions<Opt>("B").EnumValue);

            // Parse accepts comma lists and numbers but is case-sensitive; TryParse returns the
            // fallback for 3, which names no single member, and for the unknown name "X".
            Assert.Equal(Opt.A | Opt.C, EnumExtensions<Opt>.Parse("A, C"));
            Assert.Equal(Opt.C, EnumExtensions<Opt>.Parse((object)4));
            Assert.Throws<ArgumentException>(() => EnumExtensions<Opt>.Parse("a"));
            Assert.Equal(Opt.B, EnumExtensions<Opt>.TryParse("B", Opt.None));
            Assert.Equal(Opt.A, EnumExtensions<Opt>.TryParse(3, Opt.A));
            Assert.Equal(Opt.A, EnumExtensions<Opt>.TryParse("X", Opt.A));

            // Descriptions come from DescriptionAttribute where present, else the name; an enum
            // without [Flags] throws InvalidEnumArgumentException and a non-enum type
            // NotSupportedException.
            Assert.Equal(new[] { "None", "A", "B", "西" }, EnumExtensions<Opt>.GetDescriptions().Select(d => d.ToString()));
            Assert.Equal("西", EnumDescription<Opt>.GetDescriptions(Opt.C));
            Assert.Throws<InvalidEnumArgumentException>(() => new EnumExtensions<Plain>(Plain.X));
            Assert.Throws<NotSupportedException>(() => new EnumExtensions<int>(1));
        }

        [Theory]
        [InlineData("9:00-18:00", "9:00", true)]
        [InlineData("9-18", "18:00:00", true)]
        [InlineData("9-18", "18:00:01", false)]
        [InlineData("9-18", "8:59:59", false)]
        [InlineData("23:00-1", "23:30", true)]
        [InlineData("23:00-1", "0:30", true)]
        [InlineData("23:00-1", "12:00", false)]
        [InlineData("0-0", "5:00", true)]
        [InlineData("8-9; 13:30-14", "13:45", true)]
        [InlineData("8-9; 13:30-14", "10:00", false)]
        [InlineData("1:75-25:30", "2:00", false)]
        [InlineData("1:75-25:30", "2:20", true)]
        public void WorkTimerMatchesItsRanges(string ranges, string time, bool expected)
        {
            // Both ends are inclusive (18:00:00 in, 18:00:01 out), an end before the start wraps
            // past midnight, "0-0" is the whole day, ";" separates ranges, and overflowing minutes
            // carry, so 1:75 starts at 2:15: 2:00 is outside, 2:20 inside.
            var timer = new WorkTimer();
            timer.LoadTimeRange(ranges);
            Assert.Equal(expected, timer.IsInTime(DateTime.Today + TimeSpan.Parse(time)));
        }

        [Fact]
        public void WorkTimerTextAndBadFormats()
        {
            var timer = new WorkTimer();
            // With no ranges EmptyIsAllWorkTime decides: true by default, so any time matches;
            // false makes every time fall outside.
            Assert.True(timer.IsInTime());
            Assert.Equal("全天", timer.ToString());
            Assert.Equal("", timer.Value);
            timer.EmptyIsAllWorkTime = false;
            Assert.False(timer.IsInTime(DateTime.Today));
            Assert.Equal("无", timer.ToString());

            timer.LoadTimeRanges("1:10-3:12:32", "0-0", "23:00-1");
            // ToString shows "0-0" as the whole-day text and marks a wrapped end as next day,
            // while Value keeps the plain times; each bad format below throws FormatException and
            // keeps the three loaded ranges.
            Assert.Equal("01:10:00 - 03:12:32; 全天; 23:00:00 - 第二天01:00:00", timer.ToString());
            Assert.Equal("01:10:00 - 03:12:32; 00:00:00 - 00:00:00; 23:00:00 - 01:00:00", timer.Value);
            foreach (var bad in new[] { "9", "9-x", "", "1-2-3", "100-2", "1:2:3:4-5" })
                Assert.Throws<FormatException>(() => timer.LoadTimeRange(bad));
            Assert.Equal(3, timer.Value.Split(';').Length);
        }

        class Lines : TraceListener
        {
            /// <summary>
            /// Collects whole lines under a lock; Write is ignored so partial output is never
            /// counted.
            /// </summary>
            public readonly List<string> Written = new List<string>();
            public override void Write(string message) { }
            public override void WriteLine(string message) { lock (Written) Written.Add(message); }
        }

        [Fact]
        public void StopWatcherTracesEachStep()
        {
            var lines = new Lines();
            // Trace.Listeners is process-wide, so lines are filtered by a unique GUID name and the
            // listener is removed in finally.
            Trace.Listeners.Add(lines);
            try
            {
                var name = Guid.NewGuid().ToString("N");
                var watcher = new StopWatcher(name);
                watcher.Start("go");
                watcher.Recode("step");
                watcher.Stop("end", true);
                new StopWatcher(name, false).Start();

                var mine = lines.Written.Where(l => l.StartsWith(name + " # ")).Select(l => l.Substring(name.Length + 3)).ToArray();
                // Three live lines (go, step, end) plus a summary of the same three from Stop with
                // true, titles padded to the longest; the second watcher, built with false, adds
                // none.
                Assert.Equal(6, mine.Length);
                Assert.Equal("go", mine[0]);
                Assert.Matches(@"^step # \d\d:\d\d:\d\d\.\d+$", mine[1]);
                Assert.Matches(@"^end # \d\d:\d\d:\d\d\.\d+$", mine[2]);
                Assert.Equal("go   # 00:00:00 # 00:00:00", mine[3]);
                Assert.Matches(@"^step # [\d:.]+ # [\d:.]+$", mine[4]);
                Assert.StartsWith("end  # ", mine[5]);

                // A new Start counts from zero; a Recode without restart lets the watch run on.
                Func<string, TimeSpan> last = title => TimeSpan.Parse(lines.Written.Last(l => l.StartsWith(name + " # " + title + " # ")).Split('#')[2]);
                // Stop ends the run, so the sleep before it is not carried into the next Start;
                // "first" is timed from that fresh Start and must stay under 150 ms.
                watcher.Start("again");
                System.Threading.Thread.Sleep(200);
                watcher.Stop("over");
                watcher.Start("again");
                watcher.Recode("first", false);
                System.Threading.Thread.Sleep(200);
                watcher.Recode("second");
                Assert.True(last("first") < TimeSpan.FromMilliseconds(150));
                Assert.True(last("second") >= TimeSpan.FromMilliseconds(200));
            }
            finally
            {
                Trace.Listeners.Remove(lines);
            }
        }

        [Fact]
        public void ShuffleKeepsItemsAndLimitCuts()
        {
            var list = Enumerable.Range(0, 50).ToArray();
            // Shuffle permutes in place, keeping every element; ShuffleAndLimit replaces the array
            // with 10 distinct items, and a limit above the length leaves it at 10.
            ArrayUtility.Shuffle(list);
            Assert.Equal(Enumerable.Range(0, 50), list.OrderBy(i => i));
            ArrayUtility.ShuffleAndLimit(ref list, 10);
            Assert.Equal(10, list.Distinct().Count());
            ArrayUtility.ShuffleAndLimit(ref list, 20);
            Assert.Equal(10, list.Length);
        }

        [Fact]
        public void StringHelpers()
        {
            Assert.True(((string)null).IsNullOrWhiteSpace());
            Assert.True(" \t".IsNullOrWhiteSpace());
            Assert.False(" a".IsNullOrWhiteSpace());
            // RemoveStrings strips each given substring and returns the input when none are given;
            // FillerString pads on the left by default and never truncates; TrimString defaults to
            // whitespace and returns "" for null; Same is case-sensitive unless passed true.
            Assert.Equal("abc", StringExtension.RemoveStrings("a--b_c", "--", "_"));
            Assert.Equal("a-b", StringExtension.RemoveStrings("a-b"));
            Assert.Equal("abc", StringExtension.RemoveChars("a-b_c-", '-', '_'));
            Assert.Equal("007", StringExtension.FillerString("7", 3, '0'));
            Assert.Equal("7  ", StringExtension.FillerString("7", 3, ' ', false));
            Assert.Equal("1234", StringExtension.FillerString("1234", 3));
            Assert.Equal("  ", StringExtension.FillerString(null, 2));
            Assert.Equal("a", StringExtension.TrimString("xxax", 'x'));
            Assert.Equal("a", StringExtension.TrimString(" a "));
            Assert.Equal("", StringExtension.TrimString(null));
            Assert.Equal(0, StringExtension.CompareOrdinalIgnoreCase("abc", "ABC"));
            Assert.True(StringExtension.CompareOrdinalIgnoreCase("a", "B") < 0);
            Assert.False("a".Same("A"));
            Assert.True("a".Same("A", true));
            Assert.True("a".Same("a"));
        }

        [Fact]
        public void DirectoryCopierCopiesTheTree()
        {
            var source = NewDir();
            Write(source, "a.txt", "new");
            Write(source, Path.Combine("sub", "deep", "b.txt"), "b");
            var target = NewDir();
            Write(target, "a.txt", "old");
            Write(target, "own.txt", "own");

            // CopyTo overwrites files of the same name, creates nested folders and keeps
            // target-only files; a missing source throws FileNotFoundException.
            new DirectoryCopier(source).CopyTo(target);
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(target, "sub", "deep", "b.txt")));
            Assert.True(File.Exists(Path.Combine(target, "own.txt")));
            Assert.Throws<FileNotFoundException>(() => new DirectoryCopier(Path.Combine(source, "none")).CopyTo(target));
        }

        [Fact]
        public void DirectoryHelperJobs()
        {
            var dir = NewDir();
            // Creates and returns the folder of the file path; a repeat returns the same folder,
            // and a bare file name gives null.
            var created = DirectoryHelper.CreateDirectoryFromFilePath(Path.Combine(dir, "a", "b", "f.txt"));
            Assert.True(created.Exists);
            Assert.Equal(Path.Combine(dir, "a", "b"), created.FullName);
            Assert.Equal(created.FullName, DirectoryHelper.CreateDirectoryFromFilePath(Path.Combine(dir, "a", "b", "g.txt")).FullName);
            Assert.Null(DirectoryHelper.CreateDirectoryFromFilePath("f.txt"));

            // IsEmpty is true for an empty folder and for a missing or null path, and false when
            // the folder holds only a subfolder.
            Assert.True(DirectoryHelper.IsEmpty(created.FullName));
            Assert.False(DirectoryHelper.IsEmpty(Path.Combine(dir, "a")));
            Assert.True(DirectoryHelper.IsEmpty(Path.Combine(dir, "none")));
            Assert.True(DirectoryHelper.IsEmpty(null));

            // Every trailing separator of either kind is removed, and null passes through.
            Assert.Equal("a/b", DirectoryHelper.CleanLastPathSeparator("a/b//"));
            Assert.Equal(@"a\b", DirectoryHelper.CleanLastPathSeparator(@"a\b\"));
            Assert.Null(DirectoryHelper.CleanLastPathSeparator(null));

            var one = Write(dir, "1.txt", "same");
            var two = Write(dir, "2.txt", "same");
            var other = Write(dir, "3.txt", "sane");
            var longer = Write(dir, "4.txt", "same!");
            // IsSameFile compares contents: one differing byte or a different length gives false,
            // as does a missing or empty path instead of throwing.
            Assert.True(DirectoryHelper.IsSameFile(one, two));
            Assert.False(DirectoryHelper.IsSameFile(one, other));
            Assert.False(DirectoryHelper.IsSameFile(one, longer));
            Assert.False(DirectoryHelper.IsSameFile(one, Path.Combine(dir, "none")));
            Assert.False(DirectoryHelper.IsSameFile(one, ""));
        }

        [Fact]
        public void HashCodeOfFileStreamAndBytesAgree()
        {
            var bytes = Encoding.UTF8.GetBytes("hash me");
            var path = Path.Combine(NewDir(), "h.bin");
            File.WriteAllBytes(path, bytes);
            // The default algorithm agrees with MD5 for a path, a stream and bytes; setting
            // Algorithm to SHA1 changes the result.
            var md5 = MD5.Create().ComputeHash(bytes);
            using (var creater = new HashCodeCreater())
            {
                Assert.Equal(md5, creater.GetHashCode(path));
                Assert.Equal(md5, creater.GetHashCode(new MemoryStream(bytes)));
                Assert.True(HashCodeCreater.IsSameHashCode(md5, creater.GetHashCode(bytes)));
                Assert.False(HashCodeCreater.IsSameHashCode(md5, creater.GetHashCode(new byte[1])));
                creater.Algorithm = SHA1.Create();
                Assert.False(HashCodeCreater.IsSameHashCode(md5, creater.GetHashCode(bytes)));
            }

            // The caller's own algorithm is cleared only with AutoCloseHashAlgorithm.
            var own = SHA1.Create();
            new HashCodeCreater { Algorithm = own }.Dispose();
            Assert.Equal(SHA1.Create().ComputeHash(bytes), own.ComputeHash(bytes));
            new HashCodeCreater { Algorithm = own, AutoCloseHashAlgorithm = true }.Dispose();
            Assert.Throws<ObjectDisposedException>(() => own.ComputeHash(bytes));
        }

        [Fact]
        public void ContentNodesComeFromTheDirectory()
        {
            var dir = NewDir();
            Write(dir, "a.html", "");
            Write(dir, "b c.txt", "");
            Write(dir, Path.Combine("sub", "d.html"), "");

            // With a null prefix only top-level files are loaded, Path is the file name and Name
            // drops the extension.
            var all = ContentNode.LoadNodesFromDirectory(dir, null).OrderBy(n => n.Path).ToArray();
            Assert.Equal(new[] { "a.html", "b c.txt" }, all.Select(n => n.Path));
            Assert.Equal(new[] { "a", "b c" }, all.Select(n => n.Name));

            // Each pattern is searched separately, so a file matching both appears twice, and the
            // prefix is combined into Path.
            var html = ContentNode.LoadNodesFromDirectory(Path.Combine(dir, "sub"), "docs", "*.html", "*.htm*");
            Assert.Equal(new[] { Path.Combine("docs", "d.html"), Path.Combine("docs", "d.html") }, html.Select(n => n.Path));

            var root = new ContentNode("root", "");
            // LoadFromDirectory appends to Nods, so loading twice duplicates the node.
            root.LoadFromDirectory(dir, "", "*.txt");
            root.LoadFromDirectory(dir, "", "*.txt");
            Assert.Equal(new[] { "b c", "b c" }, root.Nods.Select(n => n.Name));
        }
    }
}
