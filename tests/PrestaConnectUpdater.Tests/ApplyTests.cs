using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using Xunit;

namespace PrestaConnectUpdater.Tests
{
    /// <summary>preflight, apply and restore against the SQL Server stand-in.</summary>
    public class ApplyTests
    {
        private const string CreateProduit = "IF OBJECT_ID(N'dbo.Produit', N'U') IS NULL\nCREATE TABLE dbo.Produit (Id int NOT NULL, Nom nvarchar(50) NULL);\nGO\nINSERT INTO dbo.Produit (Id, Nom) VALUES (1, N'Chaise');\n";

        /// <summary>A validated package of a stand-in build, with these SQL scripts (name, text).</summary>
        private static string Package(string name, string[] extra, params string[] scripts)
        {
            // Scripts are passed as a flat list of name and text pairs, so ("001_produit.sql",
            // CreateProduit) writes one file. The folder is then handed to the packager through
            // --scripts.
            string sql = Cli.NewDir();
            for (int i = 0; i < scripts.Length; i += 2) File.WriteAllText(Path.Combine(sql, scripts[i]), scripts[i + 1]);
            return InstallTests.Package(name, extra.Concat(new[] { "--scripts", sql }).ToArray());
        }

        private static string Query(string db, string sql)
        {
            using (var cn = new SqliteConnection("Data Source=" + db))
            {
                cn.Open();
                using (var c = new SqliteCommand(sql, cn))
                using (var r = c.ExecuteReader())
                {
                    var rows = new System.Collections.Generic.List<string>();
                    while (r.Read()) rows.Add(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => Convert.ToString(r.GetValue(i)))));
                    return string.Join(";", rows);
                }
            }
        }

        private static string FileVersion(string inst) => FileVersionInfo.GetVersionInfo(Path.Combine(inst, "PRESTACONNECT.exe")).FileVersion;

        [Fact]
        public void ApplyReplacesFilesMergesConfigRunsScriptsAndRestoreUndoesIt()
        {
            string inst = Cli.Install("3.2-12.25-91"), db = Cli.UseDatabase(inst), cfg = Path.Combine(inst, "PRESTACONNECT.exe.config");
            // The site lacks one setting and has its own prefix; an obsolete file lies around.
            string site = File.ReadAllText(cfg).Replace("<value>ps_</value>", "<value>site_</value>");
            // The removal depends on the exact indentation and "\n" line endings of the installed
            // config; the assertion below fails the test if the text did not match.
            site = site.Replace("<setting name=\"MySQLSecurityMode\" serializeAs=\"String\">\n        <value>Aucun</value>\n      </setting>", "");
            File.WriteAllText(cfg, site);
            Assert.DoesNotContain("MySQLSecurityMode", site);
            // Old.dll is declared removed by the package. The backup's expected entries contain
            // nothing from Logs, so the log file must stay out of the backup.
            File.WriteAllText(Path.Combine(inst, "Old.dll"), "old");
            Directory.CreateDirectory(Path.Combine(inst, "Logs"));
            File.WriteAllText(Path.Combine(inst, "Logs", "app.log"), "log");
            var pre = Cli.Run("preflight", inst);
            Assert.True(pre.Code == 0, pre.Out);
            // A fresh database has no journal table yet, and preflight only warns about it.
            Assert.Contains("[WARN] Journal des scripts SQL : Table UpdaterSchemaVersion absente", pre.Out);

            // Script 002 renames the row that 001 inserted, so a final "1|Table" shows that both
            // scripts ran and in that order.
            string zip = Package("3.3-12.25-91", new[] { "--removed", "Old.dll" }, "001_produit.sql", CreateProduit, "002_nom.sql", "UPDATE dbo.Produit SET Nom = N'Table' WHERE Id = 1;");
            var r = Cli.Run("apply", zip, inst);
            Assert.True(r.Code == 0, r.Out);
            Assert.Equal("3.3.0.0", FileVersion(inst));
            Assert.False(File.Exists(Path.Combine(inst, "Old.dll")));
            string merged = File.ReadAllText(cfg);
            // The site's own prefix and connection string survive the merge, and the setting the
            // site lacked is added back.
            Assert.Contains("<value>site_</value>", merged);
            Assert.Contains("Initial Catalog=PC", merged);
            Assert.Contains("MySQLSecurityMode", merged);
            Assert.Contains("\"Version\": \"3.3.0.0\"", File.ReadAllText(Path.Combine(inst, ".updater", "installed-manifest.json")));
            Assert.Equal("1|Table", Query(db, "SELECT Id, Nom FROM Produit"));
            Assert.Equal("001_produit.sql;002_nom.sql", Query(db, "SELECT ScriptName FROM UpdaterSchemaVersion ORDER BY ScriptName"));
            Assert.Contains("2 script(s) enregistre(s)", Cli.Run("preflight", inst).Out);

            string backup = Directory.GetFiles(inst + "_backups", "*_v3.2.0.0.zip").Single();
            using (var z = System.IO.Compression.ZipFile.OpenRead(backup))
                Assert.Equal(new[] { "Old.dll", "PRESTACONNECT.exe", "PRESTACONNECT.exe.config" }, z.Entries.Select(e => e.FullName).OrderBy(x => x).ToArray());
            r = Cli.Run("restore", backup, inst);
            Assert.True(r.Code == 0, r.Out);
            Assert.Equal("3.2.0.0", FileVersion(inst));
            Assert.Equal("old", File.ReadAllText(Path.Combine(inst, "Old.dll")));
            // The restore brings back the exact text of the site's config, so the merge is undone
            // down to the last character.
            Assert.Equal(site, File.ReadAllText(cfg));
        }

        [Fact]
        public void JournaledScriptIsSkippedAndChangedOneRefused()
        {
            string inst = Cli.Install("3.2-12.25-91"), db = Cli.UseDatabase(inst);
            Assert.Equal(0, Cli.Run("apply", Package("3.3-12.25-91", new string[0], "001_produit.sql", CreateProduit), inst).Code);

            // The script has the same name but its content differs only by a trailing SQL comment.
            // A content change alone is enough to refuse the package, and the installation stays
            // at 3.3.0.0.
            string changed = Package("3.4-12.25-91", new string[0], "001_produit.sql", CreateProduit + "-- modifie\n");
            var r = Cli.Run("apply", changed, inst);
            Assert.Equal(1, r.Code);
            Assert.Contains("deja applique avec un contenu different", r.Out);
            Assert.Equal("3.3.0.0", FileVersion(inst));

            // The unchanged 001 is skipped rather than rerun, so "Chaise" is not inserted twice;
            // only 002 adds "Lampe".
            r = Cli.Run("apply", Package("3.4-12.25-91", new string[0], "001_produit.sql", CreateProduit, "002_ajout.sql", "INSERT INTO dbo.Produit (Id, Nom) VALUES (2, N'Lampe');"), inst);
            Assert.True(r.Code == 0, r.Out);
            Assert.Contains("SQL 001_produit.sql : deja applique, ignore.", r.Out);
            Assert.Equal("1|Chaise;2|Lampe", Query(db, "SELECT Id, Nom FROM Produit ORDER BY Id"));
        }

        [Fact]
        public void FailingScriptLeavesFilesDatabaseAndJournalAsTheyWere()
        {
            string inst = Cli.Install("3.2-12.25-91"), db = Cli.UseDatabase(inst);
            // 001 runs before the failing 002 in the same transaction, so the empty table list
            // checked below shows that the rollback also undid the earlier script.
            string zip = Package("3.3-12.25-91", new string[0], "001_produit.sql", CreateProduit, "002_faux.sql", "INSERT INTO dbo.Absente (Id) VALUES (1);");
            var r = Cli.Run("apply", zip, inst);
            Assert.Equal(1, r.Code);
            Assert.Contains("Echec du script 002_faux.sql", r.Out);
            Assert.Equal("3.2.0.0", FileVersion(inst));
            // No installed manifest exists, because it is written only after a successful commit.
            Assert.False(File.Exists(Path.Combine(inst, ".updater", "installed-manifest.json")));
            // Neither Produit nor the journal table remains in the database.
            Assert.Equal("", Query(db, "SELECT name FROM sqlite_master WHERE type = 'table'"));
        }

        [Fact]
        public void DryRunChangesNothingAndOlderPackageIsRefused()
        {
            string inst = Cli.Install("3.3-12.25-91"), db = Cli.UseDatabase(inst);
            string before = File.ReadAllText(Path.Combine(inst, "PRESTACONNECT.exe.config"));
            var r = Cli.Run("apply", Package("3.4-12.25-91", new string[0], "001_produit.sql", CreateProduit), inst, "--dry-run");
            Assert.True(r.Code == 0, r.Out);
            Assert.Contains("script SQL execute : 001_produit.sql", r.Out);
            Assert.Equal("3.3.0.0", FileVersion(inst));
            Assert.Equal(before, File.ReadAllText(Path.Combine(inst, "PRESTACONNECT.exe.config")));
            Assert.False(Directory.Exists(inst + "_backups"));
            // Depending on how the database was set up, the file may be missing or simply empty;
            // either way it holds no schema object.
            Assert.False(File.Exists(db) && Query(db, "SELECT name FROM sqlite_master") != "");

            // A 3.2 package is older than the installed 3.3, so it is refused before any backup is
            // made.
            r = Cli.Run("apply", Package("3.2-12.25-91", new string[0]), inst);
            Assert.Equal(1, r.Code);
            Assert.Contains("n'est pas plus recent", r.Out);
            Assert.False(Directory.Exists(inst + "_backups"));
        }
    }
}
