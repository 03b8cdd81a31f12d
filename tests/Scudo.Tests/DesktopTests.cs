using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Scudo.Tests {
    /// <summary>
    /// Shield as a user starts it, in its window under Xvfb, with its page answering through the
    /// WebView2 stand-in: messages typed on standard input, replies read from standard output.
    /// </summary>
    public class DesktopTests {
        private sealed class Shield : IDisposable {
            private readonly Process process;
            private readonly BlockingCollection<Dictionary<string, object>> replies = new BlockingCollection<Dictionary<string, object>>();
            internal readonly List<string> Progress = new List<string>();

            /// <summary>
            /// HOME and TMPDIR point inside the fixture root, so the quick scan's Downloads and
            /// temporary folders belong to the test. Removing XDG_DATA_HOME leaves the data folder
            /// under HOME/.local/share, where the test puts the engine.
            /// </summary>
            internal Shield(Fixture f, string server) {
                string app = Path.Combine(f.Root, "app"), built = Path.GetDirectoryName(typeof(DesktopTests).Assembly.Location);
                Directory.CreateDirectory(app);
                File.Copy(Path.Combine(built, "Shield.exe"), Path.Combine(app, "Shield.exe"));
                File.WriteAllText(Path.Combine(app, "Shield.exe.config"), "<configuration><appSettings><add key=\"server\" value=\"" + server + "\"/></appSettings></configuration>");
                var start = new ProcessStartInfo("mono", "\"" + Path.Combine(app, "Shield.exe") + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
                start.EnvironmentVariables["HOME"] = Path.Combine(f.Root, "home");
                start.EnvironmentVariables["TMPDIR"] = Directory.CreateDirectory(Path.Combine(f.Root, "tmp")).FullName;
                start.EnvironmentVariables.Remove("XDG_DATA_HOME");
                process = Process.Start(start);
                process.OutputDataReceived += (sender, line) => { if (line.Data != null && line.Data.StartsWith("{")) replies.Add(Fixture.Json(line.Data)); };
                process.ErrorDataReceived += delegate { };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            internal void Send(string json) { process.StandardInput.WriteLine(json); process.StandardInput.Flush(); }

            internal Dictionary<string, object> Ask(int id, string json) { Send(json); return Wait(id); }

            /// <summary>The result for id; the progress lines before it are kept in Progress.</summary>
            internal Dictionary<string, object> Wait(int id) {
                Dictionary<string, object> reply;
                // Each reply is taken off the queue, and one that carries another id is skipped,
                // not kept. The wait for the next reply lasts up to 90 seconds, and a timeout ends
                // the wait with TimeoutException.
                while (replies.TryTake(out reply, TimeSpan.FromSeconds(90))) {
                    if (!Equals(reply["id"], id)) continue;
                    if (reply.ContainsKey("result")) return (Dictionary<string, object>)reply["result"];
                    // A reply for this id without a result is taken as a progress line.
                    Progress.Add((string)reply["progress"]);
                }
                throw new TimeoutException("Nessuna risposta a " + id);
            }

            /// <summary>
            /// Kill throws InvalidOperationException when Shield has already exited, so that case
            /// is ignored.
            /// </summary>
            public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } process.Dispose(); }
        }

        /// <summary>Answers every request with a catalog signed by a key that Shield does not hold.</summary>
        private static HttpListener Server(out string address) {
            // Binding to port 0 picks a free port, which is released so that HttpListener can take
            // it.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"; probe.Stop();
            var listener = new HttpListener(); listener.Prefixes.Add(address); listener.Start();
            string signature = new string('A', 512);
            new Thread(() => {
                while (listener.IsListening) {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                    // A path ending in latest.json gets a release description. Any other path gets
                    // a catalog whose payload is only the header line.
                    string body = context.Request.Url.AbsolutePath.EndsWith("latest.json")
                        ? "{\"version\":\"9.0.0\",\"size\":1000,\"sha256\":\"" + new string('a', 64) + "\",\"signature\":\"" + signature + "\"}"
                        : "{\"payload\":\"" + Convert.ToBase64String(Encoding.ASCII.GetBytes("Scudo/clamav/1\n")) + "\",\"signature\":\"" + signature + "\"}";
                    byte[] bytes = Encoding.ASCII.GetBytes(body);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Fact]
        public void PageActionsReachScanUpdatesAndCancel() {
            using (var f = new Fixture()) {
                // The engine goes under the fixture's HOME/.local/share. The infected file in
                // HOME/Downloads falls inside the quick scan's folders.
                f.Engine("home/.local/share/Ixvedor/Scudo/ClamAV", "sleep 2\n");
                string bad = f.Write("home/Downloads/infetto.txt", Fixture.Infected);
                string address;
                using (HttpListener server = Server(out address))
                using (var shield = new Shield(f, address)) {
                    Assert.Equal(true, shield.Ask(1, "{\"id\":1,\"action\":\"schedule\"}")["ok"]);
                    var scan = shield.Ask(2, "{\"id\":2,\"action\":\"scan\",\"engine\":\"clam\",\"kind\":\"quick\"}");
                    Assert.Equal(1, scan["infected"]);
                    Assert.Contains("Avvio di ClamAV…", shield.Progress);
                    // Scan 3 is sent without waiting. The 500 ms pause lets it start before the
                    // cancel is sent, and that scan's result then reports the interruption.
                    shield.Send("{\"id\":3,\"action\":\"scan\",\"engine\":\"clam\",\"kind\":\"quick\"}");
                    Thread.Sleep(500);
                    Assert.Equal(true, shield.Ask(4, "{\"id\":4,\"action\":\"cancel\"}")["ok"]);
                    Assert.Equal("Operazione interrotta.", shield.Wait(3)["message"]);
                    // The check action reads latest.json and refuses its signature, while
                    // clamUpdate refuses the catalog with Definitions' own message.
                    Assert.Equal("Firma del catalogo non valida. Aggiornamento bloccato.", shield.Ask(5, "{\"id\":5,\"action\":\"check\"}")["message"]);
                    Assert.Equal("Catalogo delle firme non valido. Aggiornamento bloccato.", shield.Ask(6, "{\"id\":6,\"action\":\"clamUpdate\"}")["message"]);
                    Assert.Equal("Comando non disponibile.", shield.Ask(7, "{\"id\":7,\"action\":\"scan\",\"engine\":\"altro\",\"kind\":\"quick\"}")["message"]);
                    // A scan only reports what it finds; the infected file is still on disk
                    // afterwards.
                    Assert.True(File.Exists(bad));
                }
            }
        }
    }
}
