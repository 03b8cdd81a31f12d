/*
 * Runs ClamEngine and ClamScan against engine folders that Fixture builds under its Root. The
 * tests cover a scan that finds one signature match, a cancel during a scan, refusals when the
 * scanner or freshclam.dat is missing, and the path checks in LocalPath. Results are anonymous
 * objects, read back through Fixture.Json as dictionaries.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using Xunit;

namespace Scudo.Tests {
    public class ClamTests {
        [Fact]
        public void FolderScanReportsTheFileThatMatchesASignature() {
            using (var f = new Fixture()) {
                var engine = new ClamEngine(f.Engine("ClamAV"));
                Assert.True(engine.Status().installed);
                f.Write("cartella/pulito.txt", "niente da segnalare");
                string bad = f.Write("cartella/sotto/infetto.txt", Fixture.Infected);
                int steps = 0;
                var result = Fixture.Json(engine.Scan("folder", Path.Combine(f.Root, "cartella"), delegate { steps++; }, CancellationToken.None));
                Assert.Equal(true, result["ok"]);
                // Two files count as scanned: the clean file and the one in the subfolder, which
                // is reached through --recursive.
                Assert.Equal(2, result["scanned"]);
                Assert.Equal(1, result["infected"]);
                var finding = (System.Collections.Generic.Dictionary<string, object>)((ArrayList)result["findings"])[0];
                Assert.Equal(bad, finding["path"]);
                Assert.Equal("Shield.Test.Signature.UNOFFICIAL", finding["name"]);
                // Run reports its starting line before clamscan starts, so at least one step is
                // counted even when the scan ends inside the 250 ms throttle.
                Assert.True(steps >= 1);
            }
        }

        [Fact]
        public void CancelKillsTheScannerAndSurfacesAsCancellation() {
            using (var f = new Fixture()) {
                var engine = new ClamEngine(f.Engine("ClamAV"));
                f.Write("cartella/a.txt", "a");
                using (var cancel = new CancellationTokenSource()) {
                    // The first progress call cancels the token before the process starts.
                    // Registering on a cancelled token runs the kill callback at once, and Scan
                    // then throws from ThrowIfCancellationRequested.
                    Assert.Throws<OperationCanceledException>(() => engine.Scan("folder", Path.Combine(f.Root, "cartella"), delegate { cancel.Cancel(); }, cancel.Token));
                    // Called directly with the same cancelled token, Run returns a result instead
                    // of throwing. This is the result that Scan discards.
                    var result = Fixture.Json(ClamScan.Run(Path.Combine(f.Root, "ClamAV"), Path.Combine(f.Root, "ClamAV", "database"), "folder", Path.Combine(f.Root, "cartella"), cancel.Token, delegate { }));
                    Assert.Equal(false, result["ok"]);
                    Assert.Equal("Scansione interrotta.", result["message"]);
                }
            }
        }

        [Fact]
        public void StatusAndScanRefuseAMissingScannerOrUnverifiedSignatures() {
            using (var f = new Fixture()) {
                var none = new ClamEngine(Path.Combine(f.Root, "assente"));
                Assert.False(none.Status().engine);
                // Update refuses a missing scanner before any download is attempted.
                Assert.Equal(false, Fixture.Json(none.Update(delegate { }, CancellationToken.None))["ok"]);
                string folder = f.Engine("ClamAV");
                // Without freshclam.dat the database set no longer passes the check. Status still
                // finds the scanner but reports the engine as not installed, and Scan returns that
                // same message without running clamscan.
                File.Delete(Path.Combine(folder, "database", "freshclam.dat"));
                var engine = new ClamEngine(folder);
                ClamEngine.State state = engine.Status();
                Assert.True(state.engine);
                Assert.False(state.installed);
                var result = Fixture.Json(engine.Scan("folder", f.Root, delegate { }, CancellationToken.None));
                Assert.Equal(false, result["ok"]);
                Assert.Equal(state.message, result["message"]);
            }
        }

        [Fact]
        public void LocalPathRefusesRelativeMissingWrongKindAndLinkedPaths() {
            using (var f = new Fixture()) {
                string file = f.Write("dentro/file.txt", "x");
                Assert.Equal(file, ClamScan.LocalPath(file, false));
                Assert.Null(ClamScan.LocalPath("dentro/file.txt", false));
                Assert.Null(ClamScan.LocalPath(Path.Combine(f.Root, "manca.txt"), false));
                Assert.Null(ClamScan.LocalPath(file, true));
                string link = Path.Combine(f.Root, "collegamento");
                // This creates a symbolic link with ln, so the test needs a system that has ln.
                using (var process = System.Diagnostics.Process.Start("ln", "-s \"" + Path.Combine(f.Root, "dentro") + "\" \"" + link + "\"")) process.WaitForExit();
                Assert.Null(ClamScan.LocalPath(Path.Combine(link, "file.txt"), false));
                // The refused path leaves no targets, so Run returns before starting a process.
                // That is why f.Root can serve as the engine folder here.
                var result = Fixture.Json(ClamScan.Run(f.Root, f.Root, "folder", Path.Combine(link, "file.txt"), CancellationToken.None, delegate { }));
                Assert.Equal("Nessuna cartella da analizzare su un disco locale.", result["message"]);
            }
        }
    }
}
