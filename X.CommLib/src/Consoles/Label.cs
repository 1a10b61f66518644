using System;
using System.Drawing;
using System.Text;

namespace X.CommLib.Consoles
{
    /// <summary>
    /// A fixed line of console text that can be rewritten in place at the position where it was
    /// created.
    /// </summary>
    public class Label
    {
        private Point _innerPoint;

        public Label(string message = "")
        {
            // Records the cursor position before writing, so later writes go back to the start of
            // this line.
            _innerPoint = new Point(Console.CursorLeft, Console.CursorTop);
            Console.WriteLine(message);
        }

        public void WriteMessage(string message, ConsoleColor? foregroundColor = null,
            ConsoleColor? backgroundColor = null)
        {
            message = FormatMessage(message);

            // The cursor is hidden during the write and its earlier visibility is restored even if
            // the write throws.
            bool saveSta = Console.CursorVisible;
            Console.CursorVisible = false;

            try
            {
                ConsoleCommand.SafeWriteMessage(message, foregroundColor, backgroundColor, _innerPoint.Y, _innerPoint.X);
            }
            finally
            {
                Console.CursorVisible = saveSta;
            }
        }

        private String FormatMessage(String message)
        {
            // Line breaks and tabs are removed so the text cannot spill onto other lines.
            message = message.Replace("\r", String.Empty);
            message = message.Replace("\n", String.Empty);
            message = message.Replace("\t", String.Empty);

            Encoding encoding = Encoding.Default;
            // Cuts the text to the window width in bytes of the default code page, not in
            // characters. If the text is shorter, the rest of the array is zero bytes, written as
            // blanks, which clear the remains of any longer earlier text (a terminal skips zeros).
            byte[] bytes = encoding.GetBytes(message);
            int len = Console.WindowWidth;
            byte[] copyed = new byte[len];
            Array.Copy(bytes, copyed, copyed.Length > bytes.Length ? bytes.Length : copyed.Length);
            return encoding.GetString(copyed).Replace('\0', ' ');
        }
    }
}
