/*
 * Fetches a small signed catalog from a fixed HTTPS update channel, checks its RSA signature, and
 * compares its version with the running assembly's three-part version. Check and Install both go
 * through Run, which holds a process-wide busy flag, turns each exception type into a status
 * message and returns an anonymous result object. Install also downloads the setup executable into
 * a new random staging folder and checks its size, SHA-256 digest and assembly version against the
 * catalog. It then records the file's internet origin with the Windows attachment service, checks
 * the file again while holding it open, and starts it. Staging folders older than ten minutes are
 * removed on non-elevated runs.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Scudo {
    internal static class Updates {
        internal const string Origin = "https://www.ixvedor.it/aggiornamenti/scudo/windows-x64/";
        internal const string PublicKey = "<RSAKeyValue><Modulus>sQ3GBdxxorROOTFFrp/Hv/GFV0rxZkXnHYxvVbsrgjfVDmG6UjnyJG6U0b0KbdmpxPP1xMSXBxHaX2hQQSY309NcT+VFh2+wF+nJ/aCEINNpto8bx9t4b6WeEOGdBuhbdR6oIxGizVdNQ8MiJf+nxvX9NwQ/lYQS5sJzoK3+8ux6r8AfKKv2vyzbQOaxoOH+OAeX+ojsyISzucoVqe63i7qaxblNuig+Be/UmYhnyNulCgYVd7pIECaHWaatyOi76+Nar67DPz7gLvq+aksz3Vb5kbPLBApsNtxB8pZdXyv48f4eDS32+OfEokJFLLxhMXQrvVF96b0SH2vMhJwg/9sRRvLna2IqSkH/Ds0dB4KvkNB5dxABfDzE245HktS/KZ5kFtbou+qCE51ZNBhy/GjhU2TeYH4YtRVvkqvJ1bphf38suq/ZUO2GH6WaDUtyldpBE3CFmJoJVmw/XoAkrYWD7M32SBVGAnHes95xxhNlQWPzZeKL3HXyAwiMuhoF</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// A valid catalog is only a few hundred bytes long, so this ceiling is well above what the
        /// strict catalog format can produce.
        /// </summary>
        private const int CatalogLimit = 4096;
        /// <summary>
        /// The catalog regex allows up to 99,999,999 bytes, so VerifyCatalog uses this 64 MiB bound
        /// as the real ceiling.
        /// </summary>
        private const int SetupLimit = 64 * 1024 * 1024;
        /// <summary>
        /// Drops the revision so the value has the same major.minor.build form as the catalog, for
        /// example 1.4.2.
        /// </summary>
        private static readonly string Current = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        private static readonly string Staging = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixvedor", "Scudo", "Updates");
        /// <summary>
        /// Set to 1 while Run is working and 0 when idle; it is swapped atomically so a concurrent
        /// call is turned away instead of queued.
        /// </summary>
        private static int busy;

        internal sealed class Release {
            internal string Version;
            internal string Digest;
            internal int Size;
            internal string Filename { get { return "Shield-Setup-" + Version + ".exe"; } }
        }

        /// <summary>
        /// The method order must match the COM vtable, so entries cannot be reordered or removed
        /// even if they are not called.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("73db1241-1e85-4581-8e4f-a81e1d0f8c57")]
        private interface IAttachmentExecute {
            void SetClientTitle([MarshalAs(UnmanagedType.LPWStr)] string name);
            void SetClientGuid(ref Guid guid);
            void SetLocalPath([MarshalAs(UnmanagedType.LPWStr)] string path);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void SetSource([MarshalAs(UnmanagedType.LPWStr)] string origin);
            void SetReferrer([MarshalAs(UnmanagedType.LPWStr)] string referrer);
            void CheckPolicy();
            void Prompt(IntPtr owner, int prompt, out int action);
            /// <summary>
            /// PreserveSig returns the HRESULT instead of throwing, so MarkDownload can test it.
            /// </summary>
            [PreserveSig] int Save();
        }

        /// <summary>
        /// The server named by the "server" setting in Shield.exe.config takes the place of the
        /// one in origin, keeping its path; without the setting origin stays as it is.
        /// </summary>
        internal static string Channel(string origin) {
            string server = ConfigurationManager.AppSettings["server"];
            return string.IsNullOrEmpty(server) ? origin : new Uri(new Uri(server), new Uri(origin).AbsolutePath).AbsoluteUri;
        }

        public static object Check() { return Run(false); }
        public static object Install() { return Run(true); }

        /// <summary>
        /// ok means only that a verified catalog was obtained. available is an exact string
        /// comparison, but VerifyCatalog has already rejected older versions.
        /// </summary>
        private static object Result(string message, Release release = null, bool started = false) {
            return new {
                ok = release != null,
                available = release != null && release.Version != Current,
                current = Current,
                latest = release == null ? null : release.Version,
                started = started,
                message = message
            };
        }

        private static object Run(bool install) {
            // A nonzero previous value means another call owns the flag. This return happens
            // before the try, so the finally does not clear the other call's flag.
            if (Interlocked.Exchange(ref busy, 1) != 0) return Result("Aggiornamento già in corso.");
            try {
                bool elevated;
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                if (elevated && install) return Result("Per aggiornare Shield, riaprilo senza privilegi di amministratore.");
                // Old staging folders are removed only when not elevated, and an elevated process
                // may check but not install.
                if (!elevated) Cleanup();
                Release release;
                using (MemoryStream catalog = new MemoryStream()) {
                    Download("latest.json", catalog, CatalogLimit, false);
                    // ASCII decoding turns any non-ASCII byte into '?', which the strict catalog
                    // regex then rejects.
                    release = VerifyCatalog(Encoding.ASCII.GetString(catalog.ToArray()), PublicKey, Current);
                }
                if (release.Version == Current) return Result("Shield è aggiornato.", release);
                if (!install) return Result("Shield " + release.Version + " è disponibile.", release);
                Launch(release);
                return Result("Installazione di Shield " + release.Version + " avviata.", release, true);
            } catch (WebException ex) {
                using (HttpWebResponse response = ex.Response as HttpWebResponse) {
                    if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                        return Result("Il canale di aggiornamento di Shield non è ancora disponibile.");
                }
                return Result("Connessione sicura a www.ixvedor.it non riuscita. Riprova più tardi.");
            } catch (InvalidDataException ex) { return Result(ex.Message); }
            catch (CryptographicException) { return Result("Firma del catalogo non verificata. Aggiornamento bloccato."); }
            catch (BadImageFormatException) { return Result("Il programma di installazione non è valido."); }
            catch (UnauthorizedAccessException) { return Result("Accesso negato alla cartella degli aggiornamenti."); }
            catch (Win32Exception) { return Result("Installazione annullata o bloccata da Windows."); }
            catch (COMException) { return Result("Windows non ha accettato il file scaricato."); }
            catch (Exception) { return Result("Aggiornamento non riuscito. Controlla la rete e lo spazio disponibile."); }
            finally { Interlocked.Exchange(ref busy, 0); }
        }

        /// <summary>
        /// Only one exact serialization is accepted: fixed key order, no whitespace, a lowercase
        /// hex digest, and 512 unpadded Base64 characters, which decode to a 384-byte signature.
        /// </summary>
        internal static Release VerifyCatalog(string text, string key, string current) {
            Match match = Regex.Match(text, "\\A\\{\"version\":\"([0-9]{1,5}\\.[0-9]{1,5}\\.[0-9]{1,5})\",\"size\":([1-9][0-9]{0,7}),\"sha256\":\"([0-9a-f]{64})\",\"signature\":\"([a-zA-Z0-9+/]{512})\"\\}\\z", RegexOptions.CultureInvariant);
            if (!match.Success) throw new InvalidDataException("Catalogo degli aggiornamenti non valido.");
            string version = match.Groups[1].Value, size = match.Groups[2].Value, digest = match.Groups[3].Value;
            // size has at most eight digits and no leading zero, so int.Parse cannot overflow.
            int rawLength = int.Parse(size, CultureInfo.InvariantCulture);
            Version parsed = Version.Parse(version);
            // The ToString(3) round trip rejects non-canonical text; for example 1.02.3 parses as
            // 1.2.3 and fails. The 65534 cap keeps each part within assembly version limits, which
            // VerifySetup depends on.
            if (rawLength > SetupLimit || parsed.ToString(3) != version || parsed.Major > 65534 || parsed.Minor > 65534 || parsed.Build > 65534) throw new InvalidDataException("Dimensione o versione del pacchetto non valida.");
            // The signature covers this exact text, rebuilt from the matched strings. Changing the
            // prefix or the separators would invalidate every existing catalog.
            byte[] message = Encoding.ASCII.GetBytes("Scudo/windows-x64/1\n" + version + "\n" + size + "\n" + digest + "\n");
            byte[] signature = Convert.FromBase64String(match.Groups[4].Value);
            // Provider type 24 is PROV_RSA_AES, which supports SHA-256. An ephemeral,
            // non-persisted container keeps the imported key out of the user's key store.
            using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey })) {
                provider.PersistKeyInCsp = false;
                provider.FromXmlString(key);
                if (!provider.VerifyData(message, "SHA256", signature)) throw new InvalidDataException("Firma del catalogo non valida. Aggiornamento bloccato.");
            }
            // Downgrades are checked only after the signature passes. An equal version is allowed,
            // and Run reports it as up to date.
            if (parsed < Version.Parse(current)) throw new InvalidDataException("Il catalogo propone una versione precedente. Aggiornamento bloccato.");
            return new Release { Version = version, Size = rawLength, Digest = digest };
        }

        /// <summary>
        /// When exact is set, limit is the required length and not just a ceiling.
        /// </summary>
        private static void Download(string filename, Stream destination, int limit, bool exact) {
            HttpWebRequest request = WebRequest.CreateHttp(Channel(Origin) + filename);
            request.AllowAutoRedirect = false; request.UseDefaultCredentials = false; request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore); request.Timeout = 15000; request.ReadWriteTimeout = 15000; request.UserAgent = "Shield";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                // With redirects disabled, a 3xx reply is returned here instead of being followed,
                // and it fails this check.
                if (response.StatusCode != HttpStatusCode.OK || response.ResponseUri != request.RequestUri) throw new InvalidDataException("Risposta inattesa dal canale di aggiornamento.");
                // ContentLength is -1 when the server sends no length, and then only CopyLimited
                // enforces the size. A catalog that declares 5000 bytes is rejected before any
                // read.
                if (response.ContentLength > limit || (exact && response.ContentLength >= 0 && response.ContentLength != limit)) throw new InvalidDataException("Dimensione del download inattesa.");
                using (Stream input = response.GetResponseStream()) CopyLimited(input, destination, limit, exact);
            }
        }

        /// <summary>
        /// The chunk that would push the total past limit is thrown out before it is written, so
        /// output never receives more than limit bytes.
        /// </summary>
        internal static void CopyLimited(Stream input, Stream output, int limit, bool exact) {
            Stopwatch timer = Stopwatch.StartNew();
            byte[] buffer = new byte[32768]; int total = 0, count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
                // The deadline is checked only after a read returns, so a blocked read is bounded
                // by ReadWriteTimeout instead.
                if (timer.Elapsed.TotalSeconds > (exact ? 180 : 20)) throw new InvalidDataException("Download troppo lento. Riprova più tardi.");
                total += count; if (total > limit) throw new InvalidDataException("Download troppo grande."); output.Write(buffer, 0, count);
            }
            // Empty bodies fail in both modes. In exact mode a short body, for example 999 of 1000
            // bytes, fails too.
            if (total == 0 || (exact && total != limit)) throw new InvalidDataException("Download incompleto.");
        }

        private static void Launch(Release release) {
            // The 32-character hex folder name matches the pattern RemoveStage requires before it
            // deletes anything.
            string directory = Path.Combine(Staging, Guid.NewGuid().ToString("N")), path = Path.Combine(directory, release.Filename);
            if (!RegularPath(Staging)) throw new InvalidDataException("La cartella degli aggiornamenti è reindirizzata.");
            Directory.CreateDirectory(directory); bool started = false;
            // The folder is removed only if the installer did not start. A started installer keeps
            // its folder until a later Cleanup finds it older than ten minutes.
            try {
                // CreateNew fails if the file already exists. FileShare.None blocks other openers
                // while the file is written, rewound and hashed.
                using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) {
                    Download(release.Filename, output, release.Size, true); output.Position = 0; VerifyDigest(output, release);
                }
                MarkDownload(path, Channel(Origin) + release.Filename);
                // File.OpenRead shares read access only, so no writer can change the file between
                // the second check and the start. Shell execution lets Windows show an elevation
                // prompt, and cancelling it surfaces as a Win32Exception.
                using (FileStream setup = File.OpenRead(path)) { VerifySetup(setup, release); using (Process process = Process.Start(new ProcessStartInfo(path, "/update") { WorkingDirectory = directory, UseShellExecute = true })) started = process != null; }
                if (!started) throw new InvalidDataException("Impossibile avviare il programma di installazione.");
            } finally { if (!started) RemoveStage(directory); }
        }

        /// <summary>
        /// A file that is not a .NET assembly throws BadImageFormatException. The catalog version
        /// gets revision 0, so 1.4.2 must equal 1.4.2.0.
        /// </summary>
        internal static void VerifySetup(FileStream setup, Release release) {
            VerifyDigest(setup, release);
            if (AssemblyName.GetAssemblyName(setup.Name).Version != Version.Parse(release.Version + ".0")) throw new InvalidDataException("Il programma di installazione ha una versione inattesa.");
        }

        /// <summary>
        /// Hashing starts at the stream's current position, so callers pass a stream at position 0.
        /// The hex is lowercased without dashes to match the catalog's form.
        /// </summary>
        private static void VerifyDigest(FileStream setup, Release release) {
            using (SHA256 hash = SHA256.Create()) if (setup.Length != release.Size || BitConverter.ToString(hash.ComputeHash(setup)).Replace("-", "").ToLowerInvariant() != release.Digest) throw new InvalidDataException("Il file scaricato non corrisponde al catalogo firmato.");
        }

        /// <summary>
        /// Relative and UNC paths are rejected. The loop then walks up to the root, skipping
        /// ancestors that do not exist yet and failing on any existing reparse point.
        /// </summary>
        private static bool RegularPath(string path) {
            if (!Path.IsPathRooted(path) || path.StartsWith("\\\\")) return false;
            for (DirectoryInfo current = new DirectoryInfo(path); current != null; current = current.Parent)
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            return true;
        }

        /// <summary>
        /// IO and access errors are ignored, so a locked or vanished folder does not abort the
        /// update check.
        /// </summary>
        private static void Cleanup() {
            try {
                DirectoryInfo root = new DirectoryInfo(Staging); if (!root.Exists || !RegularPath(Staging)) return;
                foreach (DirectoryInfo directory in root.EnumerateDirectories())
                    if (directory.CreationTimeUtc < DateTime.UtcNow.AddMinutes(-10)) RemoveStage(directory.FullName);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        private static void RemoveStage(string path) {
            try {
                DirectoryInfo directory = new DirectoryInfo(path);
                // Only folders with a GUID-style name and no redirected ancestor are touched.
                if (!Regex.IsMatch(directory.Name, "\\A[0-9a-f]{32}\\z") || !RegularPath(path)) return;
                foreach (FileInfo file in directory.EnumerateFiles())
                    if (Regex.IsMatch(file.Name, "\\A(?:Scudo|Shield)-Setup-[0-9]{1,5}\\.[0-9]{1,5}\\.[0-9]{1,5}\\.exe\\z") && (file.Attributes & FileAttributes.ReparsePoint) == 0) file.Delete();
                // The non-recursive delete throws when unexpected files remain, and that failure
                // is caught, so such folders stay.
                directory.Delete(false);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Saves zone information so the file is marked as coming from origin. Save's HRESULT is
        /// checked, and the created COM object is always released.
        /// </summary>
        internal static void MarkDownload(string path, string origin) {
            Guid clsid = new Guid("4125dd96-e03a-4103-8f70-e0597d803b9c");
            IAttachmentExecute attachment = (IAttachmentExecute)Activator.CreateInstance(Type.GetTypeFromCLSID(clsid));
            try {
                attachment.SetClientTitle("Shield"); attachment.SetLocalPath(path); attachment.SetSource(origin);
                if (attachment.Save() != 0) throw new InvalidDataException("Windows ha bloccato il file scaricato.");
            } finally { Marshal.ReleaseComObject(attachment); }
        }
    }
}
