/*
 * Parses a log4net-style text log into Log objects. The whole file is read into memory at
 * construction, using the given encoding or one detected from the file. The parser then enumerates
 * itself: each MoveNext skips lines until one matches the header pattern, builds a Log from it,
 * and attaches the following non-header lines as extra message text. GetEnumerator returns this
 * same instance, so a second foreach continues from the shared cursor, which is already at the
 * end, and yields nothing unless Reset is called first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using X.CommLib.Office;

namespace X.CommLib.Logs
{
    /// <summary>
    /// 日志读取器
    /// </summary>
    public class LogParser : IEnumerable<Log>, IEnumerator<Log>
    {
        #region Fields

        /// <summary>
        /// A header is a timestamp of the form yyyy-MM-dd HH:mm:ss,fff, a numeric thread id in
        /// brackets, a single word for the writer and one for the level, then the message. Writers
        /// containing dots or other non-word characters do not match, so such lines count as
        /// continuation text.
        /// </summary>
        private static readonly Regex LogRegex =
            new Regex(
                @"(?<time>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2},\d{3}) \[(?<thread>\d+)\] (?<class>\w+) (?<type>\w+) (?<msg>.*)");

        #endregion

        #region Constructors

        public LogParser(string logPath, Encoding encoding = null)
        {
            // All lines are loaded up front, so the file is not held open while enumerating.
            _lines = File.ReadAllLines(logPath, GetFileEncoding(logPath, encoding));

            Reset();
        }

        #endregion

        #region Properties

        #endregion

        #region Interface Implementations

        public IEnumerator<Log> GetEnumerator()
        {
            return this;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region Methods

        private static void Test()
        {
            Log[] logs = ReadAllLogs(@"C:\Users\zenravex\Desktop\BradeNia Log Parse\winxp 日志.log");

            foreach (Log log in logs)
            {
            }
        }

        private readonly string[] _lines;
        /// <summary>
        /// Starts at -1 because ReadLine increments before it reads, so the first read returns
        /// index 0.
        /// </summary>
        private int _linePostion = -1;

        /// <summary>
        /// Collects every entry into an array, so the parser's single cursor is used only once.
        /// </summary>
        public static Log[] ReadAllLogs(string logPath, Encoding encoding = null)
        {
            var list = new List<Log>();
            using (var parser = new LogParser(logPath, encoding))
            {
                foreach (Log log in parser)
                {
                    list.Add(log);
                }
            }

            return list.ToArray();
        }

        #endregion

        #region IDisposable 成员

        public void Close()
        {
            Dispose();
        }

        #endregion

        #region IEnumerable<Log> Members

        /// <summary>
        /// The parser holds no unmanaged resources; Dispose(bool) does nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        #endregion

        #region IEnumerable<Log> 成员

        public Log Current { get; private set; }

        #endregion

        #region IEnumerable<Log> 成员

        object System.Collections.IEnumerator.Current
        {
            get { return Current; }
        }

        #endregion

        #region IEnumerator<Log> 成员

        /// <summary>
        /// A null result from ReadNextLog marks the end of the lines.
        /// </summary>
        public bool MoveNext()
        {
            Current = ReadNextLog();
            return Current != null;
        }

        #endregion

        #region IEnumerator<Log> 成员

        public void Reset()
        {
            _linePostion = -1;
        }

        #endregion

        #region 非公共方法

        private Log ReadNextLog()
        {
            string line;
            do
            {
                // Lines before the first header, and stray lines between entries, are discarded
                // here.
                line = ReadLine();
                if (line == null)
                    return null;
            } while (!IsLogLine(line));


            Log log = CreateLog(line);

            string message = ReadMoreMessage();
            if (!string.IsNullOrEmpty(message))
                log.AttachMessage(message);

            return log;
        }

        private string ReadLine()
        {
            _linePostion++;
            return _linePostion >= _lines.Length ? null : _lines[_linePostion];
        }

        private static Log CreateLog(string line)
        {
            Match m = LogRegex.Match(line);
            if (!m.Success)
                throw new FormatException(string.Format("非日志内容：{0}", line));

            var timeStr = m.Groups["time"].Value;
            var date = DateTime.ParseExact(timeStr, "yyyy-MM-dd HH:mm:ss,fff", CultureInfo.InvariantCulture);
            var thread = int.Parse(m.Groups["thread"].Value);
            var writer = m.Groups["class"].Value;
            var type = Log.ParseLogType(m.Groups["type"].Value);
            var msg = m.Groups["msg"].Value;
            return new Log
                          {
                              Date = date,
                              Thread = thread,
                              Writer = writer,
                              Type = type,
                              Message = msg
                          };
        }

        /// <summary>
        /// Reads ahead, appending each line with a newline, until it reaches a header or the end.
        /// It then restores the cursor to just before that line so the next ReadNextLog starts on
        /// it. With the lines [H1, a, b, H2], after H1 it reads a and b, sees H2, sets the cursor
        /// back to b and returns "a" and "b" on two lines.
        /// </summary>
        private string ReadMoreMessage()
        {
            var sb = new StringBuilder();
            for (;;)
            {
                int line = _linePostion;
                var next = ReadLine();

                if (next == null || IsLogLine(next))
                {
                    _linePostion = line;
                    return sb.ToString();
                }

                sb.AppendLine(next);
            }
        }

        private bool IsLogLine(string line)
        {
            // Empty lines are never headers, so they are kept as continuation text.
            if (string.IsNullOrEmpty(line))
                return false;

            return LogRegex.IsMatch(line);
        }

        /// <summary>
        /// An explicit encoding wins; otherwise FileCharsetDetector chooses one from the file
        /// itself.
        /// </summary>
        private static Encoding GetFileEncoding(string logPath, Encoding encoding)
        {
            if (encoding != null)
                return encoding;

            var detector = new FileCharsetDetector();
            return detector.GetFileCharset(logPath);
        }

        ~LogParser()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion
    }
}
