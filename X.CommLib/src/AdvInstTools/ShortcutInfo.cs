namespace X.CommLib.AdvInstTools
{
    /// <summary>
    /// 快捷方式的图标
    /// </summary>
    public class ShortcutInfo
    {
        public string IconFile { get; set; }

        public int IconIndex { get; set; }
    }
}
