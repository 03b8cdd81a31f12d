/*
 * Downloads, verifies and installs the three ClamAV signature databases named in an RSA-signed
 * catalog, and checks an installed set against its local catalog copy. Refresh drives the flow: it
 * fetches the catalog into memory, verifies it with Parse and refuses versions below the local
 * floor. It then either accepts an identical installed set or builds a fresh staging directory
 * from local copies or downloads. Every staged file is checked against the catalog's size and
 * SHA-256, the databases are test-loaded by a one-file scan and rechecked, and Commit swaps them
 * in while keeping the old directory as a sibling ending in -precedente until the swap succeeds.
 * Recover moves that copy back whenever the database directory is missing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Scudo
{
    internal static class Definitions
    {
        /// <summary>
        /// One catalog row. Remote and Signature carry the version, so a daily row at version 27000
        /// downloads daily-27000.cvd and daily-27000.cvd.sign. The database is stored under the
        /// unversioned FileName daily.cvd, while the signature keeps its versioned name locally.
        /// </summary>
        internal sealed class Entry
        {
            internal string Name;
            internal int Version;
            internal int Bytes;
            internal string Hash;
            internal int SignBytes;
            internal string SignHash;
            internal string Remote { get { return Name + "-" + Version.ToString(CultureInfo.InvariantCulture) + ".cvd"; } }
            internal string FileName { get { return Name + ".cvd"; } }
            internal string Signature { get { return Remote + ".sign"; } }
        }

        // The ClamAV download catalog and its files may be served only by this exact
        // HTTPS authority and directory; redirects are not followed.
        internal const string Origin = "https://www.ixvedor.it/aggiornamenti/scudo/firme/";
        private const string Catalog = "catalogo.json";
        /// <summary>
        /// Byte cap for the catalog, applied to the download, to the local copy and again in Parse.
        /// </summary>
        private const int CatalogLimit = 4096;
        /// <summary>
        /// Parse requires catalog rows in exactly this order; Limits holds the matching
        /// per-database size caps of 256, 192 and 32 MiB.
        /// </summary>
        private static readonly string[] Names = { "main", "daily", "bytecode" };
        private static readonly int[] Limits = { 256 * 1024 * 1024, 192 * 1024 * 1024, 32 * 1024 * 1024 };
        /// <summary>
        /// Pluggable download step; a size of 0 means the catalog, whose length is not known in
        /// advance, and any other size is the exact expected length.
        /// </summary>
        internal delegate void Fetch(string name, Stream sink, int size, Action<string> progress, CancellationToken token);

        private static InvalidDataException BadCatalog()
        {
            return new InvalidDataException("Catalogo delle firme non valido. Aggiornamento bloccato.");
        }

        /// <summary>
        /// Accepts only the exact compact JSON form, with no whitespace or extra keys. The
        /// signature group is exactly 512 base64 characters without padding, which is 384 bytes,
        /// the length of a signature from the required 3072-bit key.
        /// </summary>
        internal static Entry[] Parse(byte[] raw, string key)
        {
            if (raw.Length > CatalogLimit) throw BadCatalog();
            Match body = Regex.Match(Encoding.ASCII.GetString(raw), @"\A\{""payload"":""([A-Za-z0-9+/]+={0,2})"",""signature"":""([A-Za-z0-9+/]{512})""\}\z", RegexOptions.CultureInvariant);
            if (!body.Success) throw BadCatalog();
            byte[] payload;
            try { payload = Convert.FromBase64String(body.Groups[1].Value); }
            catch (FormatException) { throw BadCatalog(); }
            // Re-encoding must reproduce the text, so only canonical base64 is accepted and each
            // signed payload has a single textual form.
            if (Convert.ToBase64String(payload) != body.Groups[1].Value) throw BadCatalog();
            // Provider type 24 is the RSA and AES provider, which supports SHA-256; the key is
            // ephemeral and not persisted, so importing the public key leaves nothing in the key
            // store.
            using (var rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey }))
            {
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(key);
                // VerifyData checks a PKCS#1 v1.5 signature over the raw payload bytes, before any
                // row is interpreted.
                if (rsa.KeySize != 3072 || !rsa.VerifyData(payload, "SHA256", Convert.FromBase64String(body.Groups[2].Value))) throw BadCatalog();
            }
            string[] rows = Encoding.ASCII.GetString(payload).Split('\n');
            // The payload must be a version line, three entry rows and a final newline; Split then
            // yields an empty fifth element, so a missing or extra line fails.
            if (rows.Length != 5 || rows[0] != "Scudo/clamav/1" || rows[4] != "") throw BadCatalog();
            Entry[] catalog = new Entry[3];
            for (int i = 0; i < catalog.Length; i++)
            {
                // Numbers of at most nine digits with no leading zero stay below int.MaxValue, so
                // int.Parse cannot overflow; the signature size allows five digits but is then
                // capped at 64 KiB.
                Match row = Regex.Match(rows[i + 1], @"\A([a-z]+) ([1-9][0-9]{0,8}) ([1-9][0-9]{0,8}) ([0-9a-f]{64}) ([1-9][0-9]{0,4}) ([0-9a-f]{64})\z", RegexOptions.CultureInvariant);
                if (!row.Success || row.Groups[1].Value != Names[i]) throw BadCatalog();
                Entry entry = new Entry { Name = Names[i], Version = int.Parse(row.Groups[2].Value, CultureInfo.InvariantCulture), Bytes = int.Parse(row.Groups[3].Value, CultureInfo.InvariantCulture), Hash = row.Groups[4].Value, SignBytes = int.Parse(row.Groups[5].Value, CultureInfo.InvariantCulture), SignHash = row.Groups[6].Value };
                // The lower bound of 512 bytes guarantees that Header can read a full header block
                // from every database.
                if (entry.Bytes < 512 || entry.Bytes > Limits[i] || entry.SignBytes > 64 * 1024) throw BadCatalog();
                catalog[i] = entry;
            }
            return catalog;
        }

        /// <summary>
        /// Reads the 512-byte header block of a database file as colon-separated fields: the third
        /// holds the version and the ninth the build time in Unix seconds. It returns false rather
        /// than throwing for short files, wrong magic, non-numeric or zero fields, and times more
        /// than a day in the future; NumberStyles.None rejects signs and spaces.
        /// </summary>
        internal static bool Header(string path, out int version, out DateTime published)
        {
            version = 0; published = DateTime.MinValue;
            if (ClamScan.LocalPath(path, false) == null) return false;
            byte[] block = new byte[512];
            using (FileStream stream = File.OpenRead(path))
            {
                // A single Read that returns fewer than 512 bytes is treated as a bad header.
                if (stream.Read(block, 0, block.Length) != block.Length) return false;
            }
            string[] fields = Encoding.ASCII.GetString(block).TrimEnd(' ', '\0').Split(':');
            long epoch;
            // 253402300799 is the last second of year 9999, the largest value
            // DateTimeOffset.FromUnixTimeSeconds accepts.
            if (fields.Length < 9 || fields[0] != "ClamAV-VDB" || !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out version) || version < 1
                || !long.TryParse(fields[8], NumberStyles.None, CultureInfo.InvariantCulture, out epoch) || epoch < 1 || epoch > 253402300799L) return false;
            published = DateTimeOffset.FromUnixTimeSeconds(epoch).UtcDateTime;
            return published <= DateTime.UtcNow.AddDays(1);
        }

        /// <summary>
        /// Ties the header of a staged or installed file to its catalog row. Only daily is also
        /// held to an age limit, so a server whose daily build is older than three days blocks the
        /// update even when nothing would be downloaded.
        /// </summary>
        internal static void RequireFresh(string path, Entry entry)
        {
            int version; DateTime published;
            if (!Header(path, out version, out published) || version != entry.Version) throw new InvalidDataException("L’intestazione del database " + entry.Name + " non corrisponde al catalogo.");
            if (entry.Name == "daily" && published < DateTime.UtcNow.AddDays(-3)) throw new InvalidDataException("Le firme sul server hanno più di tre giorni. Riprova più tardi.");
        }

        /// <summary>
        /// The floor for each database is the highest version among the last verified local catalog
        /// and the .cvd and .cld headers actually present, so a newer .cld also counts. Equal
        /// versions pass; a local daily.cld header at 27001 rejects a catalog offering daily 27000.
        /// </summary>
        internal static void PreventRollback(string directory, Entry[] next, string key)
        {
            if (!Directory.Exists(directory)) return;
            if (ClamScan.LocalPath(directory, true) == null) throw BadCatalog();
            Entry[] current = null;
            // A local catalog that fails verification is ignored rather than fatal, leaving only
            // the file headers to set the floor.
            try { current = ReadLocal(directory, key); }
            catch (InvalidDataException) { }
            for (int i = 0; i < next.Length; i++)
            {
                int floor = current == null ? 0 : current[i].Version;
                foreach (string extension in new[] { ".cvd", ".cld" })
                {
                    int observed; DateTime published;
                    if (Header(Path.Combine(directory, next[i].Name + extension), out observed, out published)) floor = Math.Max(floor, observed);
                }
                if (next[i].Version < floor) throw new InvalidDataException("Il database " + next[i].Name + " proposto è precedente a quello locale.");
            }
        }

        private static Entry[] ReadLocal(string directory, string key)
        {
            string path = Path.Combine(directory, Catalog);
            if (!File.Exists(path)) return null;
            if (ClamScan.LocalPath(path, false) == null) throw BadCatalog();
            using (FileStream stream = File.OpenRead(path))
            {
                if (stream.Length > CatalogLimit) throw BadCatalog();
                byte[] raw = new byte[(int)stream.Length];
                if (stream.Read(raw, 0, raw.Length) != raw.Length) throw BadCatalog();
                return Parse(raw, key);
            }
        }

        /// <summary>
        /// Size is checked before hashing, so a file of the wrong length is never read in full; the
        /// hash is compared as lowercase hex, the form Parse requires.
        /// </summary>
        private static bool Matches(string path, int size, string expected, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (ClamScan.LocalPath(path, false) == null) return false;
            using (FileStream stream = File.OpenRead(path)) using (SHA256 sha = SHA256.Create())
            {
                if (stream.Length != size) return false;
                string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                token.ThrowIfCancellationRequested();
                return hash == expected;
            }
        }

        private static bool MatchesSet(string directory, Entry[] entries, CancellationToken token)
        {
            // Seven entries means the catalog plus three databases and their three signatures; any
            // extra file or folder, such as a .cld, makes the set differ and forces a rebuild.
            if (Directory.GetFileSystemEntries(directory).Length != 7) return false;
            foreach (Entry entry in entries)
            {
                if (!Matches(Path.Combine(directory, entry.FileName), entry.Bytes, entry.Hash, token) ||
                    !Matches(Path.Combine(directory, entry.Signature), entry.SignBytes, entry.SignHash, token)) return false;
            }
            return true;
        }

        /// <summary>
        /// With no local catalog, a directory counts as installed only if ClamScan.LocalPath
        /// accepts a freshclam.dat path in it. Otherwise the catalog must verify with the embedded
        /// key and describe the directory contents exactly.
        /// </summary>
        internal static void VerifyInstalled(string directory, CancellationToken token)
        {
            Entry[] catalog = ReadLocal(directory, Updates.PublicKey);
            if (catalog == null)
            {
                if (ClamScan.LocalPath(Path.Combine(directory, "freshclam.dat"), false) == null) throw BadCatalog();
                return;
            }
            if (!MatchesSet(directory, catalog, token)) throw BadCatalog();
        }

        /// <summary>
        /// Redirects are disabled and the final URI must equal the requested one, so content comes
        /// only from Origin; caching is bypassed. Cancelling the token aborts the request, which
        /// also unblocks a pending GetResponse or Read.
        /// </summary>
        private static void Download(string name, Stream sink, int size, Action<string> progress, CancellationToken token)
        {
            HttpWebRequest request = WebRequest.CreateHttp(Updates.Channel(Origin) + name);
            request.UserAgent = "Shield/Windows"; request.AllowAutoRedirect = false; request.UseDefaultCredentials = false;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            request.Timeout = request.ReadWriteTimeout = 40000;
            // The catalog has no known size, so its cap is CatalogLimit.
            int limit = size == 0 ? CatalogLimit : size;
            token.ThrowIfCancellationRequested();
            using (var registration = token.Register(request.Abort))
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // ContentLength is -1 when the server sends none; in that case only the running
                // byte count below enforces the size.
                if (response.StatusCode != HttpStatusCode.OK || request.RequestUri != response.ResponseUri ||
                    response.ContentLength > limit || (size != 0 && response.ContentLength >= 0 && response.ContentLength != size))
                    throw new InvalidDataException("Risposta inattesa dal canale delle firme.");
                using (Stream incoming = response.GetResponseStream())
                {
                    var timer = Stopwatch.StartNew(); byte[] buffer = new byte[128 * 1024]; int seen = 0; int lastPercent = -1; int read;
                    while ((read = incoming.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        // Overall time cap of 45 seconds for the catalog and 15 minutes for a
                        // database, checked only between reads; each single read is still bounded
                        // by ReadWriteTimeout.
                        if (timer.Elapsed.TotalSeconds > (size == 0 ? 45 : 900)) throw new TimeoutException();
                        seen += read;
                        if (seen > limit) throw new InvalidDataException("Dimensione del download inattesa.");
                        sink.Write(buffer, 0, read);
                        // Percent of the expected size, computed in long because 100 times a large
                        // size overflows int: 96 MiB received of 192 MiB gives 50. Only database
                        // downloads report progress, and Split('-')[0] turns daily-27000.cvd into
                        // daily.
                        int percent = (int)(100L * seen / limit);
                        if (percent != lastPercent && name.EndsWith(".cvd", StringComparison.Ordinal))
                            progress("Firme " + name.Split('-')[0] + " · " + percent + "%");
                        lastPercent = percent;
                    }
                    // An empty body, or a short body for a sized file, is rejected; oversize
                    // bodies were already stopped inside the loop.
                    if (seen == 0 || (size != 0 && seen != size)) throw new InvalidDataException("Download delle firme incompleto.");
                }
            }
        }

        /// <summary>
        /// Copies a file from the current database directory when it already matches the catalog
        /// size and hash, and downloads it otherwise. CreateNew turns a leftover file in the stage
        /// into an error instead of overwriting it. The target is rehashed in both cases.
        /// </summary>
        private static void Obtain(string current, string stage, string local, string remote, int size, string hash, Fetch fetch, Action<string> progress, CancellationToken token)
        {
            string source = Path.Combine(current, local), target = Path.Combine(stage, local);
            if (Matches(source, size, hash, token)) File.Copy(source, target);
            else
            {
                using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    fetch(remote, output, size, progress, token);
            }
            if (!Matches(target, size, hash, token)) throw new InvalidDataException("L’impronta delle firme non corrisponde al catalogo.");
        }

        /// <summary>
        /// Test-loads the staged databases by scanning one harmless text file. The file is written
        /// beside the stage directory, not inside it, so the staged set keeps its seven entries.
        /// </summary>
        private static void Probe(string engine, string stage, CancellationToken token)
        {
            // The probe file gets a fresh GUID right before scanning and is always removed.
            string directory = Path.GetDirectoryName(stage);
            string fixture = Path.Combine(directory, "prova-" + Guid.NewGuid().ToString("N") + ".txt");
            using (FileStream output = new FileStream(fixture, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] text = Encoding.ASCII.GetBytes("Controllo locale delle definizioni di Shield.");
                output.Write(text, 0, text.Length);
            }
            try
            {
                using (var scanLimit = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // The linked source caps the scan at six minutes while still following the
                    // caller's token.
                    scanLimit.CancelAfter(TimeSpan.FromMinutes(6));
                    object result = ClamScan.Run(engine, stage, "file", fixture, scanLimit.Token, delegate { });
                    // A cancellation by the caller surfaces as cancellation here, not as a failed
                    // validation.
                    token.ThrowIfCancellationRequested();
                    // Read the returned ClamScan data, not console text, and require
                    // exactly the one clean probe to be scanned.
                    var json = new JavaScriptSerializer();
                    // The round trip through JavaScriptSerializer turns the returned object into a
                    // dictionary. Small JSON numbers come back as boxed int, so Equals with int
                    // literals compares values, and a missing key throws.
                    var summary = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json.Serialize(result));
                    if (!Equals(summary["ok"], true) || !Equals(summary["scanned"], 1) ||
                        !Equals(summary["infected"], 0) || !Equals(summary["errors"], 0))
                        throw new InvalidDataException("ClamAV non ha convalidato i database scaricati.");
                }
            }
            finally { File.Delete(fixture); }
        }

        /// <summary>
        /// Deletes a database-like directory only when every entry is a recognised database,
        /// signature, catalog or freshclam.dat name; any unknown entry leaves the whole directory
        /// untouched. Deletion is non-recursive, and IO or access errors are swallowed, so Commit
        /// checks Directory.Exists afterwards.
        /// </summary>
        private static void Clean(string path)
        {
            try
            {
                if (ClamScan.LocalPath(path, true) == null) return;
                string[] entries = Directory.GetFileSystemEntries(path);
                foreach (string entry in entries)
                {
                    string name = Path.GetFileName(entry);
                    if (ClamScan.LocalPath(entry, false) == null || (name != Catalog && name != "freshclam.dat" &&
                        !Regex.IsMatch(name, @"\A(main|daily|bytecode)(-[0-9]{1,9})?\.c[vl]d(\.sign)?\z"))) return;
                }
                foreach (string entry in entries) File.Delete(entry);
                Directory.Delete(path, false);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Restores the backup made by Commit when the database directory is missing, as after an
        /// interrupted swap. Refresh calls it first, and Commit calls it when the final move fails.
        /// </summary>
        internal static void Recover(string db)
        {
            string previous = db + "-precedente";
            if (!Directory.Exists(db) && ClamScan.LocalPath(previous, true) != null) Directory.Move(previous, db);
        }

        /// <summary>
        /// The backup name must be free before the current directory can be moved onto it: an old
        /// backup with known content is deleted, and one holding unknown files is renamed to a
        /// unique archive name. The swap is two renames, current to backup and then stage to
        /// current, and the backup is removed only after the stage is in place.
        /// </summary>
        private static void Commit(string stage, string db)
        {
            string previous = db + "-precedente";
            if (Directory.Exists(previous))
            {
                Clean(previous);
                if (Directory.Exists(previous))
                {
                    if (ClamScan.LocalPath(previous, true) == null) throw new IOException("Cartella di ripristino occupata.");
                    Directory.Move(previous, db + "-archivio-" + Guid.NewGuid().ToString("N"));
                }
            }
            if (Directory.Exists(db)) Directory.Move(db, previous);
            try { Directory.Move(stage, db); }
            catch { Recover(db); throw; }
            Clean(previous);
        }

        /// <summary>
        /// Production entry point: refreshes with the embedded public key and uses the HTTPS
        /// Download as the fetch step.
        /// </summary>
        internal static void Update(string engine, string db, Action<string> progress, CancellationToken token)
        {
            Refresh(engine, db, Updates.PublicKey, Download, progress, token);
        }

        internal static void Refresh(string engine, string db, string key, Fetch fetch, Action<string> progress, CancellationToken token)
        {
            // Recovering first repairs an interrupted earlier swap before the rollback check reads
            // the local directory.
            token.ThrowIfCancellationRequested(); Recover(db);
            progress("Verifica del catalogo firme su ixvedor.it…");
            byte[] raw; using (MemoryStream buffer = new MemoryStream()) { fetch(Catalog, buffer, 0, progress, token); raw = buffer.ToArray(); }
            Entry[] catalog = Parse(raw, key);
            // The rollback check runs before anything is written to disk.
            PreventRollback(db, catalog, key);
            string rawHash; using (SHA256 sha = SHA256.Create()) rawHash = BitConverter.ToString(sha.ComputeHash(raw)).Replace("-", "").ToLowerInvariant();
            // If the installed catalog is byte-identical and the directory matches it exactly, no
            // files are fetched, but freshness is still enforced.
            if (Matches(Path.Combine(db, Catalog), raw.Length, rawHash, token) && MatchesSet(db, catalog, token))
            {
                foreach (Entry alreadyInstalled in catalog) RequireFresh(Path.Combine(db, alreadyInstalled.FileName), alreadyInstalled);
                return;
            }
            // A GUID-named sibling keeps leftover stages apart, and sharing the parent lets Commit
            // swap by rename on the same volume.
            string stage = db + "-" + Guid.NewGuid().ToString("N"); Directory.CreateDirectory(stage);
            // The finally block removes a failed stage; after a successful Commit the stage path
            // no longer exists, and Clean deletes nothing.
            try
            {
                if (ClamScan.LocalPath(stage, true) == null) throw BadCatalog();
                using (FileStream output = new FileStream(Path.Combine(stage, Catalog), FileMode.CreateNew, FileAccess.Write, FileShare.None)) output.Write(raw, 0, raw.Length);
                foreach (Entry entry in catalog)
                {
                    progress("Controllo delle firme " + entry.Name + "…");
                    Obtain(db, stage, entry.FileName, entry.Remote, entry.Bytes, entry.Hash, fetch, progress, token);
                    // The header is checked before the signature file is fetched, so a stale or
                    // mismatched database stops the update early.
                    RequireFresh(Path.Combine(stage, entry.FileName), entry);
                    Obtain(db, stage, entry.Signature, entry.Signature, entry.SignBytes, entry.SignHash, fetch, progress, token);
                }
                progress("Prova dei database ufficiali con ClamAV…");
                Probe(engine, stage, token);
                // Rechecking after the scan requires the scanned files to still be the ones the
                // catalog describes before anything is committed.
                if (!Matches(Path.Combine(stage, Catalog), raw.Length, rawHash, token) || !MatchesSet(stage, catalog, token)) throw new InvalidDataException("Le firme sono cambiate durante la prova di ClamAV.");
                token.ThrowIfCancellationRequested(); Commit(stage, db);
            }
            finally { Clean(stage); }
        }
    }
}
