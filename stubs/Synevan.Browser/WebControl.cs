// Stand-in for Synevan.Browser.WebControl, the embedded web browser control, and its document types
// (outside code that is not in the tree and that no registry serves). A browser is not rebuilt: this
// holds only what the project calls, shows no page, and shows the address it was sent to instead.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Synevan.Browser
{
    /// <summary>An element of a loaded page.</summary>
    public interface IElement
    {
        /// <summary>The element's class attribute.</summary>
        string Class { get; }
    }

    /// <summary>A loaded page.</summary>
    public interface IDocument
    {
        /// <summary>Calls callback with the element clicked, on every click in the page.</summary>
        void ListenDocumentClick(Action<IElement> callback);
    }

    public class WebControl : ContentControl
    {
        private bool ready;

        public WebControl()
        {
            Loaded += OnLoaded;
        }

        /// <summary>Raised once, when the control is first loaded and can be navigated.</summary>
        public event EventHandler OnReady;

        /// <summary>Raised when a page has loaded; never here, as no page is loaded.</summary>
        public event EventHandler<IDocument> OnDocumentLoad;

        /// <summary>Asked whether a page may open a new window at the given address; no page asks here.</summary>
        public Func<string, bool> OnOpenWindow { get; set; }

        /// <summary>The address last navigated to.</summary>
        public string Url { get; private set; }

        /// <summary>The user agent that the application's web requests send.</summary>
        public static string TheUserAgent
        {
            get { return "Mozilla/5.0 (" + Environment.OSVersion.VersionString + ") Synevan.Browser/" + typeof(WebControl).Assembly.GetName().Version; }
        }

        /// <summary>Records the address and shows it; no page is loaded.</summary>
        public void Navigate(string url)
        {
            Url = url;
            Content = new TextBlock { Text = url, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (ready)
            {
                return;
            }
            ready = true;
            var handler = OnReady;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
