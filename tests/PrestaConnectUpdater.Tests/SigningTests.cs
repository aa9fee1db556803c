/*
 * Covers key generation, signing and the signed repository. Trusted and Other are key pairs made
 * through keygen once per run and shared with the other test classes: Trusted signs what is meant
 * to pass, and Other is a signer outside the trust file. Signatures sit in .sig files next to the
 * manifest or index they cover. verify and check-update check them against the public file passed
 * as --trusted-key.
 */
using System;
using System.IO;
using Xunit;

namespace PrestaConnectUpdater.Tests
{
    /// <summary>keygen, sign, build-package --sign-key, signature checks, publish and withdraw.</summary>
    public class SigningTests
    {
        /// <summary>
        /// Both key pairs use this password, and so do the publish and withdraw calls in
        /// DistributionTests.
        /// </summary>
        internal const string Password = "motdepasse1";

        /// <summary>A key pair made by keygen: Pfx (private) and Public (trust file form).</summary>
        internal sealed class Key
        {
            /// <summary>
            /// Pfx holds the private key used by sign, publish and withdraw. Public is the file
            /// passed to --trusted-key.
            /// </summary>
            public string Pfx, Public;
            public Key()
            {
                string dir = Path.Combine(Cli.NewDir(), "key");
                var r = Cli.Run("keygen", "--out", dir, "--password", Password);
                Assert.True(r.Code == 0, r.Out);
                // The paths match the file names keygen writes into its --out folder.
                Pfx = Path.Combine(dir, "renbevo-update.pfx");
                Public = Path.Combine(dir, "renbevo-update.public.json");
            }
        }

        /// <summary>
        /// Each Lazy generates its pair once, on first Value, and every test reuses it; tests that
        /// never touch a pair do not run keygen for it.
        /// </summary>
        internal static readonly Lazy<Key> Trusted = new Lazy<Key>(() => new Key());
        internal static readonly Lazy<Key> Other = new Lazy<Key>(() => new Key());

        [Fact]
        public void KeygenWritesPairAndTrustFileAndNeverOverwrites()
        {
            string dir = Cli.NewDir(), keys = Path.Combine(dir, "k"), trust = Path.Combine(dir, "trusted-keys.json");
            // keygen refuses a short password and creates no output folder.
            Assert.Equal(1, Cli.Run("keygen", "--out", keys, "--password", "court").Code);
            Assert.False(Directory.Exists(keys));

            var r = Cli.Run("keygen", "--out", keys, "--password", Password, "--trust-file", trust);
            Assert.True(r.Code == 0, r.Out);
            // The key identifier is the 16 characters after the label in the output, and both the
            // trust file and the public file must contain it.
            string id = r.Out.Substring(r.Out.IndexOf("Identifiant : ") + 14, 16);
            Assert.Contains(id, File.ReadAllText(trust));
            // JSON may escape slashes as \/. Unescaping them restores the base64 text, so the
            // modulus can be decoded.
            string pub = File.ReadAllText(Path.Combine(keys, "renbevo-update.public.json")).Replace("\\/", "/");
            Assert.Contains(id, pub);
            // The pair has Signer.KeySizeBits (3072) bits: a 384-byte modulus.
            int m = pub.IndexOf("<Modulus>") + 9;
            Assert.Equal(384, Convert.FromBase64String(pub.Substring(m, pub.IndexOf("</Modulus>") - m)).Length);
            byte[] pfx = File.ReadAllBytes(Path.Combine(keys, "renbevo-update.pfx"));

            // A second keygen into the same folder exits 1 and leaves the pfx unchanged byte for
            // byte.
            r = Cli.Run("keygen", "--out", keys, "--password", Password);
            Assert.Equal(1, r.Code);
            Assert.Contains("jamais ecrasee", r.Out);
            Assert.Equal(pfx, File.ReadAllBytes(Path.Combine(keys, "renbevo-update.pfx")));
        }

        [Fact]
        public void VerifyWithTrustedKeyChecksTheSignature()
        {
            string inst = Cli.Install("3.2-12.25-91");
            // --sign-key makes build-package sign the manifest as it builds.
            string zip = InstallTests.Package("3.3-12.25-91", "--sign-key", Trusted.Value.Pfx, "--sign-password", Password);
            var r = Cli.Run("verify", zip, inst, "--trusted-key", Trusted.Value.Public);
            Assert.True(r.Code == 0, r.Out);

            // Signed by a key that is not trusted.
            r = Cli.Run("sign", zip, "--key", Other.Value.Pfx, "--password", Password);
            Assert.True(r.Code == 0, r.Out);
            r = Cli.Run("verify", zip, inst, "--trusted-key", Trusted.Value.Public);
            Assert.Equal(1, r.Code);
            Assert.Contains("ne fait pas partie des cles de confiance", r.Out);

            // Signed again by the trusted key, then the external manifest changed.
            Assert.Equal(0, Cli.Run("sign", zip, "--key", Trusted.Value.Pfx, "--password", Password).Code);
            Assert.Equal(0, Cli.Run("verify", zip, inst, "--trusted-key", Trusted.Value.Public).Code);
            string sidecar = zip + ".manifest.json";
            // Changing one field of the manifest after signing breaks the signature.
            File.WriteAllText(sidecar, File.ReadAllText(sidecar).Replace("\"ReleaseNotes\": null", "\"ReleaseNotes\": \"x\""));
            r = Cli.Run("verify", zip, inst, "--trusted-key", Trusted.Value.Public);
            Assert.Equal(1, r.Code);
            Assert.Contains("le contenu ne correspond pas a la signature", r.Out);

            // Once the .sig file is gone, verify with a trusted key refuses the package as
            // unsigned.
            File.Delete(sidecar + ".sig");
            r = Cli.Run("verify", zip, inst, "--trusted-key", Trusted.Value.Public);
            Assert.Equal(1, r.Code);
            Assert.Contains("Paquet non signe", r.Out);
        }

        [Fact]
        public void WrongKeyPasswordIsRefused()
        {
            string zip = InstallTests.Package("3.3-12.25-91");
            // A wrong password stops sign before any .sig file is written.
            var r = Cli.Run("sign", zip, "--key", Trusted.Value.Pfx, "--password", "mauvaismotdepasse");
            Assert.Equal(1, r.Code);
            Assert.Contains("mot de passe incorrect", r.Out);
            Assert.False(File.Exists(zip + ".manifest.json.sig"));
        }

        [Fact]
        public void PublishWritesRepositoryAndWithdrawReSignsIndex()
        {
            string repo = Path.Combine(Cli.NewDir(), "repo"), key = Trusted.Value.Pfx;
            string unvalidated = Path.Combine(Cli.NewDir(), "u.zip");
            // The unvalidated package is refused for the stable channel, both by default and with
            // --channel Stable.
            Assert.Equal(0, Cli.Run("build-package", "--app", Cli.Install("3.3-12.25-91"), "--out", unvalidated).Code);
            var r = Cli.Run("publish", unvalidated, "--repo", repo, "--key", key, "--password", Password);
            Assert.Equal(1, r.Code);
            Assert.Contains("ne peut pas etre publie dans le canal stable", r.Out);
            Assert.Equal(1, Cli.Run("publish", unvalidated, "--repo", repo, "--key", key, "--password", Password, "--channel", "Stable").Code);

            // 3.3-12.25-91 is published twice and 3.3-12.20-91 once. The second publish replaces
            // the first entry, so the index holds 2 versions.
            foreach (var name in new[] { "3.3-12.25-91", "3.3-12.25-91", "3.3-12.20-91" })
            {
                r = Cli.Run("publish", InstallTests.Package(name), "--repo", repo, "--key", key, "--password", Password);
                Assert.True(r.Code == 0, r.Out);
            }
            Assert.Contains("index stable mis a jour : 2 version(s)", r.Out);   // the republished version replaced its entry
            // publish places the zip, its manifest and the manifest signature under
            // packages/<interop-ps>/<version>.
            string dir = Path.Combine(repo, "packages", "12.25-91", "3.3.0.0");
            foreach (var f in new[] { "p.zip", "p.zip.manifest.json", "p.zip.manifest.json.sig" })
                Assert.True(File.Exists(Path.Combine(dir, f)), f);
            string index = Path.Combine(repo, "stable", "index.json");
            Assert.True(File.Exists(index + ".sig"));

            r = Cli.Run("withdraw", "--repo", repo, "--key", key, "--password", Password, "--sage", "29", "--ps", "91", "--version", "3.3.0.0");
            Assert.Equal(1, r.Code);
            Assert.Contains("preciser --interop", r.Out);
            string before = File.ReadAllText(index + ".sig");
            r = Cli.Run("withdraw", "--repo", repo, "--key", key, "--password", Password, "--sage", "29", "--ps", "91", "--version", "3.3.0.0", "--interop", "12.20");
            Assert.True(r.Code == 0, r.Out);
            // Only the 12.20 entry becomes withdrawn, and the index signature is rewritten.
            string text = File.ReadAllText(index).Replace(" ", "");
            Assert.Contains("\"SageInterop\":\"12.20\"", text);
            Assert.Equal(1, CountOf(text, "\"Withdrawn\":true"));
            Assert.NotEqual(before, File.ReadAllText(index + ".sig"));
        }

        /// <summary>
        /// Each match removed shortens the text by its length. For example, 40 characters holding
        /// two 10-character matches give (40 - 20) / 10 = 2.
        /// </summary>
        private static int CountOf(string text, string what) => (text.Length - text.Replace(what, "").Length) / what.Length;
    }
}
