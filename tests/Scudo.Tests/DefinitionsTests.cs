/*
 * Drives Definitions.Refresh against an in-memory Server. The server builds a signed catalog and
 * three databases, and its Fetch stands in for the download while recording every name asked for.
 * The tests pin the download order and the refusal message for a foreign key, an altered catalog,
 * an older daily, stale databases and a hash mismatch. They also pin what stays on disk: a refused
 * set leaves the installed folder as it was, and a set left in the -precedente folder is restored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace Scudo.Tests {
    public class DefinitionsTests {
        /// <summary>Three databases with ClamAV headers, their signature files and a catalog signed with key.</summary>
        private sealed class Server {
            internal readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            internal readonly List<string> Asked = new List<string>();
            internal byte[] Catalog;

            /// <summary>
            /// daily sets the version of the daily database; the other two databases are always
            /// version 1. age moves each header's epoch that many days into the past.
            /// </summary>
            internal Server(RSACryptoServiceProvider key, int daily = 2, double age = 0) {
                var rows = new StringBuilder("Scudo/clamav/1\n");
                foreach (string name in new[] { "main", "daily", "bytecode" }) {
                    int version = name == "daily" ? daily : 1;
                    long epoch = DateTimeOffset.UtcNow.AddDays(-age).ToUnixTimeSeconds();
                    // The header is colon-separated fields padded with spaces to 512 bytes,
                    // followed by a short body. The version field is the third field and the Unix
                    // epoch is the last. For daily with daily=2, the file is named daily-2.cvd and
                    // its body is "corpo daily".
                    byte[] database = Encoding.ASCII.GetBytes(("ClamAV-VDB:25 Dec 2026 10-00 +0000:" + version + ":1:90:x:x:prova:" + epoch).PadRight(512) + "corpo " + name);
                    byte[] signature = Encoding.ASCII.GetBytes("firma " + name);
                    Files[name + "-" + version + ".cvd"] = database;
                    Files[name + "-" + version + ".cvd.sign"] = signature;
                    // Each catalog row holds the name, version, database length, database SHA-256,
                    // signature length and signature SHA-256. For example, the signature "firma
                    // daily" is 11 bytes long.
                    rows.Append(name + " " + version + " " + database.Length + " " + Fixture.Sha256(database) + " " + signature.Length + " " + Fixture.Sha256(signature) + "\n");
                }
                byte[] payload = Encoding.ASCII.GetBytes(rows.ToString());
                // The signature covers the exact payload bytes, which travel base64-encoded in a
                // compact JSON object.
                Catalog = Encoding.ASCII.GetBytes("{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"signature\":\"" + Fixture.Sign(key, payload) + "\"}");
                Files["catalogo.json"] = Catalog;
            }

            /// <summary>
            /// Fetch ignores size, progress and token and writes the whole file in one call. A name
            /// missing from Files throws KeyNotFoundException.
            /// </summary>
            internal void Fetch(string name, Stream sink, int size, Action<string> progress, CancellationToken token) {
                Asked.Add(name);
                sink.Write(Files[name], 0, Files[name].Length);
            }

            /// <summary>The installed form: unversioned databases, versioned signatures, the catalog.</summary>
            internal void Install(string db) {
                Directory.CreateDirectory(db);
                // A name such as main-1.cvd is installed as main.cvd, while signatures and
                // catalogo.json keep their names. That gives 3 + 3 + 1 = 7 files.
                foreach (var file in Files) File.WriteAllBytes(Path.Combine(db, file.Key.EndsWith(".cvd") ? file.Key.Split('-')[0] + ".cvd" : file.Key), file.Value);
            }
        }

        private static void Refresh(Fixture f, string key, Server server) {
            string engine = Path.Combine(f.Root, "ClamAV");
            // The engine folder is created only once, so later Refresh calls in the same test
            // reuse it.
            if (!Directory.Exists(engine)) f.Engine("ClamAV");
            Definitions.Refresh(engine, Path.Combine(engine, "database"), key, server.Fetch, delegate { }, CancellationToken.None);
        }

        [Fact]
        public void DownloadedSetThatClamAVRefusesLeavesTheInstalledFolderAsItWas() {
            using (var f = new Fixture())
            using (var key = Fixture.Key()) {
                var server = new Server(key);
                var error = Assert.Throws<InvalidDataException>(() => Refresh(f, key.ToXmlString(false), server));
                Assert.Equal("ClamAV non ha convalidato i database scaricati.", error.Message);
                // The catalog comes first, then each database followed by its signature, in the
                // order of the catalog rows.
                Assert.Equal(new[] { "catalogo.json", "main-1.cvd", "main-1.cvd.sign", "daily-2.cvd", "daily-2.cvd.sign", "bytecode-1.cvd", "bytecode-1.cvd.sign" }, server.Asked);
                string clam = Path.Combine(f.Root, "ClamAV");
                // The installed database folder still holds only its two original files, and no
                // staging folder or prova-* file remains beside it.
                Assert.Equal(new[] { "freshclam.dat", "prova.hdb" }, Directory.GetFiles(Path.Combine(clam, "database")).Select(Path.GetFileName).OrderBy(n => n));
                Assert.Equal(new[] { "database" }, Directory.GetDirectories(clam).Select(Path.GetFileName));
                Assert.Empty(Directory.GetFiles(clam, "prova-*"));
            }
        }

        [Fact]
        public void AnInterruptedSwapIsRecoveredAndAMatchingSetIsNotDownloadedAgain() {
            using (var f = new Fixture())
            using (var key = Fixture.Key()) {
                var server = new Server(key);
                string db = Path.Combine(f.Engine("ClamAV"), "database");
                Directory.Delete(db, true);
                server.Install(db + "-precedente");
                Refresh(f, key.ToXmlString(false), server);
                // The set restored from -precedente already matches the catalog, so only the
                // catalog is fetched.
                Assert.Equal(new[] { "catalogo.json" }, server.Asked);
                Assert.Equal(7, Directory.GetFiles(db).Length);
                Assert.False(Directory.Exists(db + "-precedente"));
                // With age 5 every header is five days old, past the three-day limit in the
                // message.
                var stale = new Server(key, age: 5);
                Directory.Delete(db, true);
                stale.Install(db);
                Assert.Equal("Le firme sul server hanno più di tre giorni. Riprova più tardi.", Assert.Throws<InvalidDataException>(() => Refresh(f, key.ToXmlString(false), stale)).Message);
            }
        }

        [Fact]
        public void ForeignKeyRollbackAndWrongContentAreRefusedBeforeTheProbe() {
            using (var f = new Fixture())
            using (var key = Fixture.Key())
            using (var other = Fixture.Key()) {
                string bad = "Catalogo delle firme non valido. Aggiornamento bloccato.";
                Assert.Equal(bad, Assert.Throws<InvalidDataException>(() => Refresh(f, other.ToXmlString(false), new Server(key))).Message);
                var tampered = new Server(key);
                // Adding a single space between the JSON fields is enough for a refusal with the
                // same message as a foreign key.
                tampered.Files["catalogo.json"] = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(tampered.Catalog).Replace("\",\"", "\", \""));
                Assert.Equal(bad, Assert.Throws<InvalidDataException>(() => Refresh(f, key.ToXmlString(false), tampered)).Message);

                new Server(key, daily: 5).Install(Path.Combine(f.Root, "ClamAV", "database"));
                var older = new Server(key, daily: 3);
                // An installed daily at version 5 against an offered version 3 is refused after
                // only the catalog is fetched.
                Assert.Equal("Il database daily proposto è precedente a quello locale.", Assert.Throws<InvalidDataException>(() => Refresh(f, key.ToXmlString(false), older)).Message);
                Assert.Equal(new[] { "catalogo.json" }, older.Asked);

                var wrong = new Server(key, daily: 6);
                // The daily file now carries the bytes of main, so its length and hash no longer
                // match its catalog row. No extra folder is left under ClamAV.
                wrong.Files["daily-6.cvd"] = wrong.Files["main-1.cvd"];
                Assert.Equal("L’impronta delle firme non corrisponde al catalogo.", Assert.Throws<InvalidDataException>(() => Refresh(f, key.ToXmlString(false), wrong)).Message);
                Assert.Single(Directory.GetDirectories(Path.Combine(f.Root, "ClamAV")));
            }
        }
    }
}
