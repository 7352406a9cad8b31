/*
 * The window loads the refused request's address, then a timer polls the browser's cookies for
 * that address every second until one appears that the client did not hold at the start; closing
 * the window stops the polling.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Eft.Launcher.Gui.Wpf.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Timer = System.Timers.Timer;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    /// <summary>
    /// Shows the challenge page of the refused request. The browser fetches pages through the shared cookie
    /// container; once the site has set a cookie the client did not have when the window opened, the cookies are
    /// handed to the client's handler and the window closes with a positive result.
    /// </summary>
    public class CaptchaWindowViewModel : WindowViewModelBase
    {
        private const int CookieCheckIntervalMs = 1000;
        private readonly Uri _uri;
        private readonly HttpClientHandler _clientHandler;
        private readonly CookieContainer _browserCookies;
        private readonly Timer _timer = new Timer(CookieCheckIntervalMs);
        /// <summary>
        /// Name=value pairs of the client's cookies for the address when the window opened, so a
        /// cookie whose value changed later counts as new.
        /// </summary>
        private readonly string[] _knownCookies;
        private ICaptchaWindowDelegate? _windowDelegate;

        public CaptchaWindowViewModel(IServiceProvider serviceProvider, HttpResponseMessage responseWithCaptcha, HttpClientHandler clientHandler)
            : base(serviceProvider)
        {
            _uri = responseWithCaptcha.RequestMessage.RequestUri;
            _clientHandler = clientHandler;
            _browserCookies = serviceProvider.GetRequiredService<CookieContainer>();
            _knownCookies = Describe(clientHandler.CookieContainer.GetCookies(_uri));
            _timer.Elapsed += CheckCookies;
        }

        private static string[] Describe(CookieCollection cookies)
        {
            return cookies.Cast<Cookie>().Select(c => c.Name + "=" + c.Value).ToArray();
        }

        internal override async Task InitializeAsync(IWindowDelegate windowDelegate)
        {
            _windowDelegate = (ICaptchaWindowDelegate)windowDelegate;
            await base.InitializeAsync(windowDelegate);
            await _windowDelegate.LoadAsync(_uri.ToString());
            // Polling starts only after the page has loaded, so the first check runs about a
            // second later.
            _timer.Start();
        }

        private void CheckCookies(object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread. Example: the client held a=1 and the browser now holds a=1
            // and b=2, so fresh is b=2; a=1 changed to a=3 would also count.
            var fresh = _browserCookies.GetCookies(_uri).Cast<Cookie>().Where(c => !_knownCookies.Contains(c.Name + "=" + c.Value)).ToList();
            if (fresh.Count == 0)
                return;

            _timer.Stop();
            Logger.LogInformation("Challenge passed for {Host}", _uri.Host);
            // When the client already uses the shared container, the cookies are already in it and
            // nothing is copied; otherwise each new cookie is added for the address.
            foreach (var cookie in fresh.Where(c => _clientHandler.CookieContainer != _browserCookies))
                _clientHandler.CookieContainer.Add(_uri, new Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain));
            // DialogResult is set through the dispatcher because this handler runs on a timer
            // thread.
            Application.Current.Dispatcher.Invoke(() => _windowDelegate!.DialogResult = true);
            _windowDelegate!.Close();
        }

        protected override void OnClosing()
        {
            _timer.Stop();
            _timer.Elapsed -= CheckCookies;
            base.OnClosing();
        }
    }
}
