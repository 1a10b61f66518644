using System;

namespace X.CommLib.Logs
{
    /// <summary>
    /// 日志记录；
    /// </summary>
    public class Log
    {
        public DateTime Date { get; set; }

        public int Thread { get; set; }

        public LogType Type { get; set; }

        public string Writer { get; set; }

        public string Message { get; set; }


        public override string ToString()
        {
            var detailOut = new Miscellaneous.ObjectDetailOutput(this);
            return detailOut.ToString(new string[0]);
        }

        public void AttachMessage(string msg)
        {
            // Appends msg on a new line. A null Message gives a leading newline, since Format
            // renders null as empty.
            Message = string.Format("{0}{1}{2}", Message, Environment.NewLine, msg);
        }

        public static LogType ParseLogType(string value)
        {
            // Matching ignores case. Enum.Parse throws for names that are not in LogType.
            return (LogType) Enum.Parse(typeof (LogType), value, true);
        }

        #region Nested type: LogType

        public enum LogType
        {
            Info,
            //记录提示信息

            Error,
            //记录普通错误信息

            Debug,
            //记录调试信息

            Warn,
            //记录警示信息

            Fatal //致命的
        }

        #endregion
    }
}
