// Stand-in for Synevan.Browser.WebControl, the embedded web browser control (outside code that is
// not in the tree and that no registry serves). A browser is not rebuilt: this holds only what the
// project calls, and shows no page.
using System;
using System.Windows.Controls;

namespace Synevan.Browser
{
    public class WebControl : ContentControl
    {
        /// <summary>The user agent that the application's web requests send.</summary>
        public static string TheUserAgent
        {
            get { return "Mozilla/5.0 (" + Environment.OSVersion.VersionString + ") Synevan.Browser/" + typeof(WebControl).Assembly.GetName().Version; }
        }
    }
}
