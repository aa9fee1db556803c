/*
 * Tests the detect command and update --migrate-to auto. Library versions are read from
 * type-library keys in Mono's registry, and the shop version from a configuration table in a real
 * MariaDB server. The constructor registers two library versions before each test, and Dispose
 * deletes the whole key afterwards, so every test sees the same registry. Each shop gets its own
 * randomly named database, and each installation's config is rewritten to point at it.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace PrestaConnectUpdater.Tests
{
    /// <summary>
    /// detect and update --migrate-to auto: Sage from Mono's registry (MONO_REGISTRY_PATH, set by
    /// test.sh), PrestaShop from the MariaDB that test.sh started. The tests of this class share that
    /// registry, so they run one after the other.
    /// </summary>
    public class DetectTests : IDisposable
    {
        /// <summary>
        /// This key is created and removed as a whole in the 32-bit registry view, the same view
        /// the tests use on both sides.
        /// </summary>
        private const string TypeLib = @"SOFTWARE\Classes\TypeLib\{8B42EFD1-11DE-4AF5-8F95-2901702D7A46}";

        public DetectTests()
        {
            // Sage 100c objects 12.20 and 12.25 registered (hexadecimal keys, decimal labels).
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var tlib = hive.CreateSubKey(TypeLib))
            {
                foreach (var v in new[] { "12.20", "12.25" })
                    using (var k = tlib.CreateSubKey(Convert.ToString(int.Parse(v.Split('.')[0]), 16) + "." + Convert.ToString(int.Parse(v.Split('.')[1]), 16)))
                        k.SetValue("", "Objets metiers Sage 100c " + v);
            }
        }

        public void Dispose()
        {
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                hive.DeleteSubKeyTree(TypeLib, false);
        }

        /// <summary>A shop database whose configuration table holds this PS_VERSION_DB.</summary>
        private static string Shop(string version, string prefix = "ps_")
        {
            // The first 8 hex digits of a new GUID keep each call's database apart on the shared
            // server.
            string name = "shop" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string port = Environment.GetEnvironmentVariable("PC_MARIADB_PORT");
            var r = Cli.Exec("mariadb", "--protocol=tcp", "-h127.0.0.1", "-P" + port, "-uroot", "-e",
                "CREATE DATABASE " + name + "; CREATE TABLE " + name + "." + prefix + "configuration (name VARCHAR(254), value TEXT);"
                + " INSERT INTO " + name + "." + prefix + "configuration VALUES ('PS_INSTALL_VERSION', '1.7.8.0'), ('PS_VERSION_DB', '" + version + "');");
            Assert.True(r.Code == 0, r.Out);
            return "Server=127.0.0.1;Port=" + port + ";Database=" + name + ";Uid=root;Pwd=;SslMode=None";
        }

        /// <summary>An installation that ships MySql.Data, with these PrestaShop settings.</summary>
        private static string Install(string connection, string security = "Aucun", string prefix = "ps_")
        {
            string inst = Cli.Install("3.3-12.25-91-mysql"), cfg = Path.Combine(inst, "PRESTACONNECT.exe.config");
            // Every "Aucun" and "ps_" value in the file is replaced, not only those of the named
            // settings. The connection replacement needs the exact empty "<value />" text with its
            // indentation.
            File.WriteAllText(cfg, File.ReadAllText(cfg)
                .Replace("<setting name=\"PRESTASHOPConnectionString\" serializeAs=\"String\">\n        <value />", "<setting name=\"PRESTASHOPConnectionString\" serializeAs=\"String\">\n        <value>" + connection + "</value>")
                .Replace("<value>Aucun</value>", "<value>" + security + "</value>")
                .Replace("<value>ps_</value>", "<value>" + prefix + "</value>"));
            return inst;
        }

        [Fact]
        public void DetectReadsSageFromRegistryAndPrestaShopFromDatabase()
        {
            // A shop at 9.1.0 matches the installed variant 91. The report names 12.25 as the
            // highest library version and also lists 12.20.
            var r = Cli.Run("detect", Install(Shop("9.1.0")));
            Assert.True(r.Code == 0, r.Out);
            Assert.Contains("Sage : variante 29 (interop 12.25) (plus haute version d'objets metiers presente : 12.25 (aussi presentes : 12.20))", r.Out);
            Assert.Contains("PrestaShop : variante 91 (base PrestaShop : PS_VERSION_DB 9.1.0 (installation d'origine : 1.7.8.0))", r.Out);
            Assert.Contains("=> Plusieurs versions d'objets metiers Sage sont presentes (12.20 et 12.25)", r.Out);
            Assert.Contains("=> L'environnement correspond a la variante installee.", r.Out);

            // A shop at 9.0.0 points to variant 90, which is reported as a likely migration rather
            // than a match.
            r = Cli.Run("detect", Install(Shop("9.0.0")));
            Assert.True(r.Code == 0, r.Out);
            Assert.Contains("=> Migration probable vers la variante 12.25-90", r.Out);
        }

        [Fact]
        public void DetectReportsSettingsThatKeepTheDatabaseUnread()
        {
            // An SSH security mode, an empty connection string and a prefix holding a backquote
            // and semicolon each stop the database from being read, and the report gives the
            // reason.
            var r = Cli.Run("detect", Install("Server=db.example;Database=x", security: "SSH"));
            Assert.Contains("tunnel SSH", r.Out);
            r = Cli.Run("detect", Install(""));
            Assert.Contains("connexion MySQL PrestaShop non renseignee", r.Out);
            r = Cli.Run("detect", Install(Shop("9.0.0"), prefix: "ps`;"));
            Assert.Contains("prefixe de tables PrestaShop invalide", r.Out);
            Assert.Contains("(partie non determinee : consideree inchangee)", r.Out);
        }

        [Fact]
        public void UpdateMigrateToAutoFollowsDetectedVariantWhenPublished()
        {
            string repo = Path.Combine(Cli.NewDir(), "repo");
            // The repository publishes only variant 90 at 3.3 and variant 91 at 3.4, both signed
            // with the trusted test key.
            foreach (var name in new[] { "3.3-12.25-90", "3.4-12.25-91" })
                Assert.Equal(0, Cli.Run("publish", InstallTests.Package(name), "--repo", repo, "--key", SigningTests.Trusted.Value.Pfx, "--password", SigningTests.Password).Code);

            string inst = Install(Shop("9.0.0"));
            Cli.UseDatabase(inst);
            // The shop at 9.0.0 points to variant 90, which is published, so the update migrates
            // and the installed manifest records variant 90.
            var r = Cli.Run("update", "--source", repo, inst, "--out", Cli.NewDir(), "--migrate-to", "auto", "--trusted-key", SigningTests.Trusted.Value.Public);
            Assert.True(r.Code == 0, r.Out);
            Assert.Contains("MIGRATION DETECTEE", r.Out);
            Assert.Contains("\"PrestaShopVariant\": 90", File.ReadAllText(Path.Combine(inst, ".updater", "installed-manifest.json")));

            // 9.2 is not published: the installed variant is updated.
            inst = Install(Shop("9.2.0"));
            Cli.UseDatabase(inst);
            // No variant 92 is published, so the installation keeps variant 91 and takes the
            // newest build of it, 3.4.0.0.
            r = Cli.Run("update", "--source", repo, inst, "--out", Cli.NewDir(), "--migrate-to", "auto", "--trusted-key", SigningTests.Trusted.Value.Public);
            Assert.True(r.Code == 0, r.Out);
            Assert.Contains("n'est pas publiee : mise a jour simple", r.Out);
            string state = File.ReadAllText(Path.Combine(inst, ".updater", "installed-manifest.json"));
            Assert.Contains("\"PrestaShopVariant\": 91", state);
            Assert.Contains("\"Version\": \"3.4.0.0\"", state);
        }
    }
}
