namespace X.CommLib.Threader
{
    /// <summary>
    /// 日志类型
    /// </summary>
    public enum LoggingType
    {
        /// <summary>
        /// 日志信息
        /// </summary>
        [System.ComponentModel.Description("日志")]
        Log,
        /// <summary>
        /// 调式信息
        /// </summary>
        [System.ComponentModel.Description("调试")]
        Debug,
        /// <summary>
        /// 错误信息
        /// </summary>
        [System.ComponentModel.Description("错误")]
        Error,
        /// <summary>
        /// 警告信息
        /// </summary>
        [System.ComponentModel.Description("警告")]
        Warn,
        /// <summary>
        /// 致命错误信息
        /// </summary>
        [System.ComponentModel.Description("致命错误")]
        Fatal,
        /// <summary>
        /// 展示信息
        /// </summary>
        [System.ComponentModel.Description("展示")]
        Display,
    }
}
