/*
 * Exercises the logging helpers: configuring log4net from an embedded resource or a file, writing
 * events at each level, reading the written file back through LogParser, pruning old log files,
 * routing unhandled UI-thread exceptions to a callback, and raising logging events from classes
 * derived from NormalLogginger. Tests that write logs get a fresh temp folder from
 * MiscHelperTests.NewDir and then parse the file the rolling appender produced, so the configure,
 * write and read steps must run in that order. Parsed records are checked by index, so the
 * expected order follows the order of the WriteLog calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using log4net;
using X.CommLib.Logs;
using X.CommLib.Threader;
using Xunit;

namespace X.CommLib.Tests
{
    public class LogTests
    {
        /// <summary>
        /// Opens with FileShare.ReadWrite because the log4net file appender can still hold the log
        /// open for writing, and a read that refuses to share would fail.
        /// </summary>
        static string Read(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }

        [Fact]
        public void ResourceConfigWithLogPathWritesEachTypeAtItsLevel()
        {
            var dir = MiscHelperTests.NewDir();
            // The log path is set before configuring because the resource config refers to it as
            // %property{LogPath}, as the file-based test shows by replacing that text; the
            // assertion below checks the appender resolved to dir\app.log.
            LogHelper.SetLogPath(dir);
            LogHelper.ConfigureLog4Net(typeof(LogTests), "LogTests.config");
            var path = LogHelper.GetRollingFileAppenderFilePath();
            Assert.Equal(Path.Combine(dir, "app.log"), path);

            // An unnamed thread, so that the log's [%thread] is a number as LogParser reads it.
            var writer = new Thread(() =>
            {
                var types = (LoggingType[])Enum.GetValues(typeof(LoggingType));
                // One event per LoggingType value, in enum order, through a logger named after
                // this class; the expected list below shows that the Log value is written at Info
                // level.
                LogHelper.WriteLog(LogManager.GetLogger(typeof(LogTests)),
                    types.Select(t => new LoggingEventArgs(t, "m" + t)).ToArray());
                object sender = null;
                // With a null sender the writer falls back to LogHelper and the level to Info;
                // with a string sender and an exception the writer is the sender's type name,
                // String, the level is Error, and the exception text is appended to the message.
                LogHelper.WriteLog(sender, "from null");
                LogHelper.WriteLog((object)"text sender", "from string", new InvalidOperationException("bad"));
            });
            writer.Start();
            writer.Join();

            var logs = LogParser.ReadAllLogs(path);
            Assert.Equal(new[] { "Info mLog", "Debug mDebug", "Error mError", "Warn mWarn", "Fatal mFatal" },
                logs.Take(5).Select(l => l.Type + " " + l.Message.Trim()));
            Assert.All(logs.Take(5), l => Assert.Equal("LogTests", l.Writer));
            Assert.Equal("LogHelper Info from null", logs[5].Writer + " " + logs[5].Type + " " + logs[5].Message.Trim());
            Assert.Equal("String", logs[6].Writer);
            Assert.Equal(Log.LogType.Error, logs[6].Type);
            Assert.Contains("InvalidOperationException: bad", logs[6].Message);
            // Exactly seven records: the five level events plus the two sender-based writes.
            Assert.Equal(7, logs.Length);
        }

        [Fact]
        public void FileConfigRecordsAppAndSystemInfo()
        {
            var dir = MiscHelperTests.NewDir();
            var config = Path.Combine(dir, "log.config");
            // Copies the embedded config to disk with the LogPath placeholder replaced by the
            // folder, so the file overload works without the property being set.
            using (var stream = typeof(LogTests).Assembly.GetManifestResourceStream(typeof(LogTests), "LogTests.config"))
                File.WriteAllText(config, new StreamReader(stream).ReadToEnd().Replace("%property{LogPath}", dir));
            LogHelper.ConfigureLog4Net(config);
            var log = LogManager.GetLogger("info");
            LogHelper.RecodeAppInfo(log);
            LogHelper.RecodeSystemInfo(log);

            var text = Read(Path.Combine(dir, "app.log"));
            // Each entry is expected as the logger name "info", the level INFO and then the title;
            // some titles also carry the value they must record.
            foreach (var title in new[] { "标题：", "版本：", "平台版本：" + Environment.Version, "操作系统：", "浏览器版本：",
                                          "管理员身份：", "64位操作系统：" + Environment.Is64BitOperatingSystem,
                                          "程序基路径：" + AppDomain.CurrentDomain.BaseDirectory, "当前路径：" })
                Assert.Contains("info INFO " + title, text);
        }

        [Fact]
        public void MissingResourceIsRefused()
        {
            // A resource name that is not embedded is reported as FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => LogHelper.ConfigureLog4Net(typeof(LogTests), "none.config"));
        }

        [Fact]
        public void DeleteLogFilesKeepsTheLastNames()
        {
            var dir = MiscHelperTests.NewDir();
            // Twenty dated files, 2020-01-10 through 2020-01-29, plus a .txt file that must
            // survive.
            for (int i = 10; i < 30; i++)
                File.WriteAllText(Path.Combine(dir, "2020-01-" + i + ".log"), "");
            File.WriteAllText(Path.Combine(dir, "2000.txt"), "");

            // With the default keep count 5 of the 20 go: the names that sort first, 10 to 14, are
            // deleted and 15 remain, the earliest being 2020-01-15; the .txt file shows only *.log
            // files are candidates.
            Assert.Equal(5, LogHelper.DeleteLogFiles(dir));
            var left = Directory.GetFiles(dir, "*.log").Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.Equal(15, left.Length);
            Assert.Equal("2020-01-15.log", left[0]);
            Assert.True(File.Exists(Path.Combine(dir, "2000.txt")));

            // Keeping 16 when 15 exist deletes nothing, and a missing folder or a whitespace path
            // returns 0 instead of throwing.
            Assert.Equal(0, LogHelper.DeleteLogFiles(dir, 16));
            Assert.Equal(0, LogHelper.DeleteLogFiles(Path.Combine(dir, "none")));
            Assert.Equal(0, LogHelper.DeleteLogFiles(" "));
        }

        [Fact]
        public void UnknownErrorOnMessageLoopReachesHandler()
        {
            string title = null, report = null;
            Exception error = null;
            var ui = new Thread(() =>
            {
                // Registered on the UI thread before Application.Run; other exceptions are
                // ignored, and for the paint failure the handler stores title, report and
                // exception, then ends the message loop so Join can return.
                LogHelper.ProcessUnknowError((t, sender, msg, e) =>
                {
                    if (e == null || e.Message != "paint failed") return;
                    title = t;
                    report = msg;
                    error = e;
                    Application.ExitThread();
                });
                var form = new Form();
                form.Paint += (s, e) => { throw new InvalidOperationException("paint failed"); };
                Application.Run(form);
            });
            // Forms need an STA thread; the 20-second Join fails the test instead of hanging when
            // the handler never fires.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(TimeSpan.FromSeconds(20)));

            Assert.Equal("线程中发生未处理的异常", title);
            Assert.IsType<InvalidOperationException>(error);
            Assert.Contains("错误类型：System.InvalidOperationException", report);
            Assert.Contains("错误内容：" + Environment.NewLine + "System.InvalidOperationException: paint failed", report);
        }

        /// <summary>
        /// Parses as two records: the header line without a timestamp is skipped, and the indented
        /// line and the blank line after the first record belong to its message.
        /// </summary>
        const string LogText =
            "header line\n" +
            "2021-03-04 05:06:07,089 [12] Worker INFO 开始 first\n" +
            "  detail one\n" +
            "\n" +
            "2021-03-04 05:06:08,000 [3] Other ERROR 失败\n";

        [Theory]
        [InlineData("utf-8", true, false)]
        [InlineData("utf-8", false, false)]
        [InlineData("utf-16", true, false)]
        [InlineData("gb2312", false, false)]
        [InlineData("utf-16BE", false, true)]
        public void ParserReadsRecordsInTheFileEncoding(string name, bool bom, bool given)
        {
            // Every case writes the same text in one encoding, with or without a BOM; only the
            // utf-16BE case passes the encoding, the others rely on the parser finding it.
            var encoding = Encoding.GetEncoding(name);
            var path = Path.Combine(MiscHelperTests.NewDir(), "a.log");
            var bytes = encoding.GetBytes(LogText);
            File.WriteAllBytes(path, bom ? encoding.GetPreamble().Concat(bytes).ToArray() : bytes);

            var logs = LogParser.ReadAllLogs(path, given ? encoding : null);

            Assert.Equal(2, logs.Length);
            // The ",089" part is read as 89 milliseconds.
            Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7, 89), logs[0].Date);
            Assert.Equal(12, logs[0].Thread);
            Assert.Equal("Worker", logs[0].Writer);
            Assert.Equal(Log.LogType.Info, logs[0].Type);
            // Continuation lines are joined with Environment.NewLine; the first message keeps the
            // blank line and ends with a newline, while the last record's message has none.
            Assert.Equal(string.Join(Environment.NewLine, "开始 first", "  detail one", "", ""), logs[0].Message);
            Assert.Equal(Log.LogType.Error, logs[1].Type);
            Assert.Equal("失败", logs[1].Message);
        }

        /// <summary>
        /// Exposes the protected instance PostLoggingMessage so the test can raise events with this
        /// object as sender.
        /// </summary>
        class Posted : NormalLogginger
        {
            public void Post(string msg, Exception e = null) { PostLoggingMessage(msg, e); }
        }

        [Fact]
        public void LoggingEventsComeFromTheDerivedClass()
        {
            var events = new List<Tuple<object, LoggingEventArgs>>();
            var helper = new TaskWorkHelper();
            helper.OnLogginEvent += (s, e) => { lock (events) events.Add(Tuple.Create(s, e)); };
            int calls = 0;
            // The work waits up to five seconds for the first event; the check throws only on its
            // first call, so exactly one Error event is raised, with the helper itself as sender.
            helper.RunTaskWorks(t => SpinWait.SpinUntil(() => { lock (events) return events.Count > 0; }, 5000), 1, 1,
                () => { if (calls++ == 0) throw new InvalidOperationException("check failed"); return true; });
            Assert.Same(helper, events.Single().Item1);
            Assert.Equal(LoggingType.Error, events[0].Item2.Type);
            Assert.Equal("后台监视线程发生错误，check failed", events[0].Item2.Message);

            var posted = new Posted();
            posted.OnLogginEvent += (s, e) => events.Add(Tuple.Create(s, e));
            posted.Post("plain");
            // The static overload with a null handler does nothing, so only "plain" and "static"
            // follow; a message with an exception is typed Error, one without it Log.
            NormalLogginger.PostLoggingMessage(null, this, "nobody listens");
            LoggingEventHandler handler = (s, e) => events.Add(Tuple.Create(s, e));
            NormalLogginger.PostLoggingMessage(handler, this, "static", new Exception("x"));
            Assert.Equal(new[] { "Log plain", "Error static" }, events.Skip(1).Select(e => e.Item2.Type + " " + e.Item2.Message));
            Assert.Same(posted, events[1].Item1);
            Assert.Same(this, events[2].Item1);
        }
    }
}
