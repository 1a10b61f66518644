using X.CommLib.Threader;

namespace X.CommLib.Logs
{
    /// <summary>
    /// 该接口用于定义一个可以输出日志
    /// </summary>
    public interface IWorkLoggingInterface
    {
        /// <summary>
        /// 记录日志产生的事件
        /// </summary>
        event LoggingEventHandler OnLogginEvent;
    }
}
