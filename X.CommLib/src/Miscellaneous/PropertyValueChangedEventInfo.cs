namespace X.CommLib.Miscellaneous
{
    /// <summary>
    /// 属性值更变时的委托
    /// </summary>
    /// <param name="sender">事件发送者</param>
    /// <param name="e">事件信息</param>
    public delegate void PropertyValueChangedEventHandler(object sender, PropertyValueChangedEventArgs e);
}

namespace X.CommLib.Miscellaneous
{
    /// <summary>
    /// 属性值更变时的事件信息
    /// </summary>
    public class PropertyValueChangedEventArgs : System.EventArgs
    {
    }
}
