/*
 * Covers commands that act on one installation: verify checks a package against it, restore copies
 * a backup zip into it, and preflight reports whether it can be updated. It also checks the exit
 * codes for bad usage. Package is shared with the other test classes; it runs build-package with
 * --validated-by, so the result passes where validation is required. Exit code 0 means accepted, 1
 * means refused, and 2 means a usage error.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace PrestaConnectUpdater.Tests
{
    /// <summary>verify, restore, preflight and the usage error, on a stand-in installation.</summary>
    public class InstallTests
    {
        /// <summary>A validated package built from a stand-in build (build/host/&lt;name&gt;).</summary>
        internal static string Package(string name, params string[] extra)
        {
            // Each package goes to pkg/p.zip in a new directory, with extra options appended after
            // the fixed ones. For example, Package("3.3-12.25-91") packages
            // Cli.Install("3.3-12.25-91"), validated by "qa".
            string zip = Path.Combine(Cli.NewDir(), "pkg", "p.zip");
            var args = new System.Collections.Generic.List<string> { "build-package", "--app", Cli.Install(name), "--out", zip, "--validated-by", "qa" };
            args.AddRange(extra);
            var r = Cli.Run(args.ToArray());
            Assert.True(r.Code == 0, r.Out);
            return zip;
        }

        [Fact]
        public void VerifyAcceptsNewerPackageAndRefusesChangedZipOrOtherVariant()
        {
            string inst = Cli.Install("3.2-12.25-91");
            var ok = Cli.Run("verify", Package("3.3-12.25-91"), inst);
            Assert.True(ok.Code == 0, ok.Out);
            Assert.Contains("=> Applicable.", ok.Out);

            string changed = Package("3.3-12.25-91");
            // Adding one entry after the build changes the zip's bytes, so its hash no longer
            // matches the manifest.
            using (var z = ZipFile.Open(changed, ZipArchiveMode.Update)) z.CreateEntry("app/extra.txt");
            var r = Cli.Run("verify", changed, inst);
            Assert.Equal(1, r.Code);
            Assert.Contains("Hash du zip different", r.Out);

            // Same version, other ps variant: verify refuses it unless a migration is requested,
            // and the refusal names the --migrate-to value to use.
            string other = Package("3.3-12.25-90");
            r = Cli.Run("verify", other, inst);
            Assert.Equal(1, r.Code);
            Assert.Contains("--migrate-to 12.25-90", r.Out);
            r = Cli.Run("verify", other, inst, "--migrate-to", "12.25-90");
            Assert.True(r.Code == 0, r.Out);
            Assert.Contains("MIGRATION de variante", r.Out);
            // A migration request naming a variant other than the package's own is refused.
            r = Cli.Run("verify", other, inst, "--migrate-to", "12.25-92");
            Assert.Equal(1, r.Code);
            Assert.Contains("differente de la migration demandee", r.Out);
        }

        [Fact]
        public void VerifyRefusesOlderOrUnvalidatedPackage()
        {
            string inst = Cli.Install("3.3-12.25-91");
            // Installing a 3.2 package onto 3.3 is refused because the package is not newer.
            var r = Cli.Run("verify", Package("3.2-12.25-91"), inst);
            Assert.Equal(1, r.Code);
            Assert.Contains("n'est pas plus recent", r.Out);

            string zip = Path.Combine(Cli.NewDir(), "u.zip");
            // Without --validated-by the build still succeeds, but verify then refuses the package
            // as not validated.
            Assert.Equal(0, Cli.Run("build-package", "--app", Cli.Install("3.3-12.25-91"), "--out", zip).Code);
            r = Cli.Run("verify", zip, Cli.Install("3.2-12.25-91"));
            Assert.Equal(1, r.Code);
            Assert.Contains("non valide par Renbevo (canal beta)", r.Out);
        }

        [Fact]
        public void RestorePutsBackupFilesBackAndSkipsUpdaterFiles()
        {
            string inst = Cli.Install("3.2-12.25-91"), dir = Cli.NewDir(), backup = Path.Combine(dir, "b.zip");
            // The backup holds a normal file, the updater's own executable, and an entry whose
            // path climbs to the parent directory.
            using (var z = ZipFile.Open(backup, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(z.CreateEntry("Sub/a.txt").Open())) w.Write("saved");
                using (var w = new StreamWriter(z.CreateEntry("PrestaConnectUpdater.exe").Open())) w.Write("old updater");
                using (var w = new StreamWriter(z.CreateEntry("../outside.txt").Open())) w.Write("x");
            }
            Directory.CreateDirectory(Path.Combine(inst, "Sub"));
            File.WriteAllText(Path.Combine(inst, "Sub", "a.txt"), "changed");
            // restore must put Sub/a.txt back, skip the updater exe, and write nothing outside the
            // installation folder.
            var r = Cli.Run("restore", backup, inst);
            Assert.True(r.Code == 0, r.Out);
            Assert.Equal("saved", File.ReadAllText(Path.Combine(inst, "Sub", "a.txt")));
            Assert.False(File.Exists(Path.Combine(inst, "PrestaConnectUpdater.exe")));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(inst), "outside.txt")));
        }

        [Fact]
        public void PreflightReportsInstallationAndBlocksOnRunningProcess()
        {
            string inst = Cli.Install("3.2-12.25-91");
            var r = Cli.Run("preflight", inst);
            Assert.Contains("[ OK ] Installation : Version 3.2.0.0", r.Out);
            Assert.Contains("[ OK ] Variante : Sage 29 (interop 12.25) / PrestaShop 91", r.Out);
            Assert.Contains("[ OK ] Processus", r.Out);

            // A native process named PRESTACONNECT started from the installation folder.
            string fake = Path.Combine(inst, "PRESTACONNECT");
            // Copies the sleep binary in under the name PRESTACONNECT, so a running process
            // appears to start from this installation.
            File.Copy("/bin/sleep", fake);
            // sleep 30 keeps the process alive through the checks. The finally block kills it, so
            // a failing assertion does not leave it running.
            using (var p = Process.Start(new ProcessStartInfo(fake, "30") { UseShellExecute = false }))
            {
                try
                {
                    r = Cli.Run("preflight", inst);
                    Assert.Equal(1, r.Code);
                    Assert.Contains("[BLOQ] Processus : 1 instance(s) de cette installation", r.Out);
                    // The same process seen from another installation does not block it.
                    var other = Cli.Run("preflight", Cli.Install("3.2-12.25-91", inst + "2"));
                    Assert.Contains("d'une autre installation", other.Out);
                }
                finally { p.Kill(); }
            }

            // With the folder deleted, preflight blocks because the executable cannot be found.
            Directory.Delete(inst, true);
            r = Cli.Run("preflight", inst);
            Assert.Equal(1, r.Code);
            Assert.Contains("[BLOQ] Installation : PRESTACONNECT.exe introuvable", r.Out);
        }

        [Fact]
        public void UsageErrorsExitWithTwo()
        {
            // No arguments, an unknown command, and build-package given only --app each exit 2.
            Assert.Equal(2, Cli.Run().Code);
            Assert.Equal(2, Cli.Run("unknown-command").Code);
            Assert.Equal(2, Cli.Run("build-package", "--app", Cli.NewDir()).Code);
            // A dangling option is a failure, not a usage error.
            Assert.Equal(1, Cli.Run("verify", "x.zip", "--migrate-to").Code);
        }
    }
}
