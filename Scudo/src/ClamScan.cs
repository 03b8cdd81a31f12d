/*
 * Runs ClamAV's command-line scanner, clamscan.exe in the engine folder, over one target with a
 * chosen database folder, and reads its per-file report lines into counts and findings. LocalPath
 * is the path check that all ClamAV code shares: only an existing local file or folder, reached
 * through no link or junction, is handed on. Cancelling the token kills the scanner; Run still
 * returns its result, so the caller tells a cancellation from a failed scan.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Scudo {
    internal static class ClamScan {
        /// <summary>
        /// Findings past this count are still counted as infected but not listed, so the reply
        /// stays well under the serializer's length limit.
        /// </summary>
        private const int FindingLimit = 100;

        internal static string Executable(string engine) { return Path.Combine(engine, "clamscan.exe"); }

        /// <summary>
        /// Returns the full path of an existing file (or, with directory set, folder), or null for a
        /// relative or network path, a missing entry, the wrong kind of entry, or a reparse point on
        /// the entry or any folder above it.
        /// </summary>
        internal static string LocalPath(string path, bool directory) {
            try {
                if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) || path.StartsWith(@"\\")) return null;
                string full = Path.GetFullPath(path);
                if (directory ? !Directory.Exists(full) : !File.Exists(full)) return null;
                for (string current = full; current != null; current = Path.GetDirectoryName(current))
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return null;
                return full;
            } catch (ArgumentException) {
            } catch (NotSupportedException) {
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
            return null;
        }

        /// <summary>
        /// The folders a scan of the given kind covers: the user's desktop, downloads, startup and
        /// temporary folders for quick, every ready fixed drive for full, and the checked path for
        /// file and folder. Folders that do not exist are left out.
        /// </summary>
        private static string[] Targets(string kind, string path) {
            if (kind == "file" || kind == "folder") {
                string local = LocalPath(path, kind == "folder");
                return local == null ? new string[0] : new[] { local };
            }
            IEnumerable<string> folders;
            if (kind == "quick") {
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                folders = new[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    string.IsNullOrEmpty(profile) ? null : Path.Combine(profile, "Downloads"),
                    Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                    Path.GetTempPath()
                };
            } else if (kind == "full") {
                folders = DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
                    .Select(drive => drive.RootDirectory.FullName);
            } else return new string[0];
            return folders.Select(folder => LocalPath(folder, true)).Where(folder => folder != null).Distinct().ToArray();
        }

        /// <summary>
        /// Quotes one argument; trailing backslashes are doubled so that a drive root such as C:\
        /// does not escape the closing quote.
        /// </summary>
        private static string Quote(string argument) {
            return "\"" + Regex.Replace(argument, @"(\\+)\z", "$1$1") + "\"";
        }

        /// <summary>
        /// ok means that clamscan ran to its end with exit code 0 (clean) or 1 (threats found).
        /// Every file reported OK or FOUND counts as scanned, and every ERROR line as an error.
        /// Progress is reported at most four times a second.
        /// </summary>
        internal static object Run(string engine, string database, string kind, string path, CancellationToken token, Action<string> progress) {
            string[] targets = Targets(kind, path);
            if (targets.Length == 0)
                return new { ok = false, scanned = 0, infected = 0, errors = 0, findings = new object[0], message = "Nessuna cartella da analizzare su un disco locale." };
            var start = new ProcessStartInfo(Executable(engine)) {
                Arguments = "--database=" + Quote(database) + " --recursive --stdout --no-summary " + string.Join(" ", targets.Select(Quote)),
                WorkingDirectory = engine,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            int scanned = 0, infected = 0, errors = 0;
            var findings = new List<object>();
            var timer = Stopwatch.StartNew();
            long reported = -1000;
            progress("Avvio di ClamAV…");
            bool cancelled;
            int code;
            using (Process process = Process.Start(start)) {
                // Standard error is drained in the background so a chatty scanner cannot block.
                process.ErrorDataReceived += delegate { };
                process.BeginErrorReadLine();
                using (token.Register(delegate {
                    try { process.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { }
                })) {
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null) {
                        int colon = line.LastIndexOf(": ", StringComparison.Ordinal);
                        if (colon < 0) continue;
                        string verdict = line.Substring(colon + 2);
                        if (verdict == "OK") scanned++;
                        else if (verdict.EndsWith(" FOUND", StringComparison.Ordinal)) {
                            scanned++; infected++;
                            if (findings.Count < FindingLimit)
                                findings.Add(new { path = line.Substring(0, colon), name = verdict.Substring(0, verdict.Length - 6) });
                        } else if (verdict.EndsWith(" ERROR", StringComparison.Ordinal)) errors++;
                        if (timer.ElapsedMilliseconds - reported >= 250) {
                            reported = timer.ElapsedMilliseconds;
                            progress("Analizzati " + scanned + " file · " + infected + " minacce");
                        }
                    }
                    process.WaitForExit();
                    code = process.ExitCode;
                    cancelled = token.IsCancellationRequested;
                }
            }
            bool ok = !cancelled && (code == 0 || code == 1);
            string message = cancelled ? "Scansione interrotta."
                : !ok ? "ClamAV non ha completato la scansione (codice " + code + ")."
                : infected > 0 ? "Minacce trovate in " + infected + " file su " + scanned + " analizzati."
                : "Nessuna minaccia trovata in " + scanned + " file.";
            return new { ok, scanned, infected, errors, findings, message };
        }
    }
}
