/*
 * Tests the installer's Deployment, loaded under an extern alias and built through its non-public
 * three-string constructor with local, desktop and menu folders under the fixture root. One test
 * checks that a failed install leaves nothing behind. The other checks how the Scudo.install
 * marker in the install folder drives the installed-version check and the refusals.
 */
extern alias setup;
using System;
using System.IO;
using System.Reflection;
using Xunit;
using Deployment = setup::ScudoSetup.Deployment;

namespace Scudo.Tests {
    /// <summary>
    /// Mono has no Windows Programs folder, so the setup's own constructor refuses to start here;
    /// these tests hand it the three personal folders the way that constructor does.
    /// </summary>
    public class SetupTests {
        private static Deployment Plan(Fixture f) {
            // The constructor is matched by its exact parameter types; if that signature changes,
            // build is null and Invoke throws a NullReferenceException.
            ConstructorInfo build = typeof(Deployment).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(string), typeof(string), typeof(string) }, null);
            return (Deployment)build.Invoke(new object[] { Path.Combine(f.Root, "local"), Path.Combine(f.Root, "desktop"), Path.Combine(f.Root, "menu") });
        }

        [Fact]
        public void InstallUnpacksThePayloadAndUndoesEverythingWhenAStepFails() {
            using (var f = new Fixture()) {
                Deployment plan = Plan(f);
                // The payload passes Prepare's checks; the shortcut step needs Windows' shell and fails here.
                Assert.Contains("SetShortcut", Assert.Throws<NotImplementedException>(() => plan.Apply(false, false, true)).StackTrace);
                // After the failure the parent of the install folder holds no entries, so every
                // step taken was undone. Installed returns null because no marker is left.
                string parent = Path.GetDirectoryName(plan.Folder);
                Assert.Empty(Directory.GetFileSystemEntries(parent));
                Assert.Null(plan.Installed());
            }
        }

        [Fact]
        public void UpdateNeedsAnInstallAndRefusesADowngrade() {
            using (var f = new Fixture()) {
                Deployment plan = Plan(f);
                // With the first flag set and no install folder, Apply refuses and reports that
                // nothing is installed.
                Assert.Equal("Shield non risulta installato per questo utente.", Assert.Throws<IOException>(() => plan.Apply(true, false, false)).Message);
                Directory.CreateDirectory(plan.Folder);
                // Installed reads version 9.0.0 from this marker. A plain install over it is then
                // refused as a downgrade, because the bundled payload is not newer than that.
                File.WriteAllText(Path.Combine(plan.Folder, "Scudo.install"), "IxvedorTech.Scudo/9.0.0");
                Assert.Equal(new Version(9, 0, 0), plan.Installed());
                Assert.Equal("Shield è già aggiornato. Non è possibile installare una versione precedente.", Assert.Throws<IOException>(() => plan.Apply(false, false, true)).Message);
                // Marker text that is not recognized makes Installed throw, unlike a missing
                // marker, which gives null.
                File.WriteAllText(Path.Combine(plan.Folder, "Scudo.install"), "altro");
                Assert.Equal("La cartella di destinazione non contiene un’installazione riconosciuta di Shield.", Assert.Throws<IOException>(() => plan.Installed()).Message);
            }
        }
    }
}
