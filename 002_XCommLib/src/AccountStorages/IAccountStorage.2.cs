namespace X.CommLib.AccountStorages
{
    /// <summary>
    /// 帐号保存
    /// </summary>
    public interface IAccountStorage
    {
        /// <summary>
        /// 帐号
        /// </summary>
        string Account { get; set; }
        /// <summary>
        /// 密码
        /// </summary>
        string Pass { get; set; }
        /// <summary>
        /// 是否记住密码
        /// </summary>
        bool SavePass { get; set; }
        /// <summary>
        /// 是否记住帐号
        /// </summary>
        bool SaveAccount { get; set; }
        /// <summary>
        /// 保存帐号
        /// </summary>
        void Save();
    }
}
