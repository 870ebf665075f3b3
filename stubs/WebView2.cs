// Stand-in for the WebView2 control and its Edge runtime, which exist only on Windows; built in
// where the OS is not Windows. It renders nothing: it shows the text of the page it is given.
using System;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>
        /// Both folders are ignored and this always succeeds, unlike the real CreateAsync, which
        /// uses them and fails when the runtime is missing.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly Label _view;
        public CoreWebView2(Label view) { _view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
#pragma warning disable 0067 // never raised: the stand-in has no pages that could ask for a window
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore 0067

        public void NavigateToString(string html)
        {
            _view.Text = PageText(html);
        }

        public void Navigate(string uri)
        {
            // The page is fetched synchronously on the calling thread and any error is shown as
            // text, unlike the real Navigate, which returns at once and loads the page in the
            // browser process.
            try
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    _view.Text = uri + "\n\n" + PageText(client.DownloadString(uri));
                }
            }
            catch (Exception ex) { _view.Text = uri + "\n\n" + ex.Message; }
        }

        // Tags, style and script are left out; what is left is one line a piece of text.
        private static string PageText(string html)
        {
            string text = Regex.Replace(html, @"<(style|script)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, @"<[^>]*>", "\n"));
            return string.Join("\n", Regex.Split(text, @"\s*\n\s*")).Trim();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private readonly Label _view = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        public WebView2() { Controls.Add(_view); }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(_view);
            return Task.FromResult(0);
        }
    }
}
