#region Using

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Linq;

#endregion

namespace X.CommLib.Miscellaneous
{
    /// <summary>
    /// 命令行参数解析
    /// </summary>
    public class CommandLineArgParser
    {
        #region 成员

        /// <summary>
        /// 分隔符
        /// </summary>
        private readonly string _splitFlag;

        /// <summary>
        /// 开始标记
        /// </summary>
        private readonly string _startFlag;

        #endregion

        #region CommandLineToArgvW

        /// <summary>
        /// The array this returns is one block allocated by the shell, so SplitArgs must release it
        /// with LocalFree after copying the strings out.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        private static extern IntPtr CommandLineToArgvW(
            [MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out int pNumArgs);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        #endregion

        #region 参数

        /// <summary>
        /// 参数集合
        /// </summary>
        private readonly IDictionary<string, string> _args =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region 构造函数

        /// <summary>
        /// 初始化命令行解析器
        /// </summary>
        /// <param name="args"></param>
        /// <param name="startFlag"></param>
        /// <param name="splitFlag"></param>
        /// <param name="headIsPath"></param>
        public CommandLineArgParser(string[] args, string startFlag = "-", string splitFlag = ":",
                                    bool headIsPath = true)
        {
            _startFlag = startFlag;
            _splitFlag = splitFlag;

            // Only the program path, kept apart from the arguments, depends on this check. AddArgs
            // below enumerates args directly, so a null array throws there.
            if (args != null && args.Length > 0)
            {
                if (headIsPath)
                {
                    // 第一位为程序路径
                    AppPath = args[0];
                    args = args.Skip(1).ToArray();
                }
            }

            AddArgs(args);
        }

        /// <summary>
        /// 初始化命令行解析器
        /// </summary>
        /// <param name="startFlag"></param>
        /// <param name="splitFlag"></param>
        /// <param name="headIsPath"></param>
        public CommandLineArgParser(string startFlag = "-", string splitFlag = ":", bool headIsPath = true) :
            this(new string[] { }, startFlag, splitFlag, false) { }

        /// <summary>
        /// 初始化命令行解析器
        /// </summary>
        public CommandLineArgParser() : this(new string[] { }, "-", ":", true) { }

        #endregion

        #region 属性

        /// <summary>
        /// 路径
        /// </summary>
        public string AppPath {get; set; }

        /// <summary>
        /// 索引参数[key不区分大小写]
        /// </summary>
        /// <param name="key">键</param>
        /// <returns>返回 <see cref="string"/></returns>
        public string this[string key]
        {
            get
            {
                string val;
                // Lookups ignore case because of the OrdinalIgnoreCase comparer. A missing key
                // gives null, and a null key throws.
                return _args.TryGetValue(key, out val) ? val : null;
            }
            set
            {
                // Assigning replaces any earlier value for the key.
                AddArgs(key, value);
            }
        }

        /// <summary>
        /// 参数集合
        /// </summary>
        public string[] Args
        {
            get
            {
                var ls = new List<string>(_args.Count);
                // The program path goes first and without the start and split flags, quoted like
                // a value when it holds a space.
                if (!string.IsNullOrEmpty(AppPath))
                {
                    ls.Add(string.Format("{0}", FormatValue(AppPath))); // 标记为程序路径
                }
                foreach (var arg in _args)
                {
                    // Each entry is rebuilt as start flag, key, split flag, value, e.g.
                    // "-mode:exe". An entry with an empty key becomes "-:value", which Parse reads
                    // back under the same empty key.
                    var argStr = string.Format("{0}{1}{2}{3}", _startFlag, arg.Key, _splitFlag, FormatValue(arg.Value));
                    ls.Add(argStr);
                }
                return ls.ToArray();
            }
        }

        /// <summary>
        /// 参数字符串
        /// </summary>
        public string ArgString
        {
            get
            {
                var argsStr = Array.ConvertAll(Args, arg => string.Format("{0}", arg));
                return string.Join(" ", argsStr);
            }
        }

        #endregion

        #region 方法

        /// <summary>
        /// 获取指定值的字符串
        /// </summary>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public string GetValueString(string key, string defaultValue = "")
        {
            return GetValue(key, defaultValue);
        }

        /// <summary>
        /// 获取指定类型的值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public T GetValue<T>(string key, T defaultValue = default(T))
        {
            var val = this[key];
            if (string.IsNullOrEmpty(val))
            {
                return defaultValue;
            }
            // A missing or empty value returns defaultValue. Text that cannot be converted to T
            // makes Convert.ChangeType throw instead of falling back.
            return (T)Convert.ChangeType(val, typeof(T));
        }

        /// <summary>
        /// 格式化参数值
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private object FormatValue(string value)
        {
            // An empty value leaves nothing after the split flag, e.g. "-key:".
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Embedded quotes are escaped as \" so that splitting the line again keeps them inside
            // the value.
            value = value.Replace("\"", "\\\"");

            // 匹配所有以反斜杠结尾
            string escapedValue = Regex.Replace(value, @"(\\)+$", match =>
            {
                // 反斜杠加倍
                return new string('\\', match.Value.Length * 2);
            });

            // Only values containing a space are wrapped in quotes. Only then are the trailing
            // backslashes doubled, so they do not escape the closing quote, e.g. C:\My Dir\
            // becomes "C:\My Dir\\".
            return escapedValue.IndexOf(" ", StringComparison.Ordinal) == -1 ? value : string.Format("\"{0}\"", escapedValue);
        }

        public override string ToString()
        {
            return ArgString;
        }

        /// <summary>
        /// 添加参数集合
        /// </summary>
        /// <param name="args"></param>
        public void AddArgs(IEnumerable<string> args)
        {
            // args must not be null. Null or empty entries are skipped by Parse.
            foreach (var arg in args)
            {
                string key, val;
                if (Parse(arg, out key, out val))
                {
                    AddArgs(key, val);
                }
            }
        }

        /// <summary>
        /// 解析参数集置[-text:value]
        /// </summary>
        /// <param name="arg"></param>
        /// <param name="key"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        private bool Parse(string arg, out string key, out string val)
        {
            key = string.Empty;
            val = string.Empty;
            // 格式：-应用程序类型[exe|zip]:exe
            // 分段
            if (string.IsNullOrEmpty(arg))
            {
                return false;
            }

            // The start flag is optional, so "mode:exe" and "-mode:exe" give the same key and
            // value.
            if (!string.IsNullOrEmpty(_startFlag) && arg.StartsWith(_startFlag))
            {
                // 去掉起始标记
                arg = arg.Substring(_startFlag.Length);
            }

            // The split is at the first separator only, so the value may contain it, e.g.
            // "-path:C:\x" gives key "path" and value "C:\x".
            var index = arg.IndexOf(_splitFlag, StringComparison.Ordinal);
            if (index == -1)
            {
                // Text without a separator is stored under the empty key, so several such
                // arguments overwrite one another.
                val = arg;
                return true;
            }

            key = arg.Substring(0, index);
            val = arg.Substring(index + _splitFlag.Length);
            return true;
        }

        /// <summary>
        /// 添加参数值
        /// </summary>
        /// <param name="key">键</param>
        /// <param name="values">值</param>
        public void AddArgs(string key, params string[] values)
        {
            // Only the last of several values is kept. An empty values array adds nothing.
            foreach (var val in values)
            {
                if (_args.ContainsKey(key))
                {
                    _args[key] = val;
                }
                else
                {
                    _args.Add(key, val);
                }
            }
        }

        /// <summary>
        /// 尝试添加参数，如果已存在值则覆盖
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool TryAddArg(string key, object value)
        {
            // A null value is formatted as an empty string.
            var val = string.Format("{0}", value);
            string oldValue;
            if (!_args.TryGetValue(key, out oldValue))
            {
                _args.Add(key, val);
                return true;
            }

            // An existing empty value counts as unset and is replaced. A non-empty value is kept
            // and false is returned.
            if (string.IsNullOrEmpty(oldValue))
            {
                _args[key] = val;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 添加参数，如果已存在值则覆盖
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void AddArg(string key, object value)
        {
            AddArgs(key, string.Format("{0}", value));
        }

        /// <summary>
        /// 移除参数
        /// </summary>
        /// <param name="keys"></param>
        public void RemoveArgs(params string[] keys)
        {
            foreach (var key in keys)
            {
                // Keys that are not present are ignored.
                if (_args.ContainsKey(key))
                {
                    _args.Remove(key);
                }
            }
        }

        #endregion

        #region 静态方法 - 分割生成的参数字符串

        /// <summary>
        /// 将参数字符串分割为参数集合
        /// </summary>
        /// <param name="unsplitArgumentLine">参数字符串</param>
        /// <returns>参数数组</returns>
        public static string[] SplitArgs(string unsplitArgumentLine)
        {
            int numberOfArgs;
            // An empty line gives the current executable's path as the only element, not an empty
            // array.
            IntPtr ptrToSplitArgs = CommandLineToArgvW(unsplitArgumentLine, out numberOfArgs);

            // CommandLineToArgvW returns NULL upon failure.
            if (ptrToSplitArgs == IntPtr.Zero)
                throw new ArgumentException("Unable to split argument.", new Win32Exception());

            // Make sure the memory ptrToSplitArgs to is freed, even upon failure.
            try
            {
                var splitArgs = new string[numberOfArgs];

                // ptrToSplitArgs is an array of pointers to null terminated Unicode strings.
                // Copy each of these strings into our split argument array.
                for (int i = 0; i < numberOfArgs; i++)
                {
                    // Slots are pointer-sized, so the offset i*IntPtr.Size works in both 32-bit
                    // and 64-bit processes.
                    var indexPtr = Marshal.ReadIntPtr(ptrToSplitArgs, i*IntPtr.Size);
                    // Each string is copied into managed memory before the finally block frees the
                    // block.
                    splitArgs[i] = Marshal.PtrToStringUni(indexPtr);
                }

                return splitArgs;
            }
            finally
            {
                // Free memory obtained by CommandLineToArgW.
                LocalFree(ptrToSplitArgs);
            }
        }

        #endregion
    }
}
