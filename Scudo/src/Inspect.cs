/*
 * Checks one file the user picked and fills a Report with its size, SHA-256 hash, Authenticode
 * signature status, signer name and AMSI verdict, with messages in Italian. FileCheck drives the
 * flow. Once Protection.ValidTarget accepts the path, it rejects any reparse point or offline
 * entry on the way to the file and opens the file once. It then hashes the content and passes the
 * open stream to Signature. For files up to 32 MiB it also reads the bytes into memory and hands
 * them to Scan. Signature and Scan leave their parts of the report at default text when the native
 * library or entry point is missing, while FileCheck turns I/O, access and hashing failures into a
 * fresh Report.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Scudo {
    internal static class Inspect {
        /// <summary>
        /// Largest file, 32 MiB, that is read into one buffer and sent to AMSI; it also keeps the
        /// later cast of the length to int in range.
        /// </summary>
        internal const int AmsiLimit = 32 * 1024 * 1024;
        /// <summary>
        /// Above 1 GiB the file is opened only to report its size: no hash, signature or AMSI scan.
        /// </summary>
        internal const long HashLimit = 1024L * 1024L * 1024L;

        /// <summary>
        /// Every import is limited to System32, so the loader resolves the system copies of
        /// amsi.dll and wintrust.dll only.
        /// </summary>
        [DllImport("amsi.dll", ExactSpelling = true, CharSet = CharSet.Unicode),
         DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern int AmsiInitialize(string app, out IntPtr context);
        [DllImport("amsi.dll", ExactSpelling = true, CharSet = CharSet.Unicode),
         DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern int AmsiScanBuffer(IntPtr context, [In] byte[] bytes,
            uint size, string name, IntPtr session, out int result);
        [DllImport("amsi.dll", ExactSpelling = true),
         DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern void AmsiUninitialize(IntPtr context);

        [DllImport("wintrust.dll", ExactSpelling = true),
         DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
        [DllImport("wintrust.dll", ExactSpelling = true),
         DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
        [DllImport("wintrust.dll", ExactSpelling = true),
         DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr data,
            uint index, int countersigner, uint counterIndex);
        [DllImport("wintrust.dll", ExactSpelling = true),
         DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint index);

        /// <summary>
        /// Returns an empty default Report when the target is rejected or the path is malformed.
        /// Example: a 40 MiB file is hashed straight from the stream and its signature is checked,
        /// but it gets the AMSI size-limit message and no verdict.
        /// </summary>
        public static object FileCheck(string path) {
            var report = new Report();
            byte[] bytes = null;
            try {
                if (!Protection.ValidTarget("file", path)) return report;
                path = Path.GetFullPath(path);
                report.name = Path.GetFileName(path);
                // Walks from the file up through each ancestor folder to the root, so a link or
                // online-only placeholder anywhere on the path stops the check.
                for (string parent = path; parent != null; parent = Path.GetDirectoryName(parent)) {
                    const FileAttributes unavailable =
                        FileAttributes.ReparsePoint | FileAttributes.Offline;
                    var attributes = File.GetAttributes(parent);
                    if ((attributes & unavailable) != 0) {
                        report.message = "Seleziona direttamente il file locale, evitando collegamenti " +
                            "e file solo online.";
                        return report;
                    }
                }
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 64 * 1024, FileOptions.SequentialScan)) {
                    report.bytes = stream.Length;
                    // Set as soon as the file opens, so an oversized file still reports ok with
                    // its size.
                    report.ok = true;
                    if (report.bytes > HashLimit) {
                        report.message = "Oltre 1 GiB non calcoliamo l’impronta e la firma. " +
                            "Il limite di AMSI è 32 MiB.";
                        return report;
                    }
                    // A file of 1 to 33,554,432 bytes is read fully into memory. An empty or
                    // larger file leaves bytes null and is hashed from the stream instead.
                    if (report.bytes > 0 && report.bytes <= AmsiLimit) {
                        bytes = new byte[(int)report.bytes];
                        for (int read = 0; read < bytes.Length; ) {
                            int count = stream.Read(bytes, read, bytes.Length - read);
                            // A file that shrinks while being read ends the loop with an exception
                            // instead of leaving unread zeros in the buffer.
                            if (count == 0) throw new EndOfStreamException();
                            read += count;
                        }
                    }
                    using (var hash = SHA256.Create()) {
                        // When the buffer was filled the stream is at its end, so the hash must
                        // come from the buffer. In the other cases nothing was read yet and the
                        // stream is still at position 0.
                        byte[] sum = bytes != null ? hash.ComputeHash(bytes) :
                            hash.ComputeHash(stream);
                        // Produces 64 lowercase hex characters with no separators.
                        report.hash = BitConverter.ToString(sum).Replace("-", "").ToLowerInvariant();
                    }
                    // Signature works through the path and handle, not the stream position, so it
                    // must run while the stream is still open.
                    if (report.bytes > 0) Signature(stream, report);
                }
                if (report.bytes == 0) {
                    report.message = "File vuoto. Nessun contenuto da controllare con AMSI.";
                } else if (bytes == null) {
                    report.message = "Il file supera il limite di 32 MiB per il controllo AMSI.";
                } else {
                    Scan(bytes, report);
                }
                return report;
            } catch (UnauthorizedAccessException) {
                return new Report { message = "Accesso negato al file selezionato." };
            } catch (IOException) {
                return new Report { message = "Lettura non riuscita. Verifica che il file sia " +
                    "disponibile e non sia in uso." };
            } catch (ArgumentException) {
                // A malformed path gives back the default Report with its generic prompt.
                return new Report();
            } catch (CryptographicException) {
                return new Report { message = "Impossibile calcolare l’impronta del file." };
            } finally {
                // Wipes the in-memory copy of the file content on every exit path.
                if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
            }
        }

        static void Scan(byte[] bytes, Report report) {
            // Preset so any early return, failed call or missing library leaves this message and
            // the default verdict.
            report.message = "Il servizio antimalware di Windows non ha restituito un esito AMSI.";
            try {
                IntPtr context;
                // Identifies the caller to AMSI as Shield/ followed by the first three version
                // parts, for example Shield/1.2.0.
                string app = "Shield/" + typeof(Inspect).Assembly.GetName().Version.ToString(3);
                // Nonzero means initialization failed; no context means nothing to release.
                if (AmsiInitialize(app, out context) != 0 || context == IntPtr.Zero) return;
                try {
                    int result;
                    if (AmsiScanBuffer(context, bytes, (uint)bytes.Length,
                        report.name, IntPtr.Zero, out result) == 0) Interpret(result, report);
                } finally { AmsiUninitialize(context); }
            } catch (DllNotFoundException) {
            } catch (EntryPointNotFoundException) { }
        }

        internal static void Interpret(int result, Report report) {
            // Order matters: 0x8000 and above is detected. Example: 0x4001 falls in the
            // administrator-block range, 1 counts as not detected, and 2 falls through to the
            // no-verdict case.
            if (result >= 0x8000) {
                report.verdict = "detected";
                report.message = "AMSI ha rilevato una minaccia. Non aprire il file. " +
                    "Controlla Sicurezza di Windows.";
            } else if (result >= 0x4000 && result <= 0x4FFF) {
                report.verdict = "blocked";
                report.message = "Il criterio dell’amministratore blocca questo contenuto.";
            } else if (result == 0 || result == 1) {
                report.verdict = "notDetected";
                report.message = "AMSI non ha segnalato minacce. " +
                    "Questo controllo non garantisce che il file sia sicuro.";
            } else {
                report.verdict = "unavailable";
                report.message = "Il provider AMSI ha indicato un rischio senza un " +
                    "verdetto definitivo.";
            }
        }

        /// <summary>
        /// Follows the verification state to the first signer and its first chain certificate, the
        /// signing certificate. It returns that certificate's subject simple name, or null if any
        /// link is missing.
        /// </summary>
        static string Publisher(IntPtr state) {
            if (state == IntPtr.Zero) return null;
            IntPtr data = WTHelperProvDataFromStateData(state);
            if (data == IntPtr.Zero) return null;
            IntPtr signer = WTHelperGetProvSignerFromChain(data, 0, 0, 0);
            if (signer == IntPtr.Zero) return null;
            IntPtr provider = WTHelperGetProvCertFromChain(signer, 0);
            if (provider == IntPtr.Zero) return null;
            var header = (CertHeader)Marshal.PtrToStructure(provider, typeof(CertHeader));
            // Rejects a header whose declared size is smaller than the two fields read here.
            if (header.size < Marshal.SizeOf(typeof(CertHeader)) ||
                header.certificate == IntPtr.Zero) return null;
            using (var certificate = new X509Certificate2(header.certificate))
                return certificate.GetNameInfo(X509NameType.SimpleName, false);
        }

        internal static void Signature(FileStream stream, Report report) {
            // Generic Authenticode verify action; ui 2 means no user interface, choice 1 selects a
            // file, and action 1 verifies and keeps state for the close call.
            Guid action = new Guid("{00AAC56B-CD44-11D0-8CC2-00C04FC295EE}");
            var info = new TrustFile {
                size = (uint)Marshal.SizeOf(typeof(TrustFile)),
                path = Marshal.StringToCoTaskMemUni(stream.Name),
                handle = stream.SafeFileHandle.DangerousGetHandle()
            };
            var data = new TrustData {
                size = (uint)Marshal.SizeOf(typeof(TrustData)),
                ui = 2, choice = 1, action = 1, flags = 0x3000
            };
            try {
                // WINTRUST_DATA points at an unmanaged copy of the file-info structure, so it is
                // allocated and filled before the call.
                data.file = Marshal.AllocCoTaskMem((int)info.size);
                Marshal.StructureToPtr(info, data.file, false);
                int result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                try {
                    switch ((uint)result) {
                    case 0:
                        report.signature = "Verificata da Windows con la cache locale";
                        // The publisher is read only after a successful verification, while the
                        // state from action 1 is still held.
                        report.publisher = Publisher(data.state);
                        break;
                    case 0x800B0100:
                        report.signature = "Nessuna firma incorporata trovata";
                        break;
                    case 0x800B0003:
                        report.signature = "Formato non supportato da Authenticode";
                        break;
                    case 0x80096010:
                        report.signature = "Firma non valida. Il contenuto non corrisponde";
                        break;
                    case 0x800B010C:
                        report.signature = "Certificato revocato";
                        break;
                    default:
                        report.signature = "Firma non verificata con la cache locale";
                        break;
                    }
                } finally {
                    // Action 2 closes the verification and releases the state. It runs whatever
                    // the result was, after Publisher has used that state.
                    data.action = 2;
                    WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                }
            } catch (DllNotFoundException) {
            } catch (EntryPointNotFoundException) {
            } catch (CryptographicException) {
            } finally {
                // Both frees run even when the call failed or allocation never happened.
                Marshal.FreeCoTaskMem(info.path);
                Marshal.FreeCoTaskMem(data.file);
                GC.KeepAlive(stream);
            }
        }

        /// <summary>
        /// Defaults describe a file that was never checked; each step overwrites only its own
        /// fields.
        /// </summary>
        internal sealed class Report {
            public bool ok = false;
            public long bytes = 0;
            public string name = "";
            public string hash = null;
            public string signature = "Non verificata";
            public string verdict = "unavailable";
            public string message = "Seleziona un file disponibile su un’unità locale.";
            public string publisher = null;
        }

        /// <summary>
        /// Mirrors the first two fields of the native provider-certificate structure: its size and
        /// the certificate context pointer.
        /// </summary>
        struct CertHeader {
            internal uint size;
            internal IntPtr certificate;
        }

        /// <summary>
        /// Field order must match the native WINTRUST_DATA layout exactly, since it is passed by
        /// reference to WinVerifyTrust.
        /// </summary>
        struct TrustData {
            internal uint size;
            internal IntPtr policy;
            internal IntPtr client;
            internal uint ui;
            internal uint revocation;
            internal uint choice;
            internal IntPtr file;
            internal uint action;
            internal IntPtr state;
            internal IntPtr url;
            internal uint flags;
            internal uint context;
            internal IntPtr settings;
        }

        /// <summary>
        /// Native file-info layout: structure size, path pointer, open handle and optional subject
        /// pointer, left zero here.
        /// </summary>
        struct TrustFile {
            internal uint size;
            internal IntPtr path;
            internal IntPtr handle;
            internal IntPtr subject;
        }
    }
}
