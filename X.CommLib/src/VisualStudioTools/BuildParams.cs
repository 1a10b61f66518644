/*
 * Turns a set of MSBuild property pairs, plus optional file-logger settings, into one command-line
 * argument string through ToString, which MsBuilder.Build appends after the quoted project path.
 * Configuration, Platform and the constructor's pairs all pass through AddProperty into one
 * case-insensitive dictionary. GetProperties and GetLogger read that dictionary and the log
 * settings only when ToString is called, so later changes show up in the next call.
 */
using System;
using System.Collections.Generic;
using X.CommLib.Miscellaneous;

namespace X.CommLib.VisualStudioTools
{
    /// <summary>
    /// 生成参数
    /// </summary>
    public class BuildParams
    {
        /// <summary>
        /// Keys compare case-insensitively, so "configuration" and "Configuration" name the same
        /// entry and only the last value set survives.
        /// </summary>
        private readonly IDictionary<string, string> _properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 生成参数
        /// </summary>
        public BuildParams()
            : this(new Dictionary<string, string>())
        {

        }

        /// <summary>
        /// 生成参数
        /// </summary>
        /// <param name="properties">参数集</param>
        public BuildParams(IEnumerable<KeyValuePair<string, string>> properties)
        {
            // Each pair goes through AddProperty, so a later duplicate key, even in different
            // case, overwrites an earlier one instead of throwing.
            foreach (var item in properties)
            {
                AddProperty(item.Key, item.Value);
            }
        }
        private string ConvertParamDictionary(IEnumerable<KeyValuePair<string, string>> param)
        {
            var parser = new CommandLineArgParser("", "=", true);
            foreach (var item in param)
            {
                parser.AddArg(item.Key, item.Value);
            }
            // The pairs come back from the parser's Args and are joined with ";" into one argument
            // value.
            return string.Join(";", parser.Args);
        }

        /// <summary>
        /// Builds the MSBuild arguments: a rebuild target, one quoted /p per property, and a /flp
        /// file-logger switch only when GetLogger returns text; for example Configuration=Release
        /// and Platform=AnyCPU give /t:"rebuild" /p:"Configuration=Release" /p:"Platform=AnyCPU".
        /// </summary>
        public override string ToString()
        {
            var args = new List<string>()
            {
                string.Format("/t:\"rebuild\"")
            };
            var properties = GetProperties();
            // Values are wrapped in quotes as they stand, with no escaping of quotes or semicolons
            // inside them.
            var propertieArgs = Array.ConvertAll<string, string>(properties, (string property) => { return string.Format("/p:\"{0}\"", property); });
            args.AddRange(propertieArgs);

            var logArgs = GetLogger();
            if (string.IsNullOrEmpty(logArgs) == false)
            {
                args.Add(string.Format("/flp:\"{0}\"", logArgs));
            }

            return string.Join(" ", args.ToArray());
        }

        /// <summary>
        /// Returns empty, which suppresses the /flp switch, when no log file is set or the
        /// verbosity is Quiet; otherwise it passes the logfile and verbosity pairs to
        /// ConvertParamDictionary.
        /// </summary>
        private string GetLogger()
        {
            if (string.IsNullOrEmpty(this.LogFile))
            {
                return string.Empty;
            }

            // Verbosity defaults to Quiet, the enum's zero value, so setting LogFile alone writes
            // no log until a higher level is chosen.
            if (this.Verbosity == LogLevel.Quiet)
            {
                return string.Empty;
            }

            IDictionary<string, string> logParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            logParams.Add("logfile", this.LogFile);
            logParams.Add("verbosity", GetLogLevelString(Verbosity));

            return this.ConvertParamDictionary(logParams);
        }

        /// <summary>
        /// 日志级别
        /// </summary>
        public LogLevel Verbosity { get; set; }

        /// <summary>
        /// 日志文件
        /// </summary>
        public string LogFile { get; set; }

        /// <summary>
        /// Maps each level to MSBuild's verbosity letters; any value outside the enum's five
        /// members falls back to "q".
        /// </summary>
        private string GetLogLevelString(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Quiet:
                    return "q";
                case LogLevel.Minimal:
                    return "m";
                case LogLevel.Normal:
                    return "n";
                case LogLevel.Detailed:
                    return "d";
                case LogLevel.Diagnostic:
                    return "diag";
            }

            return "q";
        }

        /// <summary>
        /// 生成配置
        /// </summary>
        public string Configuration
        {
            // Returns null until a Configuration value has been set, because GetProperty is called
            // without a default.
            get
            {
                return GetProperty("Configuration");
            }
            set
            {
                AddProperty("Configuration", value);
            }
        }

        /// <summary>
        /// 目标平台
        /// </summary>
        public string Platform
        {
            get
            {
                return GetProperty("Platform");
            }
            // Goes into the same dictionary as every other property, so it is emitted as a /p
            // argument like the rest.
            set
            {
                AddProperty("Platform", value);
            }
        }

        /// <summary>
        /// 添加属性
        /// </summary>
        /// <param name="key">键</param>
        /// <param name="value">值</param>
        public void AddProperty(string key, string value)
        {
            // Setting a key that already exists replaces its value, so a key can never appear
            // twice in the generated arguments.
            if (_properties.ContainsKey(key))
            {
                _properties[key] = value;
            }
            else
            {
                _properties.Add(key, value);
            }
        }

        private string[] GetProperties()
        {
            var strList = new List<string>();
            foreach (var property in _properties)
            {
                // Each entry becomes "key=value"; ToString adds the /p prefix and the quotes.
                strList.Add(string.Format("{0}={1}", property.Key, property.Value));
            }

            return strList.ToArray();
        }

        /// <summary>
        /// 获取属性
        /// </summary>
        /// <param name="key">键</param>
        /// <param name="defaultVal">默认值</param>
        /// <returns></returns>
        public string GetProperty(string key, string defaultVal = null)
        {
            string value;
            // A key that is present but holds null returns null; defaultVal is used only when the
            // key is absent.
            if (_properties.TryGetValue(key, out value))
            {
                return value;
            }

            return defaultVal;
        }

        /// <summary>
        /// 日志级别
        /// </summary>
        public enum LogLevel
        {
            /// <summary>
            /// 静默
            /// </summary>
            Quiet,
            /// <summary>
            /// 最小
            /// </summary>
            Minimal,
            /// <summary>
            /// 普通
            /// </summary>
            Normal,
            /// <summary>
            /// 详细
            /// </summary>
            Detailed,
            /// <summary>
            /// 诊断
            /// </summary>
            Diagnostic,
        }
    }
}
