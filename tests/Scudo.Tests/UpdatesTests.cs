/*
 * Tests Updates. A catalog is JSON with version, size, sha256 and an RSA signature over a fixed
 * text. VerifyCatalog checks it against a public key in XML form and the current version, and
 * returns a Release. VerifySetup then checks a setup file's stream against that Release, and
 * CopyLimited enforces size bounds while copying a download.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Scudo.Tests {
    public class UpdatesTests {
        /// <summary>
        /// The signed text is four lines, each ending in \n: a fixed header, version, size and
        /// digest. The JSON is written with no whitespace, and the last test shows that added
        /// spaces are refused, so this exact layout matters.
        /// </summary>
        private static string Catalog(RSACryptoServiceProvider key, string version, int size, string digest) {
            string signature = Fixture.Sign(key, Encoding.ASCII.GetBytes("Scudo/windows-x64/1\n" + version + "\n" + size + "\n" + digest + "\n"));
            return "{\"version\":\"" + version + "\",\"size\":" + size + ",\"sha256\":\"" + digest + "\",\"signature\":\"" + signature + "\"}";
        }

        [Fact]
        public void SignedCatalogNamesTheSetupThatVerifySetupAccepts() {
            // The setup executable sits next to the test DLL in the build output, so its path
            // comes from swapping the DLL's file name.
            string setup = typeof(UpdatesTests).Assembly.Location.Replace("Scudo.Tests.dll", "Shield-Setup-1.0.2.exe");
            byte[] bytes = File.ReadAllBytes(setup);
            using (var key = Fixture.Key()) {
                // Only the public key is passed. A catalog version equal to the current 1.0.2 is
                // accepted, while 1.0.1 is refused below.
                Updates.Release release = Updates.VerifyCatalog(Catalog(key, "1.0.2", bytes.Length, Fixture.Sha256(bytes)), key.ToXmlString(false), "1.0.2");
                Assert.Equal("Shield-Setup-1.0.2.exe", release.Filename);
                using (FileStream stream = File.OpenRead(setup)) Updates.VerifySetup(stream, release);
                // Changing Version after verification makes VerifySetup reject the same file, so
                // the file's own version is compared with release.Version, not only its size and
                // hash.
                release.Version = "1.0.3";
                using (FileStream stream = File.OpenRead(setup))
                    Assert.Equal("Il programma di installazione ha una versione inattesa.", Assert.Throws<InvalidDataException>(() => Updates.VerifySetup(stream, release)).Message);
            }
        }

        [Fact]
        public void CatalogRefusesAnotherKeyADowngradeAndNonCanonicalText() {
            // Sixty-four 'a' characters form a well-shaped hex SHA-256 value; no file is compared
            // in these cases.
            string digest = new string('a', 64);
            using (var key = Fixture.Key())
            using (var other = Fixture.Key()) {
                string mine = key.ToXmlString(false);
                Assert.Equal("Firma del catalogo non valida. Aggiornamento bloccato.", Assert.Throws<InvalidDataException>(() => Updates.VerifyCatalog(Catalog(other, "1.0.3", 10, digest), mine, "1.0.2")).Message);
                Assert.Equal("Il catalogo propone una versione precedente. Aggiornamento bloccato.", Assert.Throws<InvalidDataException>(() => Updates.VerifyCatalog(Catalog(key, "1.0.1", 10, digest), mine, "1.0.2")).Message);
                // "1.02.3" has a component with a leading zero and is refused.
                Assert.Equal("Dimensione o versione del pacchetto non valida.", Assert.Throws<InvalidDataException>(() => Updates.VerifyCatalog(Catalog(key, "1.02.3", 10, digest), mine, "1.0.2")).Message);
                Assert.Equal("Catalogo degli aggiornamenti non valido.", Assert.Throws<InvalidDataException>(() => Updates.VerifyCatalog(Catalog(key, "1.0.3", 10, digest).Replace(",", ", "), mine, "1.0.2")).Message);
            }
        }

        [Fact]
        public void DownloadCopyStopsOversizeAndShortBodies() {
            var sink = new MemoryStream();
            // With the last flag false, only going past the limit fails: 11 bytes over 10 throws,
            // while 9 bytes pass. With the flag true, 9 bytes against 10 throws as incomplete.
            Assert.Equal("Download troppo grande.", Assert.Throws<InvalidDataException>(() => Updates.CopyLimited(new MemoryStream(new byte[11]), sink, 10, false)).Message);
            Assert.Equal("Download incompleto.", Assert.Throws<InvalidDataException>(() => Updates.CopyLimited(new MemoryStream(new byte[9]), sink, 10, true)).Message);
            Updates.CopyLimited(new MemoryStream(new byte[9]), sink, 10, false);
        }
    }
}
