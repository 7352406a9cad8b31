// A stand-in for CefSharp.Wpf.ChromiumWebBrowser: a plain WPF control that keeps its handlers and bound objects.
// No browser is ever created behind it, so IsBrowserInitialized stays false and loading or running script fails
// the way the real control does before its browser exists.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly ObjectRepository _javascriptObjectRepository = new ObjectRepository();

        /// <summary>
        /// Declared but never raised in this stub; CefSharp raises it once the browser has been
        /// created.
        /// </summary>
        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;

        public IContextMenuHandler MenuHandler { get; set; }

        public ILifeSpanHandler LifeSpanHandler { get; set; }

        public IPermissionHandler PermissionHandler { get; set; }

        public IRequestHandler RequestHandler { get; set; }

        public IJavascriptObjectRepository JavascriptObjectRepository => _javascriptObjectRepository;

        public bool IsBrowserInitialized { get; private set; }

        public Task<LoadUrlAsyncResponse> LoadUrlAsync(string url)
        {
            ThrowIfBrowserNotInitialized();
            return Task.FromResult<LoadUrlAsyncResponse>(null);
        }

        public void ExecuteScriptAsync(string script)
        {
            ThrowIfBrowserNotInitialized();
        }

        public IBrowser GetBrowser()
        {
            ThrowIfBrowserNotInitialized();
            return null;
        }

        /// <summary>
        /// Only clears the bound objects and event subscribers, while CefSharp's Dispose also
        /// closes the underlying browser.
        /// </summary>
        public void Dispose()
        {
            _javascriptObjectRepository.Dispose();
            IsBrowserInitializedChanged = null;
        }

        private void ThrowIfBrowserNotInitialized()
        {
            if (!IsBrowserInitialized)
            {
                throw new InvalidOperationException("Browser is not yet initialized.");
            }
        }

        private class ObjectRepository : IJavascriptObjectRepository
        {
            private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

            public void Register(string name, object objectToBind, bool isAsync, BindingOptions options = null)
            {
                if (_objects.ContainsKey(name))
                {
                    throw new ArgumentException("Object already bound with name: " + name, nameof(name));
                }
                _objects.Add(name, objectToBind);
            }

            public void Dispose()
            {
                _objects.Clear();
            }
        }
    }
}
