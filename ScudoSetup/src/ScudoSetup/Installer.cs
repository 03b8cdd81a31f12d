/*
 * Runs a per-user setup wizard for installing, updating or removing Shield. Main checks the
 * arguments, may hand off to Deployment.StartTemporaryUninstaller and exit, then holds a
 * session-wide named mutex while the Wizard form runs. The Wizard builds a fixed layout in one of
 * three modes: missing WebView2 runtime, installation options, or an information panel for update
 * and removal. Start then runs Deployment.Run on a worker thread and turns the form into a
 * completion screen. ActionButton draws the rounded buttons the Wizard uses.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ScudoSetup {
    internal sealed class ActionButton : Button {
        internal ActionButton() {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            DoubleBuffered = true;
        }

        /// <summary>
        /// Draws a rounded rectangle from four quarter arcs whose diameter is half the height. For
        /// the 159x42 apply button, diameter = 21, right = 159 - 21 - 1 = 137 and bottom = 42 - 21
        /// - 1 = 20, so the arcs meet the straight edges inside the client area.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A disabled button is always painted in a fixed gray, whatever its BackColor.
            Color fill = Enabled ? BackColor : Color.FromArgb(155, 164, 184);
            // Hover is tested against the cursor position at paint time, and the fill is darkened
            // by 10 percent.
            if (Enabled && ClientRectangle.Contains(PointToClient(Control.MousePosition)))
                fill = ControlPaint.Dark(fill, 0.10f);
            int diameter = Height / 2;
            int right = Width - diameter - 1, bottom = Height - diameter - 1;
            using (GraphicsPath path = new GraphicsPath())
            using (SolidBrush brush = new SolidBrush(fill)) {
                path.AddArc(0, 0, diameter, diameter, 180, 90);
                path.AddArc(right, 0, diameter, diameter, -90, 90);
                path.AddArc(right, bottom, diameter, diameter, 0, 90);
                path.AddArc(0, bottom, diameter, diameter, 90, 90);
                path.CloseFigure();
                // Clearing to the parent's colour blanks the corners outside the path, so they
                // blend with the form or panel behind.
                g.Clear(Parent.BackColor);
                g.FillPath(brush, path);
            }
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(ClientRectangle, -5, -5), ForeColor, fill);
        }
    }

    internal sealed class Wizard : Form {
        static readonly Color Ink = Color.FromArgb(22, 29, 51), Gray = Color.FromArgb(72, 84, 107),
                              Brand = Color.FromArgb(73, 89, 234), Background = Color.FromArgb(246, 247, 251);
        readonly Deployment install;
        readonly CheckBox desktop, launch, background;
        readonly ActionButton apply, cancel;
        readonly Label summary, headline;
        readonly ProgressBar working;
        readonly bool update, remove;
        /// <summary>
        /// busy blocks re-entry into Start and blocks user-initiated closing while work runs; once
        /// completed is set, the apply button closes the form instead of starting again.
        /// </summary>
        bool busy, completed;

        /// <summary>
        /// Creates a single-line label and adds it to parent. UseMnemonic is off, so an '&amp;' in
        /// the text is shown literally, and AutoEllipsis trims text that does not fit.
        /// </summary>
        Label Caption(Control parent, string text, int x, int y, int width, int height, float points, bool bold, Color color) {
            Label label = new Label {
                Text = text,
                ForeColor = color,
                AutoEllipsis = true,
                UseMnemonic = false,
                Font = new Font("Segoe UI", points, bold ? FontStyle.Bold : FontStyle.Regular),
                Bounds = new Rectangle(x, y, width, height),
                TextAlign = ContentAlignment.MiddleLeft
            };
            parent.Controls.Add(label);
            return label;
        }

        internal Wizard(Deployment deployment, bool upgrading, bool removing) {
            install = deployment;
            update = upgrading;
            remove = removing;
            desktop = new CheckBox();
            launch = new CheckBox();
            background = new CheckBox();
            apply = new ActionButton();
            cancel = new ActionButton();
            working = new ProgressBar();
            // Any non-null result from Installed counts as an existing installation, which changes
            // the action label and the checkbox defaults below.
            bool installed = install.Installed() != null;
            // Removal never needs the runtime, so the check is skipped in that mode.
            bool runtime = remove || Deployment.RuntimePresent();
            // Removal takes precedence. Otherwise an existing install or the /update switch gives
            // "Aggiorna", and only a fresh machine gives "Installa".
            string action = remove ? "Disinstalla" : installed || update ? "Aggiorna" : "Installa";
            SuspendLayout();
            // The layout below uses 96-DPI coordinates, and DPI auto-scaling resizes it on
            // higher-DPI screens.
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10);
            BackColor = Background;
            ForeColor = Ink;
            Text = action + " Shield";
            ClientSize = new Size(540, 398);
            Icon = Icon.ExtractAssociatedIcon(Deployment.Source);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Controls.Add(new Panel() { BackColor = Color.White, Bounds = new Rectangle(0, 0, 540, 83) });
            // The panel just added is the last control in the collection; this is how it is
            // retrieved for its children.
            Control header = Controls[Controls.Count - 1];
            header.Controls.Add(new PictureBox() { Image = new Icon(Icon, 48, 48).ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(31, 17, 48, 48) });
            Caption(header, "Shield", 91, 11, 300, 33, 17, true, Ink);
            Caption(header, "Ixvedor Tech", 92, 42, 300, 25, 10, false, Gray);
            Caption(header, "v" + Deployment.Release.ToString(3), 365, 23, 144, 34, 10, true, Brand)
                .TextAlign = ContentAlignment.MiddleRight;
            headline = Caption(this, Text, 27, 99, 484, 44, 18, true, Ink);
            summary = Caption(this, remove
                ? "Verranno rimossi Shield e i collegamenti. Per eliminare anche i dati locali e l’eventuale motore ClamAV, cancella poi questa cartella."
                : "Shield è gratuito e si installa solo per te. Controlla su ixvedor.it le firme di ClamAV ogni giorno e le versioni dell’app ogni 7 giorni.",
                29, 147, 484, 53, 10.5f, false, Gray);
            Controls.Add(new Panel() { BackColor = Color.White, Bounds = new Rectangle(30, 213, 480, 92) });
            Control panel = Controls[Controls.Count - 1];
            // The checkboxes appear only for an install or reinstall with the runtime present. In
            // every other case the panel shows a folder path, and the unattached checkboxes keep
            // their default unchecked state.
            if (remove || update || !runtime) {
                Caption(panel, remove ? "Dati che resteranno sul PC" : "Cartella di installazione", 14, 9, 450, 25, 10, true, Ink);
                Caption(panel, remove ? "%LOCALAPPDATA%\\Ixvedor\\Scudo" : install.Folder, 14, 35, 450, 49, 9.5f, false, Gray);
            } else {
                desktop.Bounds = new Rectangle(18, 3, 444, 28);
                desktop.Text = "Crea un collegamento sul desktop";
                // The desktop option starts checked only when Shield is already installed with a
                // desktop shortcut.
                desktop.Checked = installed && install.HasDesktop;
                launch.Bounds = new Rectangle(18, 31, 444, 28);
                launch.Text = "Apri Shield al termine dell’installazione";
                launch.Checked = true;
                background.Bounds = new Rectangle(18, 59, 444, 28);
                background.Text = "Controlla gli aggiornamenti anche con Shield chiuso";
                // A fresh install defaults to background checks on. A reinstall reads the current
                // scheduler setting, and any failure while reading leaves the option unchecked.
                try { background.Checked = !installed || install.Scheduler.Read().background; }
                catch { background.Checked = false; }
                panel.Controls.AddRange(new Control[] { desktop, launch, background });
            }
            working.Bounds = new Rectangle(30, 311, 480, 5);
            working.Visible = false;
            working.Style = ProgressBarStyle.Marquee;
            cancel.Text = "Annulla";
            cancel.Bounds = new Rectangle(225, 330, 116, 42);
            cancel.BackColor = Color.FromArgb(229, 233, 245);
            cancel.ForeColor = Ink;
            cancel.DialogResult = DialogResult.Cancel;
            apply.Bounds = new Rectangle(351, 330, 159, 42);
            apply.BackColor = remove ? Color.FromArgb(186, 47, 68) : Brand;
            apply.ForeColor = Color.White;
            apply.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            apply.Text = action;
            Controls.Add(working);
            Controls.Add(cancel);
            Controls.Add(apply);
            // In removal mode Enter triggers Annulla, so pressing Enter does not uninstall.
            AcceptButton = remove ? (IButtonControl)cancel : apply;
            CancelButton = cancel;
            FormClosing += delegate(object s, FormClosingEventArgs e) {
                // Only closes started by the user are blocked; other close reasons, such as a
                // Windows shutdown, pass through even while busy.
                if (busy && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
            };
            // Without the runtime, the apply button opens the download page and never starts
            // Start. If the browser cannot be launched, the address is shown in a message box
            // instead.
            if (!runtime) {
                headline.Text = "Serve Microsoft Edge WebView2";
                summary.Text = "Installa WebView2 Runtime Evergreen dal sito Microsoft, poi riapri il programma di installazione di Shield.";
                apply.Text = "Apri Microsoft";
                apply.Click += delegate {
                    try { Process.Start("https://developer.microsoft.com/microsoft-edge/webview2/#download"); }
                    catch { MessageBox.Show(this, "https://developer.microsoft.com/microsoft-edge/webview2/"); }
                };
            } else {
                apply.Click += delegate { Start(); };
                // In update mode the work starts by itself as soon as the form first appears.
                if (update) Shown += delegate { Start(); };
            }
            ResumeLayout(true);
        }

        /// <summary>
        /// Runs on the UI thread. Only the Deployment.Run call moves to the thread pool, and the
        /// code after the await continues on the UI thread.
        /// </summary>
        async void Start() {
            if (busy) return;
            if (completed) { Close(); return; }
            // Checkbox state is captured here because the worker delegate must not touch controls.
            bool useDesktop = desktop.Checked;
            // The background choice is applied only in the mode that shows the checkbox.
            if (!remove && !update) install.Background = background.Checked;
            busy = working.Visible = true;
            apply.Enabled = cancel.Enabled = desktop.Enabled = launch.Enabled = background.Enabled = false;
            string previous = summary.Text;
            summary.Text = update ? "Attendo la chiusura di Shield per completare l’aggiornamento…"
                         : remove ? "Rimozione in corso…" : "Installazione in corso…";
            try {
                // An exception thrown inside Run is rethrown at the await and handled by the catch
                // below.
                await System.Threading.Tasks.Task.Run(delegate { install.Run(update, remove, useDesktop); });
                completed = true;
            } catch (Exception ex) {
                summary.Text = previous;
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            } finally {
                busy = working.Visible = false;
                apply.Enabled = cancel.Enabled = desktop.Enabled = launch.Enabled = background.Enabled = true;
            }
            // ScheduleError is reported only outside update mode; the install itself has still
            // succeeded.
            if (install.ScheduleError && !update)
                MessageBox.Show(this, "Shield è installato. Windows non ha confermato l’attività pianificata. Verifica Aggiornamenti in Impostazioni.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Update mode always relaunches the client, while install mode does so only if
            // requested. A successful launch closes the wizard at once, and a failed launch falls
            // through to the completion screen with a hint.
            if (!remove && (update || launch.Checked)) {
                try {
                    Process.Start(new ProcessStartInfo(install.Client) { WorkingDirectory = install.Folder, UseShellExecute = false });
                    Close();
                    return;
                } catch {
                    summary.Text = "Shield è installato. Aprilo dal menu Start di Windows.";
                }
            }
            // This message applies only when no launch was requested, so it does not overwrite the
            // hint from a failed launch.
            if (!remove && !(update || launch.Checked)) summary.Text = "Puoi aprire Shield dal menu Start di Windows.";
            if (remove) summary.Text = "Shield è stato disinstallato.";
            headline.Text = remove ? "Rimozione completata" : "Installazione completata";
            // The options are locked and Annulla is hidden, leaving "Fine" as the only action.
            desktop.Enabled = launch.Enabled = background.Enabled = cancel.Visible = false;
            apply.BackColor = Brand;
            apply.Text = "Fine";
            // Both Enter and Escape now press "Fine". Because completed is true, Start just closes
            // the form.
            AcceptButton = CancelButton = apply;
        }
    }

    internal static class Program {
        /// <summary>
        /// Exit codes: 2 for unrecognised arguments, 1 for any exception shown to the user, and 0
        /// otherwise.
        /// </summary>
        [STAThread] private static int Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try {
                // Each switch is accepted only as the single argument, with an exact,
                // case-sensitive match.
                bool removeOnly = args.Length == 1 && args[0] == "/uninstall";
                bool update = args.Length == 1 && args[0] == "/update";
                if (args.Length != 0 && !removeOnly && !update) return 2;
                Deployment deployment = new Deployment();
                // Outside update mode, StartTemporaryUninstaller returning true ends this process
                // with success and without showing any UI.
                if (!update && deployment.StartTemporaryUninstaller()) return 0;
                bool fresh;
                // The Local\ prefix limits the mutex to the current logon session. fresh is false
                // when another setup instance already owns it.
                using (Mutex mutex = new Mutex(true, @"Local\IxvedorTech.Scudo.Setup", out fresh)) {
                    // The duplicate-instance error reaches the outer catch, so it is shown as a
                    // warning and Main returns 1.
                    if (!fresh) throw new IOException("Il programma di installazione di Shield è già aperto.");
                    try { Application.Run(new Wizard(deployment, update, removeOnly)); }
                    finally { mutex.ReleaseMutex(); }
                }
                return 0;
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "Shield", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
        }
    }
}
