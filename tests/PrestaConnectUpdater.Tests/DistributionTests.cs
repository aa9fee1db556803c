/*
 * Runs the updater's distribution commands end to end against repositories built on the spot with
 * publish. Repository signs every package with the shared Trusted key from SigningTests.
 * FolderServer serves that same folder over loopback HTTP, so check-update and download are tried
 * both by path and by URL. Each test reads the process exit code, where 0 means success and 1
 * means a refusal or nothing to do, and then looks for the expected French message in the printed
 * output.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace PrestaConnectUpdater.Tests
{
    /// <summary>check-update, download and update from a published repository, by folder and by loopback HTTP.</summary>
    public class DistributionTests
    {
        /// <summary>
        /// This is the password the SigningTests key pairs were generated with; publish and
        /// withdraw need it to open the pfx.
        /// </summary>
        private static readonly string Password = SigningTests.Password;
        /// <summary>
        /// This is the public trust file of the key that Repository signs with, so --trusted-key
        /// accepts every index and manifest published here. Reading Value generates the pair on
        /// first use.
        /// </summary>
        private static string TrustedKey => SigningTests.Trusted.Value.Public;

        /// <summary>Publishes packages of these stand-in builds (name, then its build-package options) into a new repository.</summary>
        private static string Repository(params string[][] packages)
        {
            string repo = Path.Combine(Cli.NewDir(), "repo");
            foreach (var p in packages)
            {
                // The first element names the installation to package, and the rest are passed
                // unchanged to build-package. The CLI output is used as the assertion message, so
                // a failing publish shows its reason.
                var r = Cli.Run("publish", InstallTests.Package(p[0], p.Skip(1).ToArray()), "--repo", repo, "--key", SigningTests.Trusted.Value.Pfx, "--password", Password);
                Assert.True(r.Code == 0, r.Out);
            }
            return repo;
        }

        /// <summary>Serves a folder on 127.0.0.1, answering HEAD and GET.</summary>
        private sealed class FolderServer : IDisposable
        {
            /// <summary>
            /// Dispose closes the listener, which makes GetContext throw in the serving thread and
            /// ends it.
            /// </summary>
            private readonly HttpListener _listener = new HttpListener();
            public readonly string Url;

            public FolderServer(string root)
            {
                int port = new Random().Next(40000, 60000);
                Url = "http://127.0.0.1:" + port + "/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                // A background thread handles one request at a time, and being a background thread
                // it does not keep the test process alive.
                new Thread(() =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext c;
                        try { c = _listener.GetContext(); } catch { return; }
                        // The request path is stripped of its leading slash, percent-decoded and
                        // resolved under root. For example, GET /stable/index.json reads
                        // root/stable/index.json.
                        string file = Path.Combine(root, Uri.UnescapeDataString(c.Request.Url.AbsolutePath.TrimStart('/')));
                        if (!File.Exists(file)) c.Response.StatusCode = 404;
                        else
                        {
                            byte[] body = File.ReadAllBytes(file);
                            // The length is set for HEAD as well, so a HEAD reply gives the size
                            // without a body.
                            c.Response.ContentLength64 = body.Length;
                            if (c.Request.HttpMethod == "GET") c.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        // Closing sends the response, including a bare 404 with no body.
                        c.Response.Close();
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose() => _listener.Close();
        }

        [Fact]
        public void CheckUpdateReachesIntermediateStepByFolderAndHttp()
        {
            string repo = Repository(new[] { "3.3-12.25-91" }, new[] { "3.4-12.25-91", "--min-source", "3.3.0.0", "--notes", "Nouveautes 3.4" });
            string inst = Cli.Install("3.2-12.25-91");
            // From 3.2 the 3.4 entry is out of reach because of its --min-source, so check-update
            // reports 3.3 as an intermediate step. Exit 0 means an update exists.
            var r = Cli.Run("check-update", "--source", repo, inst, "--trusted-key", TrustedKey);
            Assert.True(r.Code == 0, r.Out);
            Assert.Contains("Etape intermediaire : 3.2.0.0 -> 3.3.0.0", r.Out);
            using (var server = new FolderServer(repo))
            {
                // Over HTTP, an installation already at 3.3 is offered 3.4 directly, together with
                // its notes.
                r = Cli.Run("check-update", "--source", server.Url, Cli.Install("3.3-12.25-91"), "--trusted-key", TrustedKey);
                Assert.True(r.Code == 0, r.Out);
                Assert.Contains("Mise a jour disponible : 3.3.0.0 -> 3.4.0.0", r.Out);
                Assert.Contains("Notes de version : Nouveautes 3.4", r.Out);
            }
            r = Cli.Run("check-update", "--source", new Uri(repo).AbsoluteUri, Cli.Install("3.4-12.25-91"), "--trusted-key", TrustedKey);
            Assert.Equal(1, r.Code);
            Assert.Contains("l'installation est a jour", r.Out);

            // withdraw marks 3.4 for --sage 29 / --ps 91 as withdrawn and re-signs the index.
            // After that, a 3.3 installation is offered nothing and the command exits 1.
            r = Cli.Run("withdraw", "--repo", repo, "--key", SigningTests.Trusted.Value.Pfx, "--password", Password, "--sage", "29", "--ps", "91", "--version", "3.4.0.0");
            Assert.True(r.Code == 0, r.Out);
            r = Cli.Run("check-update", "--source", repo, Cli.Install("3.3-12.25-91"), "--trusted-key", TrustedKey);
            Assert.Equal(1, r.Code);
        }

        [Fact]
        public void IndexSignedByUntrustedKeyOrNonLoopbackHttpIsRefused()
        {
            string repo = Repository(new[] { "3.3-12.25-91" });
            // The index was signed by Trusted, so giving only the Other public key must fail the
            // index signature check.
            var r = Cli.Run("check-update", "--source", repo, Cli.Install("3.2-12.25-91"), "--trusted-key", SigningTests.Other.Value.Public);
            Assert.Equal(1, r.Code);
            Assert.Contains("Refus : signature invalide pour le index des versions", r.Out);

            // Plain HTTP to a non-loopback host is refused as an insecure source, even though no
            // trusted key is passed.
            r = Cli.Run("check-update", "--source", "http://updates.example/depot/", Cli.Install("3.2-12.25-91"));
            Assert.Equal(1, r.Code);
            Assert.Contains("Source non securisee refusee", r.Out);
        }

        [Fact]
        public void DownloadKeepsVerifiedFilesAndDeletesChangedPackage()
        {
            string repo = Repository(new[] { "3.3-12.25-91" }), inst = Cli.Install("3.2-12.25-91"), dl = Cli.NewDir();
            // download stores files under out/<interop-ps>/<version>/, the same layout as the
            // repository's packages folder.
            string local = Path.Combine(dl, "12.25-91", "3.3.0.0", "p.zip");
            using (var server = new FolderServer(repo))
            {
                var r = Cli.Run("download", "--source", server.Url, inst, "--out", dl, "--trusted-key", TrustedKey);
                Assert.True(r.Code == 0, r.Out);
                Assert.True(File.Exists(local));
                // The manifest signature is kept beside the downloaded zip.
                Assert.True(File.Exists(local + ".manifest.json.sig"));

                // Appending one byte to the published zip makes its hash differ from the one
                // recorded in the signed index.
                File.AppendAllText(Path.Combine(repo, "packages", "12.25-91", "3.3.0.0", "p.zip"), "x");
                r = Cli.Run("download", "--source", server.Url, inst, "--out", dl, "--trusted-key", TrustedKey);
                Assert.Equal(1, r.Code);
                Assert.Contains("hash different de celui de l'index", r.Out);
                // The refused download removes the whole version folder, including the files the
                // first run had kept.
                Assert.False(Directory.Exists(Path.GetDirectoryName(local)));
            }
        }

        [Fact]
        public void UpdateAppliesAndMigratesAndDryRunChangesNothing()
        {
            // 3.3 is published for both ps 91 and ps 90, so a migration target exists.
            string repo = Repository(new[] { "3.3-12.25-91" }, new[] { "3.3-12.25-90" });
            string inst = Cli.Install("3.2-12.25-91");
            Cli.UseDatabase(inst);
            // --dry-run goes through the update but must not write the installed-manifest state
            // file.
            var r = Cli.Run("update", "--source", repo, inst, "--out", Cli.NewDir(), "--dry-run", "--trusted-key", TrustedKey);
            Assert.True(r.Code == 0, r.Out);
            Assert.Contains("Simulation (--dry-run)", r.Out);
            Assert.False(File.Exists(Path.Combine(inst, ".updater", "installed-manifest.json")));

            // A real update writes .updater/installed-manifest.json inside the installation,
            // recording the applied version and variant.
            r = Cli.Run("update", "--source", repo, inst, "--out", Cli.NewDir(), "--trusted-key", TrustedKey);
            Assert.True(r.Code == 0, r.Out);
            string state = Path.Combine(inst, ".updater", "installed-manifest.json");
            Assert.Contains("\"PrestaShopVariant\": 91", File.ReadAllText(state));
            Assert.Contains("\"Version\": \"3.3.0.0\"", File.ReadAllText(state));

            // The other published variant of the same version.
            r = Cli.Run("update", "--source", repo, inst, "--out", Cli.NewDir(), "--migrate-to", "12.25-90", "--trusted-key", TrustedKey);
            Assert.True(r.Code == 0, r.Out);
            Assert.Contains("MIGRATION de variante", r.Out);
            // The same state file is rewritten with variant 90 after the migration.
            Assert.Contains("\"PrestaShopVariant\": 90", File.ReadAllText(state));
        }
    }
}
