/*
 * Puts a tray icon on a background thread that runs its own Windows Forms message loop, so a
 * console program can hide or show its console from the tray. Show starts the thread. The icon,
 * its menu, the balloon tip and the timer all live on that thread. When Application.Exit ends the
 * loop, the console is shown again and the whole process exits with code 0. Menu is read on the
 * new thread, so set it before calling Show.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace X.CommLib.Consoles
{
    public class ConsoleNotifyIcon
    {
        private bool _dotShowBalloonTip;

        public ContextMenuStrip Menu { get; set; }

        public void Show()
        {
            // Being a background thread, it does not keep the process alive if the main thread
            // ends first.
            System.Threading.Thread thread = new System.Threading.Thread(ShowNotifyIcon) { IsBackground = true };
            thread.Start();
        }

        private void ShowNotifyIcon()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            NotifyIcon icon = CreateNotifyicon();
            // Runs with no form until Application.Exit is called, which the default Exit item
            // does; the lines after it run only then.
            Application.Run();

            icon.Dispose();
            Consolehelper.ShowConsole();
            Environment.Exit(0);
        }

        private NotifyIcon CreateNotifyicon()
        {
            ContextMenuStrip menu = GetNotifyiconMenu();
            NotifyIcon notify = new NotifyIcon
            {
                Icon = Properties.Resources.Console,
                Visible = true,
                ContextMenuStrip = menu
            };

            notify.MouseMove += NotifyIconOnMouseMove;
            notify.MouseDoubleClick += ShowConsoleButtonOnClick;
            return notify;
        }

        private void NotifyIconOnMouseMove(object sender, MouseEventArgs mouseEventArgs)
        {
            NotifyIcon icon = sender as NotifyIcon;
            if (icon == null)
            {
                return;
            }
            // While a tip is still showing the flag stays set, so constant mouse movement does not
            // restart the tip on every event.
            if (_dotShowBalloonTip)
            {
                return;
            }

            int tipDuration = 1500;
            Timer timer = CreateAndInitBalloonTipLocker(tipDuration);
            string tipMessage = string.Format("{0}{1}双击显示或是隐藏程序", Console.Title, Environment.NewLine);
            icon.ShowBalloonTip(tipDuration, "控制台程序", tipMessage, ToolTipIcon.Info);
            timer.Start();
        }

        private Timer CreateAndInitBalloonTipLocker(int interval)
        {
            _dotShowBalloonTip = true;
            Timer timer = new Timer {Interval = interval};
            // This Windows Forms timer ticks on this thread's message loop, and its first tick
            // disposes it, so it fires once and clears the flag 1500 ms after the tip appears.
            timer.Tick += (o, args) =>
            {
                timer.Dispose();
                _dotShowBalloonTip = false;
            };
            return timer;
        }

        private ContextMenuStrip GetNotifyiconMenu()
        {
            // A menu supplied by the caller replaces the default one entirely, including its
            // toggle and exit items.
            if (Menu != null)
            {
                return Menu;
            }

            ToolStripMenuItem showConsoleButton = CreateButton("显示/隐藏控制台程序", Properties.Resources.Console16);
            showConsoleButton.Click += ShowConsoleButtonOnClick;
            ToolStripMenuItem exitButton = CreateButton("退出", Properties.Resources.exit16);
            exitButton.Click += ExitButtonOnClick;

            return new ContextMenuStrip { Items = { showConsoleButton, exitButton } };
        }

        private void ExitButtonOnClick(object sender, EventArgs eventArgs)
        {
            Application.Exit();
        }

        private ToolStripMenuItem CreateButton(string title, Bitmap image)
        {
            return new ToolStripMenuItem(title, image);
        }

        private void ShowConsoleButtonOnClick(object sender, EventArgs eventArgs)
        {
            if (Consolehelper.ConsoleVisible)
            {
                Consolehelper.HiddenConsole();
                return;
            }
            Consolehelper.ShowConsole();
        }
    }
}
