/*
 * Checks that Inspect.FileCheck refuses anything that is not an existing file on a local drive,
 * giving no hash and one fixed message. Also checks that Inspect.Interpret turns numeric AMSI scan
 * results into verdict strings.
 */
using System;
using System.IO;
using Xunit;

namespace Scudo.Tests {
    public class InspectTests {
        [Fact]
        public void FileCheckRefusesWhatIsNotAFileOnALocalDrive() {
            using (var f = new Fixture()) {
                string file = f.Write("file.txt", "contenuto");
                // Four cases are tried: the real file under a Unix path with no drive letter, a
                // drive path to a missing file, a UNC share, and a wildcard.
                foreach (string path in new[] { file, "C:" + file.Replace('/', '\\') + ".manca", "\\\\server\\share\\file.txt", "C:\\*.txt" }) {
                    var report = (Inspect.Report)Inspect.FileCheck(path);
                    Assert.False(report.ok);
                    Assert.Null(report.hash);
                    Assert.Equal("Seleziona un file disponibile su un’unità locale.", report.message);
                }
            }
        }

        [Fact]
        public void AmsiResultsMapToVerdicts() {
            // 0x8000 is AMSI's detected value, and 0x4001 falls in its 0x4000–0x4FFF
            // blocked-by-admin range.
            foreach (var pair in new[] { Tuple.Create(0x8000, "detected"), Tuple.Create(0x4001, "blocked"), Tuple.Create(1, "notDetected"), Tuple.Create(0, "notDetected"), Tuple.Create(2, "unavailable") }) {
                var report = new Inspect.Report();
                Inspect.Interpret(pair.Item1, report);
                Assert.Equal(pair.Item2, report.verdict);
            }
        }
    }
}
