using System;
using System.Diagnostics;
using System.Reflection;

namespace X.CommLib.Miscellaneous
{
    /// <summary>
    /// 程序集的产品信息; 默认为入口程序集, 没有时为调用者
    /// </summary>
    public class ProductAppInfo
    {
        private readonly Assembly _assembly;

        public ProductAppInfo()
        {
            _assembly = Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();
        }

        public string AssemblyTitle
        {
            get { return GetAttribute<AssemblyTitleAttribute>(a => a.Title); }
        }

        public string AssemblyDescription
        {
            get { return GetAttribute<AssemblyDescriptionAttribute>(a => a.Description); }
        }

        public string AssemblyCompany
        {
            get { return GetAttribute<AssemblyCompanyAttribute>(a => a.Company); }
        }

        public string AssemblyCopyright
        {
            get { return GetAttribute<AssemblyCopyrightAttribute>(a => a.Copyright); }
        }

        public string FileVersion
        {
            get { return FileVersionInfo.GetVersionInfo(_assembly.Location).FileVersion; }
        }

        public string ProductVersion
        {
            get { return FileVersionInfo.GetVersionInfo(_assembly.Location).ProductVersion; }
        }

        public static Version GetFileVersion(string filePath)
        {
            return new Version(FileVersionInfo.GetVersionInfo(filePath).FileVersion);
        }

        private string GetAttribute<T>(Func<T, string> getValue) where T : Attribute
        {
            var attribute = (T)Attribute.GetCustomAttribute(_assembly, typeof(T));
            return attribute == null ? string.Empty : getValue(attribute);
        }
    }
}
