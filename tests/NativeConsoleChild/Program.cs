// Child program for NativeConsoleTests (jobs that end the process or need a terminal).
// "tray" / "menu": shows a ConsoleNotifyIcon (with "menu", the caller's own one-item menu) and prints
// the console's visibility at start, at each change and at exit. "bar": a Label rewritten in place
// and a ProcessCtrl at 25%, updated until Enter stops it.
using System;
using System.Threading;
using System.Windows.Forms;
using X.CommLib.Consoles;

static class Program
{
    static void Main(string[] args)
    {
        if (args[0] == "bar")
        {
            new X.CommLib.Consoles.Label("a much longer first text").WriteMessage("second");
            var bar = new ProcessCtrl("Copy", 200);
            bar.SetStep(30, 120);
            Console.WriteLine("ready");
            try { while (true) { bar.SetStep(50); Thread.Sleep(50); } }
            catch (UserAboutException e) { Console.WriteLine("stopped " + e.Message); }
            return;
        }
        var icon = new ConsoleNotifyIcon();
        if (args[0] == "menu")
        {
            icon.Menu = new ContextMenuStrip();
            icon.Menu.Items.Add("mine", null, (s, e) => Console.WriteLine("mine"));
        }
        AppDomain.CurrentDomain.ProcessExit += (s, e) => Console.WriteLine("exit " + Consolehelper.ConsoleVisible);
        icon.Show();
        for (bool? last = null; ; Thread.Sleep(50))
        {
            // Mono makes the caller's menu window at once, on this thread: its events come here.
            if (icon.Menu != null) Application.DoEvents();
            if (Consolehelper.ConsoleVisible != last) Console.WriteLine(last = Consolehelper.ConsoleVisible);
        }
    }
}
