/*
 * Login window that records whether it was opened from the main window page. It relays the view
 * model's requests to the page as script calls, each one a named page function with JSON
 * arguments.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher.Gui.Wpf.Views
{
    public partial class LoginWindow : BrowserWindowBase, ILoginWindowDelegate
    {
        public LoginWindow(IServiceProvider serviceProvider, bool fromMainWindowPage)
            : base(serviceProvider)
        {
            FromMainWindowPage = fromMainWindowPage;
            InitializeComponent();
            Initialize(Browser, LoadingAnimation);
        }

        public bool FromMainWindowPage { get; }

        public void DisplayActivationCodeForm()
        {
            CallPage("displayActivationCodeForm");
        }

        public void LockLoginButton(int delay)
        {
            // The delay is passed through unchanged as a JSON number.
            CallPage("lockLoginButton", delay);
        }

        public void DisplayCaptcha()
        {
            CallPage("displayCaptcha");
        }

        public void DisplayPhoneBindingForm(JToken geoInfo)
        {
            CallPage("displayPhoneBindingForm", geoInfo);
        }

        public void DisplayPhoneVerificationForm(string codeExpire)
        {
            CallPage("displayPhoneVerificationForm", codeExpire);
        }

        /// <summary>
        /// The page function is named displayStoreForm, not after this method.
        /// </summary>
        public void DisplayEpicGamesForm()
        {
            CallPage("displayStoreForm");
        }
    }
}
