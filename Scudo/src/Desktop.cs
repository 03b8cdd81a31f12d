/*
 * A Windows Forms window hosts a WebView2 page served only from embedded resources under one fixed
 * origin, and the page drives the app by posting small JSON requests. Dispatch checks each
 * request, runs the work on a thread pool thread through InvokeWorker, and posts back a JSON reply
 * that carries the request id, plus progress messages for long operations. The busy flag allows
 * only one worker operation at a time, and only ClamAV scans and updates get a cancellation token.
 * Closing the window during an operation is deferred until that operation ends. Main either runs
 * the scheduled background job or opens a single window guarded by a session-wide mutex.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Scudo {
    sealed class Desktop : Form {
        /// <summary>
        /// The only address top-level navigation may reach; it is also the prefix stripped from
        /// resource URLs to find the embedded file name.
        /// </summary>
        const string Origin = "https://scudo.invalid/";
        /// <summary>
        /// Whitelist of request actions; Dispatch drops any message whose action is not listed
        /// here, without replying.
        /// </summary>
        static readonly string[] Actions = {
            "status", "security", "scan", "inspect", "signatures", "clamUpdate",
            "check", "install", "cancel", "schedule", "preference", "website", "instagram"
        };

        private readonly WebView2 web = new WebView2();
        /// <summary>
        /// Limits on the serializer, which both reads incoming requests and writes every outgoing
        /// reply.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer {
            MaxJsonLength = 1048576,
            RecursionLimit = 10
        };
        private readonly ClamEngine clam;
        private readonly Schedule schedule;
        private readonly string data;
        /// <summary>
        /// busy is held by one worker operation at a time, loading stops overlapping status reads,
        /// and restarting lets the window close without asking once an install has started.
        /// </summary>
        private bool busy, loading, restarting;
        /// <summary>
        /// Set only while a ClamAV scan or update runs, so it is null during other busy operations;
        /// the cancel action and the closing prompt both rely on this.
        /// </summary>
        private CancellationTokenSource cancellation;
        private readonly Label start = new Label();
        /// <summary>
        /// Set when the user chose to quit during a cancellable operation; Dispatch's finally block
        /// then closes the window.
        /// </summary>
        private bool quitWhenReady;

        private Desktop() {
            data = Schedule.Data;
            clam = new ClamEngine(Path.Combine(data, "ClamAV"));
            schedule = new Schedule(data);
            Text = "Shield  ·  Ixvedor Tech";
            StartPosition = FormStartPosition.CenterScreen;
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            System.Drawing.Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            double dpi;
            // Scale factor from the screen DPI, for example 144 / 96 = 1.5, which gives a
            // requested size of 1950 x 1308 before the working-area caps apply.
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) dpi = graphics.DpiX / 96.0;
            // Caps the minimum size at the working area so it never exceeds a small screen.
            MinimumSize = new System.Drawing.Size(Math.Min(area.Width, 760), Math.Min(area.Height, 520));
            Size = new System.Drawing.Size(
                Math.Min(area.Width - 34, (int)(1300 * dpi)),
                Math.Min(area.Height - 32, (int)(872 * dpi)));
            BackColor = System.Drawing.Color.FromArgb(246, 247, 251);
            start.Text = "Apertura di Shield…";
            start.Font = new System.Drawing.Font("Segoe UI", 13F);
            start.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            start.Dock = DockStyle.Fill;
            web.Dock = DockStyle.Fill;
            web.AllowExternalDrop = false;
            Controls.Add(web);
            // The label is added after the web view and brought to front, so it covers the blank
            // page until navigation succeeds or Fail shows an error.
            Controls.Add(start);
            start.BringToFront();
            // Async setup runs once the window is visible; any failure in Open only shows the
            // error text on the label.
            Shown += async (sender, args) => {
                try { await Open(); }
                catch (Exception ex) { Fail(ex); }
            };
            FormClosing += (sender, args) => {
                // Intercepts only a user close while an operation runs; closes during a restart or
                // from Windows or the app go through.
                if (restarting || !busy || args.CloseReason != CloseReason.UserClosing) return;
                args.Cancel = true;
                // Captures the current source because the modal prompt pumps messages, and
                // Dispatch may finish and replace or dispose it meanwhile.
                var currentCancellation = cancellation;
                if (currentCancellation != null &&
                    MessageBox.Show(this, "Interrompere l’operazione in corso prima di uscire?", "Shield",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                    // The operation may have ended while the prompt was open; if so, the close is
                    // allowed right away.
                    if (!busy) args.Cancel = false;
                    else if (ReferenceEquals(cancellation, currentCancellation)) {
                        quitWhenReady = true;
                        currentCancellation.Cancel();
                    }
                } else if (currentCancellation == null) {
                    MessageBox.Show(this, "Attendi che Windows termini la richiesta in corso.", "Shield");
                }
            };
        }

        private void Fail(Exception ex) {
            start.Text = "Impossibile aprire Shield.\nVerifica l’installazione di Microsoft Edge WebView2 e riapri l’app.";
            start.Visible = true;
            start.BringToFront();
        }

        private async Task Open() {
            // The data folder must exist before WebView2 creates its profile folder inside it.
            Directory.CreateDirectory(data);
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(data, "Profilo"));
            await web.EnsureCoreWebView2Async(environment);
            CoreWebView2 core = web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // Only an exact match of Origin may load; links, redirects and reloads to any other
            // URL are cancelled.
            core.NavigationStarting += (sender, args) => args.Cancel = args.Uri != Origin;
            core.FrameNavigationStarting += (sender, args) => args.Cancel = true;
            core.NewWindowRequested += (sender, args) => args.Handled = true;
            core.DownloadStarting += (sender, args) => args.Cancel = true;
            core.PermissionRequested += (sender, args) => args.State = CoreWebView2PermissionState.Deny;
            var resources = new Dictionary<string, string> {
                { Origin, "text/html; charset=utf-8" },
                { "https://scudo.invalid/app.js", "text/javascript; charset=utf-8" },
                { "https://scudo.invalid/icons.js", "text/javascript; charset=utf-8" },
                { "https://scudo.invalid/style.css", "text/css; charset=utf-8" },
                { "https://scudo.invalid/inter.woff2", "font/woff2" },
                { "https://scudo.invalid/scudo.svg", "image/svg+xml" },
                { "https://scudo.invalid/ixvedor.png", "image/png" }
            };
            // Catches every request, including external ones, so anything not in the table gets a
            // 403 response.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (sender, args) => {
                string uri = args.Request.Uri;
                string type;
                if (args.Request.Method != "GET" || !resources.TryGetValue(uri, out type)) {
                    args.Response = environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
                    return;
                }
                // Maps the URL to a resource name, for example app.js becomes Scudo.ui.app.js and
                // the bare origin becomes Scudo.ui.index.html.
                string name = uri == Origin ? "index.html" : uri.Substring(Origin.Length);
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Scudo.ui." + name);
                args.Response = environment.CreateWebResourceResponse(stream, 200, "OK",
                    "Content-Type: " + type
                    + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: frame-ancestors 'none'");
            };
            // Requests posted by the page are handled by Dispatch.
            core.WebMessageReceived += Dispatch;
            // Hides the startup label only on success; a failed navigation shows the error text
            // instead.
            core.NavigationCompleted += (sender, args) => {
                if (args.IsSuccess) {
                    start.Visible = false;
                    web.Focus();
                } else Fail(new InvalidOperationException(args.WebErrorStatus.ToString()));
            };
            core.Navigate(Origin);
        }

        /// <summary>
        /// Drops the message if the window is gone or the page is no longer at Origin, so late
        /// results and progress updates are discarded.
        /// </summary>
        private void Send(object message) {
            if (IsDisposed || Disposing || web.IsDisposed ||
                web.CoreWebView2 == null || web.CoreWebView2.Source != Origin) return;
            web.CoreWebView2.PostWebMessageAsJson(json.Serialize(message));
        }

        /// <summary>
        /// Error reply shape that the page receives as result, with ok set to false and the text to
        /// show.
        /// </summary>
        private static object Error(string message) {
            return new { ok = false, message };
        }

        /// <summary>
        /// Shows a modal picker and returns null when the user cancels; the kind "file" opens a
        /// file dialog and any other kind opens a folder dialog.
        /// </summary>
        private string Choose(string kind) {
            if (kind == "file") {
                using (var dialog = new OpenFileDialog {
                    CheckFileExists = true, Multiselect = false, RestoreDirectory = true,
                    DereferenceLinks = false, Title = "Scegli il file da analizzare"
                }) return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
            }
            using (var dialog = new FolderBrowserDialog {
                Description = "Scegli una cartella o un’unità da analizzare", ShowNewFolderButton = false
            }) return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
        }

        /// <summary>
        /// Properties are lowercase so JavaScriptSerializer matches the JSON keys; a key that is
        /// absent keeps its default, so a missing id stays 0 and the request is rejected.
        /// </summary>
        internal sealed class Request {
            public int id { get; set; }
            public string action { get; set; }
            public string kind { get; set; }
            public string engine { get; set; }
            public bool value { get; set; }
            public bool automatic { get; set; }
            public bool? oldApp { get; set; }
            public bool? oldDb { get; set; }
        }

        /// <summary>
        /// Runs on a thread pool thread; ClamAV work and app update checks and installs go through
        /// Schedule.Exclusive, and a scan with an unknown engine falls through to the error reply.
        /// </summary>
        private object InvokeWorker(Request r, string path, CancellationToken token, Action<string> progress) {
            switch (r.action) {
                case "preference":
                    return schedule.Change(r.kind, r.value, r.oldApp, r.oldDb);
                case "inspect":
                    return Inspect.FileCheck(path);
                case "scan":
                    if (r.engine == "clam") return Schedule.Exclusive(() => clam.Scan(r.kind, path, progress, token));
                    if (r.engine == "defender") return Protection.Scan(r.kind, path);
                    break;
                case "signatures":
                    return Protection.UpdateSignatures();
                case "clamUpdate":
                    return Schedule.Exclusive(delegate() {
                        return schedule.Record(false, r.automatic, () => clam.Update(progress, token));
                    });
                case "check":
                    return Schedule.Exclusive(() => schedule.Record(true, r.automatic, Updates.Check));
                case "install":
                    return Schedule.Exclusive(() => schedule.Record(true, false, Updates.Install));
            }
            return Error("Comando non disponibile.");
        }

        private async void Dispatch(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            // Ignores messages from other sources, messages sent while the page is not at Origin,
            // and anything over 512 characters.
            if (e.Source != Origin || web.CoreWebView2.Source != Origin || e.WebMessageAsJson.Length > 512) return;
            Request r;
            // Malformed JSON gets no reply at all.
            try { r = json.Deserialize<Request>(e.WebMessageAsJson); } catch { return; }
            if (r == null || r.id < 1 || Array.IndexOf(Actions, r.action) < 0) return;
            int id = r.id;
            // Records whether this call took the busy flag, so the finally block releases it only
            // for the operation that holds it.
            bool started = false;
            try {
                // Status reads bypass busy and use the separate loading flag, so they work while a
                // scan runs.
                if (r.action == "status") {
                    if (loading) { Send(new { id, result = Error("Lettura già in corso.") }); return; }
                    loading = true;
                    try {
                        // Gathers everything on the thread pool; the version keeps three parts,
                        // for example 1.4.2, and a build of 22000 or higher is reported as Windows
                        // 11.
                        var result = await Task.Run(() => new {
                            ok = true,
                            protection = Protection.Status(),
                            clam = clam.Status(),
                            schedule = schedule.Snapshot(),
                            version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3),
                            windows = Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows 10"
                        });
                        Send(new { id, result });
                    } finally { loading = false; }
                    return;
                }
                if (r.action == "schedule") {
                    object result = await Task.Run(() => schedule.Snapshot());
                    Send(new { id, result });
                    return;
                }
                if (r.action == "cancel") {
                    // Affects only ClamAV work; the reply is ok even when nothing was running.
                    if (cancellation != null) cancellation.Cancel();
                    Send(new { id, result = new { ok = true } });
                    return;
                }
                if (r.action == "website" || r.action == "instagram") {
                    string address = r.action == "instagram"
                        ? "https://www.instagram.com/uscorptech/" : "https://www.ixvedor.it/";
                    Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
                    Send(new { id, result = new { ok = true } });
                    return;
                }
                if (r.action == "security") {
                    Process.Start(new ProcessStartInfo("windowsdefender:") { UseShellExecute = true });
                    Send(new { id, result = new { ok = true } });
                    return;
                }
                if (busy) { Send(new { id, result = Error("È già in corso un’operazione.") }); return; }
                busy = started = true;
                string path = null;
                // Inspection always targets one chosen file, whatever kind the page sent.
                if (r.action == "inspect") r.kind = "file";
                if (r.action == "scan" || r.action == "inspect") {
                    if (r.kind == "file" || r.kind == "folder") {
                        // The picker opens on a later message-loop turn instead of inside the
                        // WebView2 event; the window may have closed meanwhile, and then no reply
                        // is sent.
                        await Task.Yield();
                        if (IsDisposed || Disposing) return;
                        path = Choose(r.kind);
                        // A dismissed picker gets a cancelled reply, not an error.
                        if (path == null) { Send(new { id, result = new { cancelled = true } }); return; }
                    }
                    // Kinds other than file or folder reach validation with a null path.
                    if (!Protection.ValidTarget(r.kind, path)) {
                        Send(new { id, result = Error("Scegli un percorso su un disco locale.") });
                        return;
                    }
                }
                CancellationToken token = CancellationToken.None;
                // Only ClamAV scans and updates can be cancelled; other operations get
                // CancellationToken.None.
                if (r.action == "clamUpdate" || (r.action == "scan" && r.engine == "clam")) {
                    cancellation = new CancellationTokenSource();
                    token = cancellation.Token;
                }
                // The UI context is captured so that progress callbacks from the worker thread
                // post Send back onto the UI thread.
                SynchronizationContext context = SynchronizationContext.Current;
                Action<string> progress = message => context.Post(_ => Send(new { id, progress = message }), null);
                object outcome = await Task.Run(() => InvokeWorker(r, path, token, progress));
                Send(new { id, result = outcome });
                if (r.action == "install") {
                    // Serializing and parsing the outcome again turns it into a dictionary, which
                    // lets the code read a started field on any result; restarting is set only
                    // when that field is the boolean true.
                    var response = json.Deserialize<Dictionary<string, object>>(json.Serialize(outcome));
                    restarting = response.ContainsKey("started") && Equals(response["started"], true);
                }
            }
            catch (OperationCanceledException) { Send(new { id, result = Error("Operazione interrotta.") }); }
            catch (TimeoutException) { Send(new { id, result = Error("Tempo di attesa esaurito. Verifica la rete e riprova.") }); }
            catch (Exception) { Send(new { id, result = Error("Operazione non riuscita. Controlla l’accesso, lo spazio libero e la connessione.") }); }
            finally {
                // Only the call that took busy clears it and disposes its token; Close then
                // re-enters FormClosing with busy false, so the close goes through.
                if (started) {
                    if (cancellation != null) cancellation.Dispose();
                    cancellation = null;
                    busy = false;
                    if (restarting || quitWhenReady) Close();
                }
            }
        }

        /// <summary>
        /// Windows Forms and WebView2 need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            // Any argument means no window; an unrecognized argument exits with code 2, and an
            // exception in the scheduled job exits with code 1.
            if (args.Length != 0) {
                Environment.ExitCode = 2;
                if (args.Length == 1 && args[0] == "/scheduled") {
                    try { Environment.ExitCode = Schedule.Background(); } catch { Environment.ExitCode = 1; }
                }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool first;
            // The session-local named mutex allows one window per user session; a second launch
            // shows a message and exits, and the first one holds the mutex until its window
            // closes.
            using (var mutex = new Mutex(true, @"Local\IxvedorTech.Scudo.App", out first)) {
                if (!first) {
                    MessageBox.Show("Shield è già aperto o in aggiornamento.", "Shield");
                    return;
                }
                try { Application.Run(new Desktop()); }
                finally { mutex.ReleaseMutex(); }
            }
        }
    }
}
