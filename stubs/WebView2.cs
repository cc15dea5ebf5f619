// Stand-in for the WebView2 renderer (Microsoft.Web.WebView2), whose control needs the Edge
// WebView2 Runtime and crashes under Mono. It holds only the members that MainWindow uses: pages
// are read through the host-to-folder mapping, and the control shows each page's title, address
// and links; a click on a link asks the host what a browser would ask it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored in this stub and the call completes at once. The
        /// real control starts a browser process for that environment and finishes asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These flags are only stored, and nothing in this stub reads them; the real control
        /// applies them to the view.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Completed = new TaskCompletionSource<bool>();
        public void Complete() { Completed.TrySetResult(true); }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(); }
    }

    public class CoreWebView2
    {
        readonly Control view;
        readonly Dictionary<string, string> folders = new Dictionary<string, string>();

        internal CoreWebView2(Control view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning disable 67
        // Never raised: there is no renderer process here that could fail.
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore 67

        /// <summary>
        /// Only the host and folder are kept; accessKind is ignored in this stub, whereas the real
        /// control applies it to requests for that host.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = folderPath;
        }

        /// <summary>
        /// The stub raises NavigationStarting and NavigationCompleted synchronously inside this
        /// call. The real Navigate returns at once and raises both events later.
        /// </summary>
        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            string file = Find(uri);
            if (file != null) Show(new Uri(uri), File.ReadAllText(file));
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = file != null });
        }

        /// <summary>
        /// The file behind an https address on a mapped host, or null when there is none.
        /// </summary>
        string Find(string address)
        {
            Uri uri;
            string folder;
            if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || uri.Scheme != "https" || !folders.TryGetValue(uri.Host, out folder)) return null;
            string file = Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
            return File.Exists(file) ? file : null;
        }

        void Show(Uri page, string html)
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true };
            string title = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline).Groups[1].Value;
            panel.Controls.Add(new Label { Text = title + " – " + page.AbsoluteUri, AutoSize = true });
            foreach (Match a in Regex.Matches(html, @"<a\s([^>]*)>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                string attributes = a.Groups[1].Value;
                string target = new Uri(page, Regex.Match(attributes, "href=\"([^\"]*)\"").Groups[1].Value).AbsoluteUri;
                var link = new LinkLabel { Text = a.Groups[2].Value, AutoSize = true };
                link.LinkClicked += (s, e) => Click(target, Regex.IsMatch(attributes, @"(^|\s)download\b"), attributes.Contains("\"_blank\""));
                panel.Controls.Add(link);
            }
            view.Controls.Clear();
            view.Controls.Add(panel);
        }

        async void Click(string target, bool download, bool newWindow)
        {
            if (download)
            {
                string file = Find(target);
                if (file == null) return;
                string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                var starting = new CoreWebView2DownloadStartingEventArgs { ResultFilePath = Path.Combine(downloads, Path.GetFileName(file)) };
                DownloadStarting?.Invoke(this, starting);
                if (starting.Deferral != null) await starting.Deferral.Completed.Task;
                if (!starting.Cancel) File.Copy(file, starting.ResultFilePath, true);
            }
            else if (newWindow)
            {
                var request = new CoreWebView2NewWindowRequestedEventArgs { Uri = target };
                NewWindowRequested?.Invoke(this, request);
                if (!request.Handled) Navigate(target);
            }
            else Navigate(target);
        }
    }
}
