using System.Drawing;
using X.CommLib.AssemblyLoaders;

namespace X.CommLib.Properties
{
    /// <summary>
    /// 嵌入的图标和图片
    /// </summary>
    internal static class Resources
    {
        internal static Icon Console
        {
            get { return new Icon(AssemblyResource.LoadAssemblyStream(typeof(Resources), "Console.ico")); }
        }

        internal static Bitmap Console16
        {
            get { return new Bitmap(AssemblyResource.LoadAssemblyStream(typeof(Resources), "Console16.png")); }
        }

        internal static Bitmap exit16
        {
            get { return new Bitmap(AssemblyResource.LoadAssemblyStream(typeof(Resources), "exit16.png")); }
        }
    }
}
