/*
 * Stand-in for the Microsoft.Web.WebView2 WinForms control and the parts of its Core API that
 * Desktop uses, built into Shield where the WebView2 renderer cannot run (Mono, or the build
 * property WebView2Stub=true). It renders nothing. Navigate asks the host for the page and for
 * every resource that the page and its style sheet name, through WebResourceRequested, and reads
 * each stream the host returns. Each JSON line typed on standard input arrives as
 * WebMessageReceived from the current page, and PostWebMessageAsJson writes one line to standard
 * output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown }

    public sealed class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public sealed class CoreWebView2WebResourceResponse {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public string Headers { get; set; }
    }

    public sealed class CoreWebView2WebResourceRequest {
        public string Uri { get; internal set; }
        public string Method { get; internal set; }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs {
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    /// <summary>
    /// Every setting here starts false. In WebView2 most of them start true, such as context menus,
    /// dev tools and accelerator keys.
    /// </summary>
    public sealed class CoreWebView2Settings {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public sealed class CoreWebView2 {
        private readonly Control host;
        private bool filtered;
        private Thread reader;
        internal CoreWebView2(Control host) { this.host = host; Settings = new CoreWebView2Settings(); }

        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
#pragma warning disable 0067 // A page that renders nothing opens no frame, window, download or permission prompt.
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore 0067

        /// <summary>
        /// Any call here turns on every request, whatever uri and context are given. WebView2
        /// raises WebResourceRequested only for requests that match a registered filter's pattern
        /// and context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { filtered = true; }

        /// <summary>
        /// The whole load runs synchronously, and NavigationCompleted is raised before Navigate
        /// returns. WebView2's Navigate returns at once and completes later.
        /// </summary>
        public void Navigate(string uri) {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) return;
            string page;
            bool success = Request(uri, out page) == 200;
            if (success) Source = uri;
            // The page and its style sheet name the other resources, each fetched once.
            var queue = new Queue<string>(new[] { page ?? "" });
            var seen = new HashSet<string> { uri };
            while (queue.Count > 0)
                foreach (Match link in Regex.Matches(queue.Dequeue(), @"(?:src|href)=""([^""#]+)""|url\(['""]?([^'"")]+)")) {
                    string target = new Uri(new Uri(uri), link.Groups[1].Success ? link.Groups[1].Value : link.Groups[2].Value).AbsoluteUri;
                    string text;
                    if (seen.Add(target) && Request(target, out text) == 200) queue.Enqueue(text);
                }
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
            if (success) StartInput();
        }

        /// <summary>
        /// Returns the status the host answered (0 for none) and the body as text; every request
        /// is logged on standard error.
        /// </summary>
        private int Request(string uri, out string body) {
            body = null;
            var args = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri, Method = "GET" } };
            if (filtered && WebResourceRequested != null) WebResourceRequested(this, args);
            int status = args.Response == null ? 0 : args.Response.StatusCode;
            if (args.Response != null && args.Response.Content != null)
                using (Stream content = args.Response.Content) using (var copy = new MemoryStream()) {
                    content.CopyTo(copy);
                    body = Encoding.UTF8.GetString(copy.ToArray());
                }
            Console.Error.WriteLine("webview2: GET " + uri + " " + status);
            return status;
        }

        /// <summary>One reader for the whole run, however often the host navigates.</summary>
        private void StartInput() {
            if (reader != null) return;
            reader = new Thread(() => {
                string line;
                while ((line = Console.In.ReadLine()) != null) {
                    string message = line.Trim();
                    if (message.Length == 0 || host.IsDisposed) continue;
                    host.BeginInvoke((Action)(() => {
                        if (WebMessageReceived != null)
                            WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = message });
                    }));
                }
            }) { IsBackground = true };
            reader.Start();
        }

        /// <summary>
        /// This stub writes the JSON as one line to standard output. WebView2 delivers it to the
        /// page's script as a message event.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control {
        public bool AllowExternalDrop { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored and the core is created at once. WebView2 starts a
        /// browser process and completes the task later.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}
