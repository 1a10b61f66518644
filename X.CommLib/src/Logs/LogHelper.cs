/*
 * Wraps log4net in static helpers. Configuration can come from a file, an embedded resource, or
 * the default application config after a path property is set. Old .log files can be pruned down
 * to a kept count. Unhandled-exception events can be routed to a formatter that builds a text
 * report and passes it to a callback. Batches of LoggingEventArgs are written to an ILog, with
 * each entry sent to the method for its level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using log4net;
using log4net.Appender;
using log4net.Config;
using X.CommLib.AssemblyLoaders;
using X.CommLib.Miscellaneous;
using X.CommLib.Threader;

namespace X.CommLib.Logs
{
    /// <summary>
    /// 日志相关工具
    /// </summary>
    public class LogHelper
    {
        #region Methods

        /// <summary>
        /// Keeps keepFileNumber files and deletes the rest, returning how many were deleted. For
        /// example, with 20 files and a keep count of 15, the first 5 in sorted order are deleted
        /// and 5 is returned. Exactly 15 files deletes nothing and returns 0, and a keep count of 0
        /// deletes every .log file.
        /// </summary>
        public static int DeleteLogFiles(string directory, int keepFileNumber = 15)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                return 0;

            string[] files = Directory.GetFiles(directory, "*.log");

            if (files.Length < keepFileNumber)
                return 0;

            // After the ascending sort, the files whose full paths compare lowest come first, and
            // those are the ones chosen for deletion.
            Array.Sort(files);

            // Truncating to Length - keepFileNumber leaves only the leading entries, which are the
            // ones to delete; the kept files are the tail that was cut off.
            Array.Resize(ref files, files.Length - keepFileNumber);

            Array.ForEach(files, File.Delete);

            return files.Length;
        }

        /// <summary>
        /// 应用log4net的配置，使它可以写日志
        /// </summary>
        public static ICollection ConfigureLog4Net(string config)
        {
            // Returns the collection that XmlConfigurator.Configure gives back for this
            // configuration run.
            return XmlConfigurator.Configure(new FileInfo(config));
        }

        /// <summary>
        /// 应用log4net的配置，使它可以写日志
        /// </summary>
        public static ICollection ConfigureLog4Net(Type type, string fileName)
        {
            // A null stream means AssemblyResource found no resource for this type and name. The
            // using block releases the stream once log4net has read it.
            using (Stream stream = AssemblyResource.LoadAssemblyStream(type, fileName))
            {
                if (stream == null)
                    throw new FileNotFoundException(string.Format("{0}附近没有找到资源文件 {1}", type, fileName));
                return XmlConfigurator.Configure(stream);
            }
        }

        /// <summary>
        /// Returns the File of the first RollingFileAppender in the default repository that has a
        /// non-empty path, in GetAppenders order, or null if there is none.
        /// </summary>
        public static string GetRollingFileAppenderFilePath()
        {
            foreach (var appender in LogManager.GetRepository().GetAppenders())
            {
                var roll = appender as RollingFileAppender;
                if (roll != null && !string.IsNullOrEmpty(roll.File))
                    return roll.File;
            }
            return null;
        }

        /// <summary>
        /// 处理未知错误，并使用log4net记录之
        /// </summary>
        /// <param name="log"></param>
        public static void ProcessUnknowError(ILog log = null)
        {
            // Each unhandled error is recorded through RecodeUnknowError, using the given log or,
            // when it is null, a logger taken from the sender's type.
            ProcessUnknowError((title, sender, msg, error) => RecodeUnknowError(title, sender, msg, error, log));
        }

        /// <summary>
        /// Every call adds another pair of handlers, so calling this twice reports each unhandled
        /// error twice.
        /// </summary>
        public static void ProcessUnknowError(ProcessUnknowErrorFuncHandler func)
        {
            Application.ThreadException += (sender, e) => ProcessUnknowError("线程中发生未处理的异常", sender, e.Exception, func);

            // ExceptionObject is typed as object and need not be an Exception; the private
            // overload handles both cases.
            AppDomain.CurrentDomain.UnhandledException +=
                (sender, e) => ProcessUnknowError("域中发生未处理的异常", sender, e.ExceptionObject, func);
        }

        /// <summary>
        /// 使用log4net记录常规的程序基本信息
        /// </summary>
        /// <param name="log"></param>
        public static void RecodeAppInfo(ILog log)
        {
            ProductAppInfo appInfo = new ProductAppInfo();
            log.Info("标题：" + appInfo.AssemblyTitle);
            log.Info("版本：" + appInfo.FileVersion);
        }

        /// <summary>
        /// 使用log4net记录关于当前软件的系统信息
        /// </summary>
        public static void RecodeSystemInfo(ILog log)
        {
            log.Info("平台版本：" + Environment.Version);
            log.Info("操作系统：" + Environment.OSVersion.VersionString);
            log.Info("浏览器版本：" + GetSystemInfo.GetIeVersion());
            log.Info("管理员身份：" + GetSystemInfo.IsAdministrator());
            log.Info("64位操作系统：" + GetSystemInfo.Is64BitSystem());
            log.Info("程序基路径：" + AppDomain.CurrentDomain.BaseDirectory);
            log.Info("当前路径：" + Directory.GetCurrentDirectory());
        }

        /// <summary>
        /// Falls back to a logger named after the sender's runtime type, or after LogHelper when
        /// the sender is null. Only msg and the exception are written.
        /// </summary>
        public static void RecodeUnknowError(string title, object sender, string msg, Exception error, ILog log = null)
        {
            if (log == null)
                log = LogManager.GetLogger(sender != null ? sender.GetType() : typeof(LogHelper));

            if (error != null)
                log.Error(msg, error);
            else
                log.Error(msg);
        }

        /// <summary>
        /// 设置一个配置器，用于在运行程序中动态设置 log4net 的日志文件存放路径
        /// </summary>
        /// <param name="logFilePart"></param>
        /// <param name="pathPropertiyName"></param>
        public static void SetLogPath(string logFilePart, string pathPropertiyName = "LogPath")
        {
            // The property must be set before Configure reads the application config, so that
            // appender settings referring to this property resolve to the given path.
            GlobalContext.Properties[pathPropertiyName] = logFilePart; // 设置路径动态化
            XmlConfigurator.Configure();
        }

        /// <summary>
        /// 写日志
        /// </summary>
        /// <param name="sender">
        /// 写日志的类。
        /// 如果传入的不是 log4net.ILog 类型时，会使用传入参数的类型获得 log4net.ILog 类型的实例
        /// </param>
        /// <param name="message">写日志的消息</param>
        /// <param name="exception">日志附带的异常</param>
        public static void WriteLog(object sender, string message, Exception exception = null)
        {
            WriteLog(sender, new LoggingEventArgs(message, exception));
        }

        /// <summary>
        /// 写日志
        /// </summary>
        /// <param name="logWriter">写日志的类</param>
        /// <param name="message">写日志的消息</param>
        /// <param name="exception">日志附带的异常</param>
        public static void WriteLog(ILog logWriter, string message, Exception exception = null)
        {
            WriteLog(logWriter, new LoggingEventArgs(message, exception));
        }

        /// <summary>
        /// 写日志
        /// </summary>
        /// <param name="logWriter">写日志的类</param>
        /// <param name="logs">日志信息</param>
        public static void WriteLog(object logWriter, params LoggingEventArgs[] logs)
        {
            // An ILog is used as it is, null maps to the LogHelper logger, and any other object
            // maps to a logger named after its runtime type.
            ILog writer = logWriter as ILog ??
                          (logWriter == null ? LogManager.GetLogger(typeof (LogHelper)) : LogManager.GetLogger(logWriter.GetType()));
            WriteLog(writer, logs);
        }

        /// <summary>
        /// 写日志
        /// </summary>
        /// <param name="logWriter">写日志的类</param>
        /// <param name="logs">日志信息</param>
        public static void WriteLog(ILog logWriter, params LoggingEventArgs[] logs)
        {
            // Entries are written in array order, each through the ILog method that matches its
            // Type; any type not listed goes to Info.
            foreach (LoggingEventArgs log in logs)
            {
                LogWriteFunc func;
                switch (log.Type)
                {
                    case LoggingType.Debug:
                        func = logWriter.Debug;
                        break;
                    case LoggingType.Error:
                        func = logWriter.Error;
                        break;
                    case LoggingType.Warn:
                        func = logWriter.Warn;
                        break;
                    case LoggingType.Fatal:
                        func = logWriter.Fatal;
                        break;
                    case LoggingType.Display:
                        // Display entries are skipped, so this method never writes them.
                        func = null;
                        break;
                    default:
                        func = logWriter.Info;
                        break;
                }

                if (func != null)
                    func(log.Message, log.Error);
            }
        }

        /// <summary>
        /// Builds a multi-line report of the sender, the sender's type, the error's type and its
        /// content. An Exception contributes its full ToString with the stack trace; any other
        /// object is formatted as text. The report and the Exception are then passed to func, with
        /// null in place of the Exception when the error is not one. A null func means the report
        /// is built and then dropped.
        /// </summary>
        private static void ProcessUnknowError(string title, object sender, object error,
                                               ProcessUnknowErrorFuncHandler func)
        {
            var result = new StringBuilder();

            result.AppendLine(string.Format("错误发送者：{0}", sender));
            result.AppendLine(string.Format("错误发送者类型：{0}", sender != null ? sender.GetType() : null));

            result.AppendLine(string.Format("错误类型：{0}", error != null ? error.GetType() : null));

            var e = error as Exception;
            result.AppendLine(string.Format("错误内容：{0}{1}", Environment.NewLine, e != null ? e.ToString() : string.Format("{0}", error)));

            if (func != null)
                func(title, sender, result.ToString(), e);
        }

        #endregion

        #region Nested

        /// <summary>
        /// Matches the (object, Exception) overloads of ILog.Debug, Info, Warn, Error and Fatal, so
        /// those method groups can be assigned to one variable.
        /// </summary>
        private delegate void LogWriteFunc(object message, Exception error);

        public delegate void ProcessUnknowErrorFuncHandler(string title, object sender, string msg, Exception error);

        #endregion
    }
}
