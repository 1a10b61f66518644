using System;
using System.IO;

namespace X.CommLib.AssemblyLoaders
{
    public static class AssemblyResource
    {
        /// <summary>
        /// 读取与类型同一命名空间下的嵌入资源, 没有时返回null
        /// </summary>
        public static Stream LoadAssemblyStream(Type type, string fileName)
        {
            return type.Assembly.GetManifestResourceStream(type, fileName);
        }
    }
}
