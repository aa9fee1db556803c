/*
 * Tests the packaging side of the CLI. That covers build-package with its removal, catalogue, leak
 * and reference-check options, plus catalogue-add, catalogue-list, scan-leaks, check-refs and
 * make-default-config. Packages are inspected through their zip entries and through the manifest
 * written beside the zip, which Sidecar reads. Several cases check that a refused build leaves no
 * zip behind.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace PrestaConnectUpdater.Tests
{
    /// <summary>build-package, catalogue-add / catalogue-list, make-default-config, scan-leaks, check-refs.</summary>
    public class PackagingTests
    {
        /// <summary>
        /// Reads the copy of the manifest written next to the zip as &lt;zip&gt;.manifest.json.
        /// </summary>
        private static string Sidecar(string zip) => File.ReadAllText(zip + ".manifest.json");

        [Fact]
        public void BuildPackageListsFilesAndRemovalsFromPreviousAndRemoved()
        {
            // app is the new version. previous is the earlier installation, compared against app
            // to find files to remove.
            string app = Cli.Install("3.3-12.25-91"), previous = Cli.Install("3.2-12.25-91"), zip = Path.Combine(Cli.NewDir(), "p.zip");
            Directory.CreateDirectory(Path.Combine(app, "Sub"));
            File.WriteAllText(Path.Combine(app, "Sub", "a.txt"), "a");
            // The .pdb must be left out of the zip, while app files go under app/ and
            // manifest.json sits at the root.
            File.WriteAllText(Path.Combine(app, "x.pdb"), "pdb");
            // Old.dll exists only in previous, so it lands in the removal list. Old.config is also
            // only there, but .config files are not listed. Gone.txt comes from --removed.
            File.WriteAllText(Path.Combine(previous, "Old.dll"), "old");
            File.WriteAllText(Path.Combine(previous, "Old.config"), "old");
            var r = Cli.Run("build-package", "--app", app, "--out", zip, "--previous", previous, "--removed", "Gone.txt", "--validated-by", "qa");
            Assert.True(r.Code == 0, r.Out);
            using (var z = ZipFile.OpenRead(zip))
                Assert.Equal(new[] { "app/PRESTACONNECT.exe", "app/PRESTACONNECT.exe.config", "app/Sub/a.txt", "manifest.json" },
                             z.Entries.Select(e => e.FullName).OrderBy(x => x).ToArray());
            string m = Sidecar(zip);
            // Spaces are removed so the check holds whatever the JSON indentation.
            Assert.Contains("\"Version\":\"3.3.0.0\"", m.Replace(" ", ""));
            Assert.Contains("\"Old.dll\"", m);
            Assert.Contains("\"Gone.txt\"", m);
            Assert.DoesNotContain("Old.config", m);   // never a .config
        }

        [Fact]
        public void CatalogueFeedsPreviouslyShippedFilesAndMigrationSources()
        {
            // The catalogue records what each earlier version and variant shipped.
            string dir = Cli.NewDir(), cat = Path.Combine(dir, "cat"), app = Cli.Install("3.3-12.25-91"), zip = Path.Combine(dir, "p.zip");
            string old = Cli.Install("3.2-12.25-91");
            // Legacy.dll shipped in 3.2 of variant 91 and is absent from app, so later packages
            // must remove it.
            File.WriteAllText(Path.Combine(old, "Legacy.dll"), "x");
            Assert.Equal(0, Cli.Run("catalogue-add", old, "--catalogue", cat, "--sage", "29", "--ps", "91", "--version", "3.2.0.0", "--interop", "12.25").Code);
            string other = Cli.Install("3.3-12.25-90");
            // Ps90.dll shipped only by variant 90, which is the source of the later migration.
            File.WriteAllText(Path.Combine(other, "Ps90.dll"), "x");
            Assert.Equal(0, Cli.Run("catalogue-add", other, "--catalogue", cat, "--sage", "29", "--ps", "90", "--version", "3.3.0.0", "--interop", "12.25").Code);

            // --migrates-from needs the catalogue: nothing is written without it.
            var refused = Cli.Run("build-package", "--app", app, "--out", zip, "--migrates-from", "12.25-90");
            Assert.Equal(1, refused.Code);
            Assert.False(File.Exists(zip));

            // With the catalogue, the manifest lists Legacy.dll from the same variant's history
            // and Ps90.dll from the variant migrated from.
            var r = Cli.Run("build-package", "--app", app, "--out", zip, "--catalogue", cat, "--migrates-from", "12.25-90");
            Assert.True(r.Code == 0, r.Out);
            string m = Sidecar(zip);
            Assert.Contains("\"Legacy.dll\"", m);
            Assert.Contains("\"Ps90.dll\"", m);
            var list = Cli.Run("catalogue-list", "--catalogue", cat);
            Assert.Equal(0, list.Code);
            Assert.Contains("12.25-91  3.2.0.0", list.Out);
            Assert.Contains("12.25-91  3.3.0.0", list.Out);   // the package itself joined the catalogue
            Assert.Contains("12.25-90  3.3.0.0", list.Out);
        }

        [Fact]
        public void LeakCheckRefusesPackageHoldingBuildMachineValue()
        {
            // local stands for the build machine's App.config, whose setting value is the text
            // searched for.
            string dir = Cli.NewDir(), app = Cli.Install("3.3-12.25-91"), zip = Path.Combine(dir, "p.zip"), local = Path.Combine(dir, "App.config");
            File.WriteAllText(local, "<configuration><applicationSettings><S><setting name=\"SAGEPASSWORD\"><value>Tr3sSecret</value></setting></S></applicationSettings></configuration>");
            // The same value inside a shipped config file counts as a leak.
            File.WriteAllText(Path.Combine(app, "Extra.config"), "<c v=\"Tr3sSecret\" />");
            var r = Cli.Run("build-package", "--app", app, "--out", zip, "--leak-check", local);
            Assert.Equal(1, r.Code);
            Assert.Contains("Fuite", r.Out);
            // The report names the leak without printing the value.
            Assert.DoesNotContain("Tr3sSecret", r.Out);
            Assert.False(File.Exists(zip));

            var scan = Cli.Run("scan-leaks", app, local);
            Assert.Equal(1, scan.Code);
            // scan-leaks reports the setting name. Once the file holding the value is deleted, it
            // finds nothing and exits 0.
            Assert.Contains("SAGEPASSWORD", scan.Out);
            File.Delete(Path.Combine(app, "Extra.config"));
            scan = Cli.Run("scan-leaks", app, local);
            Assert.True(scan.Code == 0, scan.Out);
            Assert.Contains("Aucune fuite", scan.Out);
        }

        /// <summary>An exe referencing a library that is not shipped, compiled with Mono's mcs.</summary>
        private static string BrokenApp()
        {
            // Lib.dll is compiled into dir, outside app, so the exe's reference to Lib cannot be
            // resolved from app.
            string dir = Cli.NewDir(), app = Path.Combine(dir, "app");
            Directory.CreateDirectory(app);
            File.WriteAllText(Path.Combine(dir, "lib.cs"), "public class Lib { public static int N() { return 1; } }");
            File.WriteAllText(Path.Combine(dir, "main.cs"), "class P { static int Main() { return Lib.N(); } }");
            // Cli.Exec runs mcs and returns its exit code, and both compilations must succeed.
            Assert.Equal(0, Cli.Exec("mcs", "-target:library", "-out:" + Path.Combine(dir, "Lib.dll"), Path.Combine(dir, "lib.cs")).Code);
            Assert.Equal(0, Cli.Exec("mcs", "-r:" + Path.Combine(dir, "Lib.dll"), "-out:" + Path.Combine(app, "PRESTACONNECT.exe"), Path.Combine(dir, "main.cs")).Code);
            return app;
        }

        [Fact]
        public void ReferenceCheckBlocksMissingAssembly()
        {
            string app = BrokenApp(), zip = Path.Combine(Cli.NewDir(), "p.zip");
            // check-refs names the unresolved assembly and exits 1.
            var refs = Cli.Run("check-refs", app);
            Assert.Equal(1, refs.Code);
            Assert.Contains("assembly Lib", refs.Out);

            // --version, --sage and --ps are given because the exe carries no variant, yet the
            // build still stops on the reference check.
            var r = Cli.Run("build-package", "--app", app, "--out", zip, "--version", "3.3.0.0", "--sage", "29", "--ps", "91");
            Assert.Equal(1, r.Code);
            Assert.Contains("NON cree", r.Out);
            Assert.False(File.Exists(zip));
            // --skip-ref-check lets the build through.
            r = Cli.Run("build-package", "--app", app, "--out", zip, "--version", "3.3.0.0", "--sage", "29", "--ps", "91", "--skip-ref-check");
            Assert.True(r.Code == 0, r.Out);
            Assert.Contains("non verifiable", r.Out);   // typed values used, the exe has no variant
        }

        [Fact]
        public void MakeDefaultConfigPutsCompiledDefaultsBack()
        {
            string inst = Cli.Install("3.2-12.25-91"), outFile = Path.Combine(Cli.NewDir(), "out.config");
            string cfg = Path.Combine(inst, "PRESTACONNECT.exe.config");
            // Replaces a setting value and the connection string's catalog with site-specific
            // values.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("<value>ps_</value>", "<value>site_</value>").Replace("Initial Catalog=SAGE", "Initial Catalog=SITEDB"));
            var r = Cli.Run("make-default-config", Path.Combine(inst, "PRESTACONNECT.exe"), cfg, outFile);
            Assert.True(r.Code == 0, r.Out);
            // The command reports 5 settings and writes the compiled defaults, so neither site
            // value survives.
            Assert.Contains("5 reglages", r.Out);
            string written = File.ReadAllText(outFile);
            Assert.Contains("<value>ps_</value>", written);
            Assert.Contains("Initial Catalog=SAGE;", written);
            Assert.DoesNotContain("site_", written);
            Assert.DoesNotContain("SITEDB", written);

            // Without a connectionStrings section, the one written comes after configSections.
            File.WriteAllText(cfg, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(cfg), "<connectionStrings>.*</connectionStrings>", "", System.Text.RegularExpressions.RegexOptions.Singleline));
            // After the connectionStrings section is stripped with a single-line regex, the
            // command still writes one, and configSections stays the root's first child.
            Assert.Equal(0, Cli.Run("make-default-config", Path.Combine(inst, "PRESTACONNECT.exe"), cfg, outFile).Code);
            Assert.Equal("configSections", System.Xml.Linq.XDocument.Load(outFile).Root.Elements().First().Name.LocalName);
        }
    }
}
