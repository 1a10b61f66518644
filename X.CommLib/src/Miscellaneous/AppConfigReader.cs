/*
 * Reads appSettings and connection strings from a .NET Configuration. The Configuration belongs
 * either to the running executable or to a named .config file that sits beside a file of the same
 * base name. All typed getters go through GetAppValue, which returns the default for a missing key
 * and otherwise applies a converter; the numeric and boolean converters also fall back to the
 * default when parsing fails. SyncRoot guards reads, removals and Refresh's swap of Configuration.
 * Derived classes can back properties with settings: InnerGetValue uses the call stack to take the
 * calling getter's name as the key.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace X.CommLib.Miscellaneous
{
    /// <summary>
    /// 基于配置文件的应用程序配置文件读取器
    /// </summary>
    public class AppConfigReader
    {
        #region Fields

        /// <summary>
        /// 应用程序配置文件
        /// </summary>
        protected Configuration Configuration;
        /// <summary>
        /// Throws from LoadConfiguration when the extension is not .config or the companion file is
        /// missing.
        /// </summary>
        public AppConfigReader(string appFile) : this(LoadConfiguration(appFile))
        {
        }

        /// <summary>
        /// Opens the running executable's own configuration.
        /// </summary>
        public AppConfigReader() : this(LoadCurrentConfiguration())
        {
        }

        /// <summary>
        /// 同步锁对象
        /// </summary>
        protected readonly object SyncRoot = new object();

        #endregion

        #region Constructors

        /// <summary>
        /// Lets derived classes supply an already opened Configuration.
        /// </summary>
        protected AppConfigReader(Configuration configuration)
        {
            Configuration = configuration;
        }

        #endregion

        #region Properties

        /// <summary>
        /// 读取当前配置文件中的所有key
        /// </summary>
        public string[] AllKeys
        {
            get { return AppSettings.AllKeys; }
        }

        /// <summary>
        /// 获取配置文件中 appSettings 的所有子项
        /// </summary>
        protected KeyValueConfigurationCollection AppSettings
        {
            get { return Configuration.AppSettings.Settings; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// OpenExeConfiguration expects the executable's path and opens that path plus ".config".
        /// The code therefore strips the extension and requires the stripped file to exist. For
        /// example, "App.exe.config" checks for "App.exe", and "settings.config" checks for a file
        /// named "settings" in the same folder. A null argument opens the current executable's
        /// config instead.
        /// </summary>
        public static Configuration LoadConfiguration(string appFile = null)
        {
            if (appFile == null)
                return LoadCurrentConfiguration();

            appFile = LoadAppFileFullPath(appFile);
            string extension = Path.GetExtension(appFile);
            if (string.Compare(extension, ".config", StringComparison.OrdinalIgnoreCase) != 0)
                throw new NotSupportedException("配置文件的后缀必须是.config");

            string configDir = Path.GetDirectoryName(appFile);
            string configName = Path.GetFileNameWithoutExtension(appFile);
            if (string.IsNullOrEmpty(configName))
                throw new ApplicationException("请输入有效的配置文件名");

            // configDir is empty only when the path has no directory part, in which case the bare
            // name is used.
            string configPath = string.IsNullOrEmpty(configDir) ? configName : Path.Combine(configDir, configName);
            if (!File.Exists(configPath))
                throw new FileNotFoundException("必须要有与配置文件同名的文件", configPath);

            return ConfigurationManager.OpenExeConfiguration(configPath);
        }

        /// <summary>
        /// 返回布尔类型的配置
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public bool GetAppBool(string keyName, bool defValue = false)
        {
            return GetAppValue(keyName, input =>
                                            {
                                                bool value;
                                                // bool.TryParse accepts only true or false, in any
                                                // letter case; a value such as "1" yields the
                                                // default.
                                                return bool.TryParse(input, out value) ? value : defValue;
                                            }, defValue);
        }

        /// <summary>
        /// 返回双精度类型的配置
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public double GetAppDouble(string keyName, double defValue)
        {
            return GetAppValue(keyName, input =>
                                            {
                                                double value;
                                                // Parsing uses the current culture, so the decimal
                                                // separator depends on the machine's settings.
                                                return double.TryParse(input, out value) ? value : defValue;
                                            }, defValue);
        }

        /// <summary>
        /// 返回 Int32 类型的配置
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public int GetAppInt(string keyName, int defValue)
        {
            return GetAppValue(keyName, input =>
                                            {
                                                int value;
                                                return int.TryParse(input, out value) ? value : defValue;
                                            }, defValue);
        }

        /// <summary>
        /// 返回字符串类型的配置
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public string GetAppString(string keyName, string defValue = "")
        {
            return GetAppValue(keyName, input => input, defValue);
        }

        /// <summary>
        /// 返回时间跨度类型的配置
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public TimeSpan GetAppTimSpan(string keyName, TimeSpan defValue)
        {
            // The setting is stored as seconds. For example, "90" gives 1 minute 30 seconds; a
            // missing or unparsable value gives back defValue, whose TotalSeconds round-trips
            // through the call.
            return TimeSpan.FromSeconds(GetAppDouble(keyName, defValue.TotalSeconds));
        }

        /// <summary>
        /// 返回无符号Int32类型类型的配置
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public uint GetAppUint(string keyName, uint defValue)
        {
            return GetAppValue(keyName, input =>
                                            {
                                                uint value;
                                                return uint.TryParse(input, out value) ? value : defValue;
                                            }, defValue);
        }

        /// <summary>
        /// The converter runs only when the key exists, and it runs inside the lock. For example,
        /// GetAppInt("Port", 80) returns 8080 for "8080" and 80 for "abc" or a missing key.
        /// </summary>
        public T GetAppValue<T>(string keyName, Converter<string, T> converter, T defValue = default(T))
        {
            lock (SyncRoot)
            {
                KeyValueConfigurationElement element = AppSettings[keyName];
                return element == null ? defValue : converter(element.Value);
            }
        }

        /// <summary>
        /// No default applies here: the settings object is used directly, so the key must exist.
        /// </summary>
        public string GetConnectionString(string key)
        {
            ConnectionStringSettings settings = Configuration.ConnectionStrings.ConnectionStrings[key];
            return settings.ConnectionString;
        }

        /// <summary>
        /// 刷新配置文件
        /// </summary>
        public void Refresh()
        {
            // RefreshSection clears ConfigurationManager's cached appSettings. The reopen below
            // replaces Configuration, so any unsaved in-memory changes are dropped.
            ConfigurationManager.RefreshSection("appSettings");
            lock (SyncRoot)
            {
                // The reader's own file is read again, so later reads see what changed on disk.
                var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = Configuration.FilePath };
                Configuration = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            }
        }

        public void RemoveKey(string keyName)
        {
            lock (SyncRoot)
            {
                // Only the in-memory collection changes; the file on disk is updated only when a
                // writer calls Save.
                AppSettings.Remove(keyName);
            }
        }

        /// <summary>
        /// 获取调用方属性名
        /// </summary>
        /// <param name="calltype"></param>
        /// <param name="index">
        /// 调用端在栈中的索引。
        /// 若在属性的get方法中使用时，index应该为2
        /// </param>
        /// <returns></returns>
        public static string GetCallPropertyName(string calltype, int index = 2)
        {
            // Frame 0 is this method, frame 1 its caller, and frame 2 the caller's caller. When a
            // property getter Port calls InnerGetValue, which calls this method with index 2,
            // frame 2 is get_Port and "Port" is returned.
            var st = new StackTrace();

            StackFrame sf = st.GetFrame(index);

            MethodBase method = sf.GetMethod();

            string methodName = method.Name;
            switch (calltype)
            {
                case "get":
                    if (!methodName.StartsWith("get_"))
                        throw new ArgumentException("目前只返回 get 属性的设置");

                    break;
                case "set":
                    if (!methodName.StartsWith("set_"))
                        throw new ArgumentException("目前只接受 set 属性的设置");

                    break;
                default:
                    throw new ArgumentException(string.Format("不支持的类型 ‘{0}’。只能接受 get 及 set。", calltype), "calltype");
            }

            // Strips the four-character get_ or set_ prefix that was checked above.
            return methodName.Substring(4);
        }

        /// <summary>
        /// Uses the calling property's name as the key; a missing key returns defaultValue, and
        /// otherwise ObjectDetailOutput.Convert handles the conversion.
        /// </summary>
        protected TResult InnerGetValue<TResult>(TResult defaultValue = default(TResult))
        {
            string keyName = GetCallPropertyName("get");
            string value = GetAppString(keyName, null);
            if (value != null)
                return ObjectDetailOutput.Convert(value, defaultValue);

            return defaultValue;
        }

        /// <summary>
        /// Rooted paths are returned as given. A relative path is combined with
        /// AppPathBase.RunPath; if that path exists it is returned as built, otherwise
        /// Path.GetFullPath normalizes it before the extension and companion checks.
        /// </summary>
        private static string LoadAppFileFullPath(string appFile)
        {
            if (Path.IsPathRooted(appFile))
                return appFile;

            string path = Path.Combine(AppPathBase.RunPath, appFile);
            return !File.Exists(path) ? Path.GetFullPath(path) : path;
        }

        private static Configuration LoadCurrentConfiguration()
        {
            // ConfigurationUserLevel.None opens the application-level config shared by all users.
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        }

        #endregion
    }
}
