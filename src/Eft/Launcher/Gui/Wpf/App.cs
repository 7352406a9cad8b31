using System;
using System.Windows;

namespace Eft.Launcher.Gui.Wpf
{
    /// <summary>
    /// The program's start.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var app = new App();
            app.Run();
        }
    }
}
