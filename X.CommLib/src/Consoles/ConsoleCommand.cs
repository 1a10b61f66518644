using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;

namespace X.CommLib.Consoles
{
    /// <summary>
    /// 控制台命令的基类
    /// </summary>
    public abstract class ConsoleCommand
    {
        /// <summary>
        /// 菜单上显示的命令名称
        /// </summary>
        public virtual string MenuName
        {
            get { return GetType().Name; }
        }

        /// <summary>
        /// 输出命令名称后执行命令
        /// </summary>
        public void Run()
        {
            WriteMessageLine(MenuName);
            RunCommand();
        }

        protected abstract void RunCommand();

        protected void WriteMessageLine(string message)
        {
            Console.WriteLine(message);
        }

        protected void WriteLines(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Console.WriteLine();
            }
        }

        /// <summary>
        /// 输出信息后等待按键; 没有可读的控制台时不等待
        /// </summary>
        protected void WaiteAnyKey(string title, string message)
        {
            Console.WriteLine(title);
            Console.WriteLine(message);
            if (!Console.IsInputRedirected)
            {
                Console.ReadKey(true);
            }
        }

        public static ProcessStartInfo CreateConsoleAppStartInfo(string fileName, string arguments,
            string workingDirectory = null, Encoding outputEncoding = null)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
                            {
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                RedirectStandardOutput = true,
                                StandardOutputEncoding = outputEncoding
                            };
            if (!string.IsNullOrEmpty(workingDirectory))
            {
                startInfo.WorkingDirectory = workingDirectory;
            }
            return startInfo;
        }

        /// <summary>
        /// 在指定位置以指定颜色输出, 之后恢复光标位置和颜色
        /// </summary>
        public static void SafeWriteMessage(string message, ConsoleColor? foreground, ConsoleColor? background,
            int top, int left)
        {
            int saveLeft = Console.CursorLeft;
            int saveTop = Console.CursorTop;
            ConsoleColor saveForeground = Console.ForegroundColor;
            ConsoleColor saveBackground = Console.BackgroundColor;
            try
            {
                Console.SetCursorPosition(left, top);
                if (foreground.HasValue) Console.ForegroundColor = foreground.Value;
                if (background.HasValue) Console.BackgroundColor = background.Value;
                Console.Write(message);
            }
            finally
            {
                Console.ForegroundColor = saveForeground;
                Console.BackgroundColor = saveBackground;
                Console.SetCursorPosition(saveLeft, saveTop);
            }
        }

        /// <summary>
        /// 按宽度补齐或截断文本
        /// </summary>
        public static string FormatString(string text, int width, StringAlignment alignment)
        {
            if (text.Length >= width)
            {
                return text.Substring(0, width);
            }
            switch (alignment)
            {
                case StringAlignment.Near:
                    return text.PadRight(width);
                case StringAlignment.Far:
                    return text.PadLeft(width);
                default:
                    return text.PadLeft((width + text.Length) / 2).PadRight(width);
            }
        }
    }
}
