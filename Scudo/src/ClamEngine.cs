/*
 * One ClamAV installation in a folder of its own: the scanner clamscan.exe in the folder and the
 * signature databases in its database subfolder, which Definitions keeps. Status tells the page
 * and the scheduled job whether both are usable, Scan hands a checked target to ClamScan.Run, and
 * Update refreshes the databases from the signed catalog. Results are objects with ok and an
 * Italian message, as the other parts of the app return them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;

namespace Scudo {
    internal sealed class ClamEngine {
        private readonly string folder, database;

        internal ClamEngine(string folder) {
            this.folder = folder;
            database = Path.Combine(folder, "database");
        }

        /// <summary>
        /// installed needs both the scanner and a database set that Definitions.VerifyInstalled
        /// accepts; version and published describe the daily database when its header reads.
        /// </summary>
        internal sealed class State {
            public bool engine;
            public bool installed;
            public int? version;
            public string published;
            public string message;
        }

        private bool HasScanner { get { return ClamScan.LocalPath(ClamScan.Executable(folder), false) != null; } }

        internal State Status() {
            var state = new State { engine = HasScanner };
            if (!state.engine) {
                state.message = "Motore ClamAV non trovato. Copia ClamAV in " + folder + ".";
                return state;
            }
            try {
                Definitions.VerifyInstalled(database, CancellationToken.None);
            } catch (InvalidDataException) {
                state.message = "Firme di ClamAV assenti o non verificate. Aggiornale da Shield.";
                return state;
            } catch (IOException) {
                state.message = "Impossibile leggere le firme di ClamAV.";
                return state;
            } catch (UnauthorizedAccessException) {
                state.message = "Accesso negato alle firme di ClamAV.";
                return state;
            }
            state.installed = true;
            state.message = "ClamAV è pronto.";
            foreach (string extension in new[] { ".cvd", ".cld" }) {
                int version; DateTime published;
                if (Definitions.Header(Path.Combine(database, "daily" + extension), out version, out published)) {
                    state.version = version;
                    state.published = published.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                }
            }
            return state;
        }

        /// <summary>
        /// A cancelled scan surfaces as OperationCanceledException, which Desktop reports as
        /// interrupted.
        /// </summary>
        internal object Scan(string kind, string path, Action<string> progress, CancellationToken token) {
            State state = Status();
            if (!state.installed) return new { ok = false, message = state.message };
            object result = ClamScan.Run(folder, database, kind, path, token, progress);
            token.ThrowIfCancellationRequested();
            return result;
        }

        /// <summary>
        /// The messages of Definitions' refusals reach the page as they are; a network failure
        /// after a cancel counts as the cancel.
        /// </summary>
        internal object Update(Action<string> progress, CancellationToken token) {
            if (!HasScanner) return new { ok = false, message = "Motore ClamAV non trovato. Copia ClamAV in " + folder + "." };
            try {
                Definitions.Update(folder, database, progress, token);
                return new { ok = true, message = "Firme di ClamAV aggiornate e verificate." };
            } catch (InvalidDataException ex) {
                return new { ok = false, message = ex.Message };
            } catch (WebException) {
                token.ThrowIfCancellationRequested();
                return new { ok = false, message = "Connessione sicura a www.ixvedor.it non riuscita. Riprova più tardi." };
            }
        }
    }
}
