using System;

namespace X.CommLib.Threader
{
    /// <summary>
    /// 日志事件信息
    /// </summary>
    public class LoggingEventArgs : EventArgs
    {
        public LoggingEventArgs(LoggingType type, string message, Exception error = null)
        {
            Type = type;
            Message = message;
            Error = error;
        }

        /// <summary>
        /// 没有错误时为日志, 否则为错误
        /// </summary>
        public LoggingEventArgs(string message, Exception error = null)
            : this(error == null ? LoggingType.Log : LoggingType.Error, message, error)
        {
        }

        public LoggingType Type { get; private set; }

        public string Message { get; private set; }

        public Exception Error { get; private set; }
    }
}
