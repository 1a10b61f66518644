namespace X.CommLib.Threader
{
    /// <summary>
    /// 记录日志时的委托
    /// </summary>
    /// <param name="sender">事件发送者</param>
    /// <param name="e">日志信息</param>
    public delegate void LoggingEventHandler(object sender, LoggingEventArgs e);
}
