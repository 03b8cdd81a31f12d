/*
 * Gives each test its own folder under the system temp path, removed again on Dispose, plus the
 * helpers the tests share. Engine builds a scanner folder whose clamscan.exe is a shell script
 * passing its arguments to the system clamscan, with a hash signature that matches the Infected
 * text. The static helpers turn any object into a JSON dictionary, hash bytes to lowercase hex,
 * and make and use RSA keys for signing. Tests create it in a using block, so the folder goes away
 * even when an assert fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Scudo.Tests {
    /// <summary>
    /// A temporary folder, a ClamAV engine folder that hands on to Debian's clamscan with a test
    /// signature, and the helpers the tests share.
    /// </summary>
    internal sealed class Fixture : IDisposable {
        internal const string Infected = "Shield test: questo file va segnalato.";
        /// <summary>
        /// A GUID in "N" format (32 hex digits, no dashes) makes the folder unique for each
        /// instance, so tests running side by side never share files.
        /// </summary>
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "scudo-test-" + Guid.NewGuid().ToString("N"));
        internal Fixture() { Directory.CreateDirectory(Root); }
        /// <summary>
        /// Deletion is recursive. Only an IOException is swallowed, so a failed cleanup does not
        /// hide the test's own result.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }

        /// <summary>
        /// Missing parent folders are created first and an existing file is overwritten. The full
        /// path is returned.
        /// </summary>
        internal string Write(string relative, string text) {
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>An engine folder as the README places it: clamscan.exe and database/.</summary>
        internal string Engine(string relative, string before = "") {
            string folder = Path.Combine(Root, relative);
            string scanner = Write(Path.Combine(relative, "clamscan.exe"), "#!/bin/sh\n" + before + "exec clamscan \"$@\"\n");
            Chmod(scanner);
            byte[] bytes = Encoding.ASCII.GetBytes(Infected);
            // The .hdb line is md5:size:name, which matches a file by the MD5 of its whole content
            // and its byte length. Here the length is the ASCII byte count of Infected.
            string md5; using (MD5 hash = MD5.Create()) md5 = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            Write(Path.Combine(relative, "database", "prova.hdb"), md5 + ":" + bytes.Length + ":Shield.Test.Signature\n");
            Write(Path.Combine(relative, "database", "freshclam.dat"), "x");
            return folder;
        }

        /// <summary>
        /// Runs chmod and waits for it, so the script is executable before any test starts it.
        /// </summary>
        internal static void Chmod(string path) {
            using (var process = System.Diagnostics.Process.Start("chmod", "+x \"" + path + "\"")) process.WaitForExit();
        }

        /// <summary>
        /// A string is parsed as JSON directly. Any other value, such as an anonymous object
        /// returned by the code under test, is serialized first so that its members can be read by
        /// name.
        /// </summary>
        internal static Dictionary<string, object> Json(object value) {
            var json = new JavaScriptSerializer();
            return json.Deserialize<Dictionary<string, object>>(value as string ?? json.Serialize(value));
        }

        internal static string Sha256(byte[] data) {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        internal static RSACryptoServiceProvider Key() { return new RSACryptoServiceProvider(3072); }

        internal static string Sign(RSACryptoServiceProvider key, byte[] data) {
            // SignData with "SHA256" gives a PKCS#1 v1.5 signature. The trailing '=' padding is
            // trimmed, so the base64 appears unpadded in the catalog.
            return Convert.ToBase64String(key.SignData(data, "SHA256")).TrimEnd('=');
        }
    }
}
