using System;
using System.Configuration;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web.Configuration;
using System.Xml.XPath;

using X.CommLib.Miscellaneous;

namespace X.CommLib.Securities
{
    // 机密管理
    public static class SqlConnectionProtector
    {
        public static void Decrypt(string sectionName = "connectionStrings", string configpath = null)
        {
            var cfg = AppConfigReader.LoadConfiguration(configpath);
            var section = cfg.GetSection(sectionName);
            var secInfo = section.SectionInformation;

            if (!secInfo.IsProtected)
            {
                return;
            }

            secInfo.UnprotectSection();
            secInfo.ForceSave = true;

            cfg.Save();
        }

        public static void Encrypt(string sectionName = "connectionStrings", ProviderType type = ProviderType.Rsa, string configpath = null)
        {
            var cfg = AppConfigReader.LoadConfiguration(configpath);
            var section = cfg.GetSection(sectionName);
            if (section == null)
            {
                throw new FileNotFoundException("没有找到对应节点", sectionName);
            }


            string providerName;

            switch (type)
            {
                case ProviderType.Dpapi:
                    providerName = "DataProtectionConfigurationProvider";
                    break;
                case ProviderType.Rsa:
                    providerName = "RSAProtectedConfigurationProvider";
                    break;
                default:
                    throw new NotSupportedException("未提供支持的加密类型：" + type);
            }

            var secInfo = section.SectionInformation;
            if (secInfo.IsProtected)
            {
                return;
            }

            secInfo.ProtectSection(providerName);
            secInfo.ForceSave = true;
            cfg.Save();
        }

        private static void Test()
        {
            Encrypt("connectionStrings", ProviderType.Dpapi, @"E:\Apps\Codes\TumblrResourcesCenter\TumblrResService\bin\Debug\TumblrResService.exe.config");
        }

        public enum ProviderType
        {
            Rsa,
            Dpapi
        }
    }
}
