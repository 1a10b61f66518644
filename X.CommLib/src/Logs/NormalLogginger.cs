/*
 * Routes log messages to subscribers as LoggingEventArgs carrying a LoggingType, text and an
 * optional exception. The static PostLoggingMessage overloads raise whatever handler is passed in.
 * The protected instance overloads funnel down to raising this object's own OnLogginEvent, with
 * this as sender. In both paths an exception makes the type Error and its absence makes it Log,
 * and nothing happens when no handler is attached. ForwardLoggingMessaegCallBackEvent matches the
 * LoggingMessaegCallBack signature, so it can be handed out as that delegate to relay messages
 * through this object's event.
 */
using System;
using X.CommLib.Miscellaneous;
using X.CommLib.Threader;

namespace X.CommLib.Logs
{
    /// <summary>
    /// 可求助于消息机制的日志记录者；通常针对窗体界面.
    /// </summary>
    public abstract class NormalLogginger: IWorkLoggingInterface
    {
        /// <summary>
        /// 输出信息的函数
        /// </summary>
        /// <param name="message">信息内容</param>
        /// <param name="error">相关错误</param>
        public delegate void LoggingMessaegCallBack(string message, Exception error = null);
        public delegate void PostLoggingMessageFunc(object sender, LoggingEventArgs e); 

        /// <summary>
        /// Builds the event args and hands them to the three-argument overload, which performs the
        /// null check.
        /// </summary>
        public static void PostLoggingMessage(LoggingEventHandler eventHandler, object sender, LoggingType loggingType, string msg, Exception error = null)
        {
            PostLoggingMessage(eventHandler, sender, new LoggingEventArgs(loggingType, msg, error));
        }

        public static void PostLoggingMessage(LoggingEventHandler eventHandler, object sender, string msg, Exception error = null)
        {
            // The type follows from the error: none gives Log, otherwise Error.
            PostLoggingMessage(eventHandler, sender, error == null ? LoggingType.Log : LoggingType.Error, msg, error);
        }

        public static void PostLoggingMessage(LoggingEventHandler eventHandler, object sender, LoggingEventArgs e)
        {
            // A null handler means nobody subscribed, so the message is simply dropped.
            if (eventHandler == null) return;
            eventHandler(sender, e);
        }


        /// <summary>
        /// 向父级转投日志
        /// </summary>
        /// <param name="message"></param>
        /// <param name="error"></param>
        protected void ForwardLoggingMessaegCallBackEvent(string message, Exception error = null)
        {
            // Goes through the instance overloads, so subscribers see this object as sender, not
            // the original source of the message.
            this.PostLoggingMessage(message, error);
        }

        #region IWorkLoggingInterface 成员

        ///<summary>
        ///在线程外接收主日志
        ///</summary>
        public event LoggingEventHandler OnLogginEvent;

        protected void PostLoggingMessage(object sender, LoggingEventArgs e)
        {
            var func = OnLogginEvent;// 复制委托副本，以免当没有登记时，调用errorNullException
            if (func == null) return;
            func(sender, e);
        }

        /// <summary>
        /// Lets subclasses post without naming a sender; the sender is always this.
        /// </summary>
        protected void PostLoggingMessage(LoggingEventArgs e)
        {
            PostLoggingMessage(this, e);
        }

        /// <summary>
        /// For example, PostLoggingMessage("done") posts a Log entry with a null error, while
        /// PostLoggingMessage("failed", ex) posts an Error entry carrying ex.
        /// </summary>
        protected void PostLoggingMessage(string message, Exception error = null)
        {
            PostLoggingMessage(error == null ? LoggingType.Log : LoggingType.Error, message, error);
        }

        protected void PostLoggingMessage(LoggingType loggingType, string message, Exception error = null)
        {
            PostLoggingMessage(new LoggingEventArgs(loggingType, message, error));
        }

        #endregion

    }
}
