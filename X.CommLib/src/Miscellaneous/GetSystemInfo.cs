using System;
using System.Security.Principal;
using Microsoft.Win32;

namespace X.CommLib.Miscellaneous
{
    public static class GetSystemInfo
    {
        public static bool Is64BitSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        public static bool Is64BitProcess()
        {
            return Environment.Is64BitProcess;
        }

        /// <summary>
        /// 64位系统上的32位程序
        /// </summary>
        public static bool IsWow64Process()
        {
            return Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess;
        }

        public static bool IsAdministrator()
        {
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static string GetIeVersion()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
            {
                if (key == null)
                {
                    return string.Empty;
                }
                var version = key.GetValue("svcVersion") ?? key.GetValue("Version");
                return version == null ? string.Empty : version.ToString();
            }
        }
    }
}
