namespace X.CommLib.AccountStorages
{
    /// <summary>
    /// 帐号保存
    /// </summary>
    public interface IAccountStorage
    {
        /// <summary>
        /// get and set account
        /// </summary>
        string Account { get; set; }
        /// <summary>
        /// get and set pass
        /// </summary>
        string Pass { get; set; }
        /// <summary>
        /// 密码加密后保存
        /// </summary>
        bool SavePass { get; set; }
        /// <summary>
        /// 保存账号
        /// </summary>
        bool SaveAccount { get; set; }
        /// <summary>
        /// 保存帐号
        /// </summary>
        void Save();
    }


    public class VirtualAccountStorage : IAccountStorage
    {
        public VirtualAccountStorage(string account = "", string pass = "")
        {
            Account = account;
            Pass = pass;
            // SaveAccount is left at its default of false.
            SavePass = false;
        }

        #region IAccountStorage 成员

        public string Account { get; set; }

        public string Pass { get; set; }

        public bool SavePass { get; set; }

        #endregion

        #region IAccountStorage 成员


        public bool SaveAccount { get; set; }

        #endregion

        #region IAccountStorage 成员

        /// <summary>
        /// Intentionally does nothing, so callers can save without checking the storage kind.
        /// </summary>
        public void Save()
        {
        }

        #endregion
    }
}
