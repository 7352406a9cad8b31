using System;

namespace Eft.Launcher.Gui.Wpf
{
    /// <summary>
    /// The pages shipped with the program, served from its folder by <see cref="AppDirectorySchemeHandlerFactory"/>
    /// under <see cref="Scheme"/>.
    /// </summary>
    internal static class LocalPages
    {
        public const string Scheme = "app";

        public static readonly Uri Main = Page("main.html");
        public static readonly Uri Login = Page("login.html");
        public static readonly Uri Dialog = Page("dialog.html");
        public static readonly Uri Error = Page("error.html");
        public static readonly Uri CodeActivation = Page("code-activation.html");
        public static readonly Uri Feedback = Page("feedback.html");

        private static Uri Page(string name)
        {
            return new Uri(Scheme + "://local/" + name);
        }
    }
}
