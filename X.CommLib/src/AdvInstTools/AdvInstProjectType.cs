namespace X.CommLib.AdvInstTools
{
    /// <summary>
    /// 指定项目的类型
    /// </summary>
    public enum AdvInstProjectType
    {
        /// <summary>
        /// 简单
        /// </summary>
        Simple = 0,
        /// <summary>
        /// 专业
        /// </summary>
        Professional = 1,
        /// <summary>
        /// 企业
        /// </summary>
        Enterprise = 2
    }

    /// <summary>
    /// 产品属性
    /// </summary>
    public enum ProductPropertyType
    {
        /// <summary>
        /// 名称
        /// </summary>
        ProductName = 0,
        /// <summary>
        /// 生产厂商
        /// </summary>
        Manufacturer = 1,
        /// <summary>
        /// 指定产品的信息位置
        /// </summary>
        ARPURLINFOABOUT = 2,
        /// <summary>
        /// 指定产品更新资料的位置
        /// </summary>
        ARPURLUPDATEINFO = 3,
        /// <summary>
        /// 指定帮助页面的URL入口
        /// </summary>
        ARPHELPLINK = 4,
        /// <summary>
        /// 指定帮助电话
        /// </summary>
        ARPHELPTELEPHONE = 5,
        /// <summary>
        /// 关联客服
        /// </summary>
        ARPCONTACT = 6,
        /// <summary>
        /// 指定产品信息
        /// </summary>
        ARPCOMMENTS = 7
    }
}
