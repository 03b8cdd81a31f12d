/*
 * Reads the state of Microsoft Defender through WMI in the Defender namespace and reads registered
 * antivirus products through the Windows Security Center API, turning the results into anonymous
 * objects with Italian messages. Status combines a Defender snapshot, the threat list, the
 * products and two health values in one call. Scan validates its target first. Scan and
 * UpdateSignatures both go through Execute, which uses the shared busy flag so one Defender
 * command runs at a time, and re-reads the snapshot before invoking the WMI method. Read failures
 * are swallowed and become null fields, "unknown" or empty lists instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace Scudo {
    internal static class Protection {
        /// <summary>
        /// WMI namespace shared by the status queries, the threat query and the ManagementClass
        /// that Execute builds for commands.
        /// </summary>
        private const string Defender = @"root\Microsoft\Windows\Defender";
        /// <summary>
        /// Category values passed both to WscGetSecurityProviderHealth and, for Antivirus, to the
        /// product list's Initialize.
        /// </summary>
        private const uint Antivirus = 4u;
        private const uint Firewall = 1u;
        /// <summary>
        /// Limiting the search path to System32 keeps the DLL from being resolved from the
        /// application folder or the current directory. A return of 0 is the only result the caller
        /// treats as success.
        /// </summary>
        [DllImport("wscapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int WscGetSecurityProviderHealth(
            uint providers,
            out int health);
        /// <summary>
        /// Holds 0 when idle and 1 while Execute runs a command. It is read and written only
        /// through Interlocked, so concurrent callers see a single winner.
        /// </summary>
        private static int busy;

        /// <summary>
        /// Maps the health code to a word: 0 becomes "good", 2 "poor" and 3 "snoozed". Any other
        /// code, a nonzero return or a missing DLL or entry point yields "unknown".
        /// </summary>
        private static string Health(uint category) {
            try {
                int health;
                if (WscGetSecurityProviderHealth(category, out health) == 0) {
                    switch (health) {
                        case 0: return "good";
                        case 2: return "poor";
                        case 3: return "snoozed";
                        default: return "unknown";
                    }
                }
            } catch (DllNotFoundException) {
            } catch (EntryPointNotFoundException) {
            }

            return "unknown";
        }

        /// <summary>
        /// Lists registered antivirus products as name, state and signature freshness. A COM
        /// failure on one product drops only that product, while a failure creating or initializing
        /// the list returns whatever was gathered so far, possibly an empty list.
        /// </summary>
        private static List<object> Providers() {
            var result = new List<object>();
            IWscProductList list = null;
            try {
                list = (IWscProductList)new WscProductList();
                list.Initialize(Antivirus);
                int count = list.Count;
                for (uint i = 0; i < count; i++) {
                    IWscProduct product = null;
                    try {
                        product = list.GetItem(i);
                        string name = product.ProductName;
                        // Products with a blank name are skipped entirely, not reported as
                        // unnamed.
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        string state = "unknown";
                        bool? current = null;

                        // If reading state or signature status throws, the product is still added
                        // with state "unknown" and upToDate null.
                        try {
                            switch (product.ProductState) {
                                case 0: state = "on"; break;
                                case 1: state = "off"; break;
                                case 2: state = "snoozed"; break;
                                case 3: state = "expired"; break;
                                default: state = "unknown"; break;
                            }

                            int signature = product.SignatureStatus;
                            // Status 1 gives true, 0 gives false, and any other value leaves null,
                            // so for example 5 reports freshness as unknown.
                            if (signature == 0 || signature == 1) current = signature == 1;
                        } catch (COMException) {
                        }

                        result.Add(new { name, state, upToDate = current });
                    } catch (COMException) {
                    } finally {
                        // Each item is released in finally, so a skipped or failed product does
                        // not keep its COM reference until garbage collection.
                        if (product != null) Marshal.ReleaseComObject(product);
                    }
                }
            } catch (COMException) {
            } catch (InvalidCastException) {
            } catch (UnauthorizedAccessException) {
            } finally {
                if (list != null) Marshal.ReleaseComObject(list);
            }

            return result;
        }

        /// <summary>
        /// The results are forward-only because Rewindable is false, so each collection can be
        /// enumerated just once. A query that gets no answer gives up after eight seconds.
        /// </summary>
        private static ManagementObjectSearcher Query(string query) {
            return new ManagementObjectSearcher(Defender, query, new EnumerationOptions {
                ReturnImmediately = true,
                Rewindable = false,
                Timeout = TimeSpan.FromSeconds(8)
            });
        }

        /// <summary>
        /// Null in any field means the value was not read or had the wrong type, not that the
        /// feature is off.
        /// </summary>
        private sealed class Snapshot {
            public bool? service;
            public bool? antivirus;
            public bool? realtime;
            public bool? tamper;
            public bool? outdated;
            public string mode;
            public string engine;
            public string signature;
            public string signatureDate;
            public string quickScan;
            public string fullScan;
            public bool Ready { get { return SupportsCommands(service, antivirus, mode); } }
            /// <summary>
            /// Checks run in a fixed order, so the first failing condition wins. A snapshot that is
            /// not readable never gets to the real-time or signature messages.
            /// </summary>
            public string Message {
                get {
                    if (!service.HasValue)
                        return "Impossibile leggere lo stato di Microsoft Defender. Controlla Sicurezza di Windows.";
                    if (service == false)
                        return "Microsoft Defender non è in esecuzione. Verifica il provider in Sicurezza di Windows.";
                    if (!Ready)
                        return "Microsoft Defender non risulta l’antivirus attivo. Verifica il provider in Sicurezza di Windows.";
                    if (realtime == false)
                        return "La protezione in tempo reale di Microsoft Defender è disattivata.";
                    if (outdated == true)
                        return "Microsoft Defender segnala firme da aggiornare.";
                    return "Microsoft Defender è attivo.";
                }
            }
        }

        /// <summary>
        /// Converts a WMI datetime string to a UTC ISO-8601 text, returning null for empty,
        /// unparsable or placeholder values.
        /// </summary>
        private static string Date(object value) {
            var raw = value as string;
            if (string.IsNullOrEmpty(raw)) return null;
            try {
                var date = ManagementDateTimeConverter.ToDateTime(raw).ToUniversalTime();
                // Any year up to 1601 is treated as no date, so a never-run scan reports null
                // instead of an ancient timestamp.
                return date.Year <= 1601 ? null :
                    date.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            } catch (ArgumentException) {
                return null;
            }
        }

        private static string VersionText(object value) {
            var raw = value as string;
            return string.IsNullOrWhiteSpace(raw) || raw == "0.0.0.0" ? null : raw;
        }

        /// <summary>
        /// All three conditions are required. A null service or antivirus flag, or a mode other
        /// than "Normal" in any letter case, blocks scans and updates.
        /// </summary>
        internal static bool SupportsCommands(bool? service, bool? antivirus, string mode) {
            return service == true && antivirus == true && string.Equals(mode, "Normal", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses only the first status row. With no rows or a query failure it returns an empty
        /// snapshot, whose Message is the "cannot read" text and whose Ready is false.
        /// </summary>
        private static Snapshot ReadDefender() {
            try {
                using (var searcher = Query(
                    "SELECT * FROM MSFT_MpComputerStatus"))
                using (ManagementObjectCollection results = searcher.Get())
                    foreach (ManagementObject row in results)
                    using (row) {
                        // Reading a property that the class does not expose throws
                        // ManagementException. The lambda turns that into null so one absent field
                        // does not discard the whole snapshot.
                        Func<string, object> value = key => {
                            try {
                                return row[key];
                            } catch (ManagementException) {
                                return null;
                            }
                        };
                        var snapshot = new Snapshot {
                            service = value("AMServiceEnabled") as bool?,
                            mode = value("AMRunningMode") as string,
                            antivirus = value("AntivirusEnabled") as bool?,
                            realtime = value("RealTimeProtectionEnabled") as bool?,
                            tamper = value("IsTamperProtected") as bool?,
                            engine = VersionText(value("AMEngineVersion")),
                            signature = VersionText(value("AntivirusSignatureVersion")),
                            signatureDate = Date(value("AntivirusSignatureLastUpdated")),
                            quickScan = Date(value("QuickScanEndTime")),
                            fullScan = Date(value("FullScanEndTime"))
                        };
                        // The signature-age flag is read only when the service is on and otherwise
                        // stays null.
                        if (snapshot.service == true)
                            snapshot.outdated = value("DefenderSignaturesOutOfDate") as bool?;
                        return snapshot;
                    }
            } catch (ManagementException) {
            } catch (UnauthorizedAccessException) {
            } catch (COMException) {
            }

            return new Snapshot();
        }

        private sealed class Threat {
            public string name;
            public string severity;
            public bool? active;
        }

        /// <summary>
        /// Returns at most 40 threats. totalActive is set only when every threat reports its active
        /// flag, and otherwise stays null.
        /// </summary>
        private static List<Threat> ReadThreats(out int? totalActive) {
            totalActive = null;
            var result = new List<Threat>();
            var levels = new[] { "Sconosciuta", "Bassa", "Moderata", "Sconosciuta", "Alta", "Grave" };
            try {
                using (var searcher = Query(
                    "SELECT ThreatName, IsActive, SeverityID FROM MSFT_MpThreat"))
                using (ManagementObjectCollection results = searcher.Get())
                    foreach (ManagementObject row in results)
                    using (row) {
                        // A null SeverityID converts to 0, which is "Sconosciuta". Defender's IDs
                        // skip 3 (4 is high, 5 severe), so 3 and out-of-range values such as 7
                        // give "Sconosciuta" too.
                        byte severity = Convert.ToByte(row["SeverityID"],
                            CultureInfo.InvariantCulture);
                        result.Add(new Threat {
                            name = row["ThreatName"] as string ??
                                "Rilevamento di Defender",
                            active = row["IsActive"] as bool?,
                            severity = levels[severity < levels.Length ? severity : 0]
                        });
                    }
                // With no threats, All is true and totalActive becomes 0. A single threat with a
                // null flag leaves it null.
                if (result.All(threat => threat.active.HasValue))
                    totalActive = result.Count(threat => threat.active == true);
                // Counting happens before Take, so totalActive covers all threats, not only the 40
                // returned. Descending order on bool? puts active threats first, then inactive
                // ones, then those with no flag.
                return result.OrderByDescending(threat => threat.active)
                    .Take(40).ToList();
            } catch (ManagementException) {
            } catch (UnauthorizedAccessException) {
            } catch (COMException) {
            }
            // A query failure returns an empty list and leaves totalActive null.
            return new List<Threat>();
        }

        /// <summary>
        /// Threats are queried only when the service is on. canScan and canUpdate both reflect the
        /// same Ready check that Execute repeats.
        /// </summary>
        public static object Status() {
            var snapshot = ReadDefender();
            int? totalActive = null;
            var threats = snapshot.service == true ?
                ReadThreats(out totalActive) : new List<Threat>();
            return new {
                available = snapshot.service == true, mode = snapshot.mode,
                antivirus = snapshot.antivirus,
                realtime = snapshot.realtime, tamper = snapshot.tamper,
                canScan = snapshot.Ready, canUpdate = snapshot.Ready,
                engine = snapshot.engine, signature = snapshot.signature,
                signatureDate = snapshot.signatureDate,
                signatureOutdated = snapshot.outdated,
                quickScan = snapshot.quickScan, fullScan = snapshot.fullScan,
                providers = Providers(), antivirusHealth = Health(Antivirus),
                firewallHealth = Health(Firewall),
                threats, activeThreats = totalActive, message = snapshot.Message
            };
        }

        private static object Result(bool ok, string message) {
            return new { ok = ok, message = message };
        }

        /// <summary>
        /// Quick and full scans must come with no path. File and folder scans need an existing
        /// absolute path on a local drive letter.
        /// </summary>
        internal static bool ValidTarget(string kind, string path) {
            if (kind == "quick" || kind == "full") return string.IsNullOrEmpty(path);
            // "C:\Dati" passes the prefix checks, while "C:", "\\server\share", "C:\a:b" (a colon
            // after the drive) and "C:\*.txt" are rejected.
            if (kind != "file" && kind != "folder" || string.IsNullOrEmpty(path)
                || path.Length < 3 || !char.IsLetter(path[0]) || path[1] != ':'
                || path[2] != '\\' || path.IndexOf(':', 2) >= 0
                || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0
                || path.IndexOfAny(new[] { '*', '?' }) >= 0) return false;
            // Only the "X:\" prefix is passed, so the drive type comes from the root. Network and
            // unknown drive types are refused.
            var drive = new DriveInfo(path.Substring(0, 3));
            if (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable
                && drive.DriveType != DriveType.CDRom && drive.DriveType != DriveType.Ram)
                return false;
            return kind == "file" ? File.Exists(path) : Directory.Exists(path);
        }

        /// <summary>
        /// Turns exceptions from path and drive checks into specific Italian messages before any
        /// Defender call is made.
        /// </summary>
        public static object Scan(string kind, string path) {
            try {
                if (!ValidTarget(kind, path))
                    return Result(false, "Seleziona un file o una cartella esistente su un’unità locale.");
            } catch (ArgumentException) {
                return Result(false, "Il percorso scelto non è valido.");
            } catch (IOException) {
                return Result(false, "L’unità selezionata non è disponibile.");
            } catch (UnauthorizedAccessException) {
                return Result(false, "Accesso negato al percorso scelto.");
            }
            return Execute(false, kind, path);
        }

        public static object UpdateSignatures() {
            return Execute(true, null, null);
        }

        /// <summary>
        /// The busy check comes before try, so a rejected caller never reaches the finally and
        /// cannot clear the flag held by the running call.
        /// </summary>
        private static object Execute(bool update, string kind, string path) {
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0)
                return Result(false, "È già in corso un’operazione di Microsoft Defender.");
            try {
                // Readiness is checked again here rather than trusted from an earlier Status call,
                // since Defender may have changed in between.
                var snapshot = ReadDefender();
                if (!snapshot.Ready)
                    return Result(false, snapshot.Message);
                string method = update ? "Update" : "Start";
                string className = update ? "MSFT_MpSignature" : "MSFT_MpScan";
                using (var wmiClass = new ManagementClass(Defender, className, null))
                using (var input = wmiClass.GetMethodParameters(method)) {
                    if (!update) {
                        // "quick" maps to 1, "full" to 2, and "file" or "folder" to 3, with
                        // ScanPath set only for the last two.
                        input["ScanType"] = (byte)(kind == "quick" ? 1 :
                            kind == "full" ? 2 : 3);
                        if (kind == "file" || kind == "folder")
                            input["ScanPath"] = path;
                    }
                    using (var output = wmiClass.InvokeMethod(method, input, null)) {
                        // A missing output or ReturnValue is reported as unconfirmed, not as
                        // success.
                        if (output == null || output["ReturnValue"] == null)
                            return Result(false, "Microsoft Defender non ha confermato la richiesta.");
                        uint code = Convert.ToUInt32(output["ReturnValue"],
                            CultureInfo.InvariantCulture);
                        if (code != 0) return Failure(code);
                    }
                }
                return Result(true, update
                    ? "Richiesta di aggiornamento accettata. Controlla la versione delle firme."
                    : "Richiesta di scansione accettata. Verifica l’esito in Sicurezza di Windows.");
            } catch (UnauthorizedAccessException) {
                // An access error without a code is reported through the same access-denied
                // message as the matching code.
                return Failure(0x80070005);
            } catch (ManagementException error) {
                return Failure((uint)error.ErrorCode);
            } catch (COMException error) {
                return Failure((uint)error.ErrorCode);
            } finally {
                // Releases the flag on every exit path, including early returns and handled
                // failures.
                Interlocked.Exchange(ref busy, 0);
            }
        }

        /// <summary>
        /// Codes 5, 0x80070005 and 0x80041003 all give the access-denied message. Other codes
        /// appear as eight hex digits, so 1 shows as 0x00000001.
        /// </summary>
        private static object Failure(uint code) {
            if (code == 5 || code == 0x80070005 || code == 0x80041003)
                return Result(false, "Windows ha negato l’accesso. Prova da Sicurezza di Windows o contatta l’amministratore.");
            return Result(false, "Richiesta non confermata da Microsoft Defender (0x"
                + code.ToString("X8", CultureInfo.InvariantCulture) + "). Controlla Sicurezza di Windows.");
        }

        /// <summary>
        /// The Security Center product list coclass, created by Providers and cast to
        /// IWscProductList.
        /// </summary>
        [ComImport]
        [Guid("17072F7B-9ABE-4A74-A261-1EB76B55107A")]
        private class WscProductList {
        }

        /// <summary>
        /// For ComImport interfaces, members map to COM slots by declaration order, so the order
        /// below must not change.
        /// </summary>
        [ComImport]
        [Guid("722A338C-6E8E-4E72-AC27-1417FB0C81C2")]
        [InterfaceType(ComInterfaceType.InterfaceIsDual)]
        private interface IWscProductList {
            void Initialize(uint provider);
            int Count { get; }
            IWscProduct GetItem(uint index);
        }

        [ComImport]
        [Guid("8C38232E-3A45-4A27-92B0-1A16A975F669")]
        [InterfaceType(ComInterfaceType.InterfaceIsDual)]
        private interface IWscProduct {
            string ProductName {
                [return: MarshalAs(UnmanagedType.BStr)]
                get;
            }
            int ProductState { get; }
            int SignatureStatus { get; }
        }
    }
}
