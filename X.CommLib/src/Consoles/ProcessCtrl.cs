/*
 * Draws a percent label and a colored bar under a title line in the console, and redraws them in
 * place as progress is reported. The constructor writes the title and a 0.00% label and records
 * where the label and the bar start. SetStep turns a step into a percent, redraws through
 * DrawProgress and puts the cursor back where the caller had it, so other output keeps flowing.
 * Each SetStep also polls the keyboard and throws UserAboutException if Enter was pressed, which
 * lets the user stop the work.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace X.CommLib.Consoles
{
    /// <summary>
    ///     便于在控制台程序中展示进度条，并且支持用户中止操作功能(通过按下回车键)
    /// </summary>
    public sealed class ProcessCtrl
    {
        /// <summary>
        ///     最大进度，即100%时的_step值
        /// </summary>
        private readonly int _maxStep;

        /// <summary>
        ///     显示进度条的地点
        /// </summary>
        private readonly Point _percentProcessPoint;

        /// <summary>
        /// Last drawn percent, from 0 to 100. A SetStep whose percent is within 0.0001 of it draws
        /// nothing.
        /// </summary>
        private double _percentStep;

        /// <summary>
        ///     显示进度的地点
        /// </summary>
        private readonly Point _percentStrPoint;

        /// <summary>
        ///     进度条的头标
        /// </summary>
        private readonly string _title;

        private static void Test()
        {
            double currPrecent = 1;
            string tmp = GetProcessString(50, 100, '-');
            for (int i = 6000000; i >= 0; i--)
            {
                double precent = CountStepPrecent(i, 6000000);
                if (Math.Abs(precent - currPrecent) < 2)
                {
                    continue;
                }
                currPrecent = precent;
                GetProcessString(50, precent, '+');
            }
        }

        private void DrawTitle(String message)
        {
            string fullMessage = String.Format("{0}{1}", _title, message);
            fullMessage = ConsoleCommand.FormatString(fullMessage, Console.WindowWidth, StringAlignment.Near);
            ConsoleCommand.SafeWriteMessage(fullMessage, default(ConsoleColor?), default(ConsoleColor?),
                _percentProcessPoint.X, _percentProcessPoint.Y - 1);
        }

        public ProcessCtrl(String title, int maxStep)
        {
            _maxStep = maxStep;
            _percentStep = 0;
            _title = String.Format("{0}，按回车键中止：", title);
            Console.Write(_title);
            Console.WriteLine(" ");
            // The label starts at the beginning of the line after the title. The bar starts right
            // after the eight characters of "0.00%   " on that same line.
            _percentStrPoint = new Point(Console.CursorLeft, Console.CursorTop);
            Console.Write("0.00%   ");
            ConsoleColor backgroundColor = Console.BackgroundColor;
            _percentProcessPoint = new Point(Console.CursorLeft, Console.CursorTop);
            Console.WriteLine(" ");
            Console.BackgroundColor = backgroundColor;
        }

        public ProcessCtrl(String title) : this(title, 100)
        {
        }

        public int MaxValue
        {
            get { return _maxStep; }
        }

        private static double CountStepPrecent(long curStep, long maxVal)
        {
            // A zero maximum counts as complete (100 percent) instead of dividing by zero.
            double precent = 100;
            if (maxVal != 0)
            {
                precent = 100d*curStep/maxVal;
            }
            return precent;
        }

        private static string GetProcessString(int maxLen, double precent, char c)
        {
            // Convert.ToInt32 rounds halves to the even number. For example, 80 wide at 25.6
            // percent gives 20.48, so the string has 20 characters.
            double factVal = maxLen*precent/100;
            return new string(c, Convert.ToInt32(factVal));
        }

        private static void DrawProgress(Point processPoint, double precent, char c, ConsoleColor? color)
        {
            // The bar spans 80 percent of the window width, e.g. 64 columns in an 80-column
            // window.
            var maxLen = Convert.ToInt32(Console.WindowWidth*0.8);
            if (color != null)
            {
                Console.BackgroundColor = color.GetValueOrDefault();
            }
            Console.SetCursorPosition(processPoint.X, processPoint.Y);
            Console.WriteLine(GetProcessString(maxLen, precent, c));
        }

        private void DrawProgress(double percentStep, Point titlePoint, Point processPoint)
        {
            Point inPoint = new Point(Console.CursorLeft, Console.CursorTop);
            ConsoleColor inBdColor = Console.BackgroundColor;
            bool inCursorVisible = Console.CursorVisible;
            Console.CursorVisible = false;
            try
            {
                Console.SetCursorPosition(titlePoint.X, titlePoint.Y);
                // Trailing blanks, as in the constructor, cover what a longer text left.
                Console.Write("{0:0.00}%   ", percentStep);
                // The bar is drawn as blanks on a background color: first the full width in dark
                // cyan as the empty track, then the finished part over it in yellow.
                DrawProgress(processPoint, 100, ' ', ConsoleColor.DarkCyan);
                DrawProgress(processPoint, percentStep, ' ', ConsoleColor.Yellow);
            }

            finally
            {
                Console.SetCursorPosition(inPoint.X, inPoint.Y);
                Console.BackgroundColor = inBdColor;
                Console.CursorVisible = inCursorVisible;
            }
        }

        public void SetStep(long current, long total)
        {
            if (total == 0)
            {
                SetStep(_maxStep);
            }
            double precent = CountStepPrecent(current, total);
            // Rescales to this control's steps, rounding halves to even. With a maximum of 100, 3
            // of 8 is 37.5 percent, which becomes step 38 and shows as 38.00%.
            var step = Convert.ToInt32(_maxStep*precent/100);
            // The clamps keep a negative current, or one past total, within 0 to the maximum, so
            // the int overload never throws for range here.
            step = Math.Max(0, step);
            step = Math.Min(_maxStep, step);
            SetStep(step);
        }

        public void SetStep(int step)
        {
            if (step < 0)
            {
                throw new ArgumentException(string.Format("进度值不能设置为负数({0})。", step));
            }
            Point inPoint = new Point(Console.CursorLeft, Console.CursorTop);
            try
            {
                // A key is read only when one is pending, so the check never blocks. Any key other
                // than Enter is read and dropped.
                if (Console.KeyAvailable)
                {
                    ConsoleKeyInfo ctrlKey = Console.ReadKey(true);
                    if (ctrlKey.Key == ConsoleKey.Enter)
                    {
                        throw new UserAboutException("用户中止");
                    }
                }
                // This is checked after the key poll, so an Enter press is still reported even
                // when the step is out of range.
                if (step > _maxStep)
                {
                    throw new ArgumentOutOfRangeException("进度值不能大于" + _maxStep);
                }

                double precent = CountStepPrecent(step, _maxStep);
                if (Math.Abs(_percentStep - precent) < 0.0001)
                {
                    return;
                }
                _percentStep = precent;
                DrawProgress(_percentStep, _percentStrPoint, _percentProcessPoint);
                SetTaskBarProgress(_percentStep);
            }

            finally
            {
                // Puts the cursor back even when an exception leaves early, so the caller's next
                // output lands where it would have.
                Console.SetCursorPosition(inPoint.X, inPoint.Y);
            }
        }

        private void SetTaskBarProgress(double percentStep)
        {
        }
    }
}
