using log4net;

namespace X.CommLib.Threader
{
    /// <summary>
    /// 线程保存器状态
    /// </summary>
    public enum TaskThreaderState{
        /// <summary>
        /// 运行中
        /// </summary>
        Running,
        /// <summary>
        /// 停止
        /// </summary>
        Stopped
    }

    /// <summary>
    /// 运行状态发生变更时的委派
    /// </summary>
    /// <param name="sender">事件发送者</param>
    /// <param name="e">事件参数</param>
    public delegate void OnTaskThreaderStateChangedEventHandler(object sender, TaskThreaderStateChangedEventArgs e);
}
