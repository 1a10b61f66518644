/*
 * Adds writing on top of AppConfigReader. SetAppValue adds or replaces a key in the in-memory
 * appSettings, DeleteValue removes one, and nothing reaches disk until Save. Derived classes can
 * back property setters with InnerSetValue, which names the key after the calling setter.
 */
using System;
using System.IO;

namespace X.CommLib.Miscellaneous
{
    /// <summary>
    /// 基于配置文件的应用程序配置文件写入器
    /// </summary>
    public class AppConfigWriter : AppConfigReader
    {
        public AppConfigWriter()
        {
        }

        /// <summary>
        /// The path follows the reader's rules: a .config extension and a companion file with the
        /// same base name.
        /// </summary>
        public AppConfigWriter(string appPath) : base(appPath)
        {
        }

        #region Methods

        public void DeleteValue(string keyName)
        {
            // Same effect as RemoveKey, but without taking SyncRoot.
            AppSettings.Remove(keyName);
        }

        /// <summary>
        /// 保存对应用程序配置文件的更改
        /// </summary>
        public void Save()
        {
            Configuration.Save();
        }

        public void SetAppValue(string keyName, object value)
        {
            // Null is stored as an empty string; anything else is stored as its ToString result.
            SetAppValue(keyName, value == null ? string.Empty : value.ToString());
        }

        /// <summary>
        /// 设置应用程序配置
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="value"></param>
        public void SetAppValue(string keyName, string value)
        {
            lock (SyncRoot)
            {
                // The indexer returns null for a missing key, which chooses between adding the key
                // and overwriting its value.
                if (AppSettings[keyName] == null)
                    AppSettings.Add(keyName, value);
                else
                    AppSettings[keyName].Value = value;
            }
        }

        protected void InnerSetValue(object value)
        {
            // Frame 2 is the property's set_ accessor, because InnerSetValue is frame 1.
            string keyName = GetCallPropertyName("set");
            SetAppValue(keyName, value);
        }

        /// <summary>
        /// Creates the companion file "AppTest" so that "AppTest.config" can be opened. After the
        /// calls, "test" holds "4", "testString" is kept and "test2" is removed before Save. Only
        /// the companion file is deleted afterward; the saved .config stays.
        /// </summary>
        private static void Test()
        {
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "AppTest");
            string configPath = string.Format("{0}.config", filePath);
            try
            {
                File.WriteAllText(filePath, "为了测试而创建");

                var writer = new AppConfigWriter(configPath);
                writer.SetAppValue("testString", "我是测试字符串");
                writer.SetAppValue("test", 1);
                writer.SetAppValue("test", 2);
                writer.SetAppValue("test", 3);
                writer.SetAppValue("test", 4);
                writer.SetAppValue("test2", 21);
                writer.SetAppValue("test2", 22);
                writer.SetAppValue("test2", 23);
                writer.DeleteValue("test2");
                writer.Save();
            }
            finally
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
        }

        #endregion
    }
}
