/*
 * Command-line handlers for the updater's distribution side: creating a signing key, signing a
 * package's external manifest, publishing or withdrawing versions in a repository, inspecting the
 * installed environment, and checking for, downloading and applying updates. The key and
 * repository commands read their options through Program.Opt and return Program.UsageError() when
 * a required one is missing. They take the key password from --password or from an environment
 * variable. Check-update, download and update share the private Fetch helper, which builds a
 * source from --source and hands the migration request parsed by MigrationOption to
 * Downloader.Fetch. Hash gives lowercase hex SHA-256 digests of files and streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PrestaConnect.Updater.Apply;
using PrestaConnect.Updater.Detection;
using PrestaConnect.Updater.Distribution;
using PrestaConnect.Updater.Manifest;
using PrestaConnect.Updater.Packaging;
using PrestaConnect.Updater.Signing;

namespace PrestaConnect.Updater
{
    /// <summary>Sous-commandes de distribution : keygen, sign, publish, detect, check-update, download, update.</summary>
    internal static class DistributionCommands
    {
        /// <summary>
        /// Fallback source for the key password, read only when the password option is absent.
        /// </summary>
        private const string PasswordVariable = "PRESTACONNECT_SIGN_PASSWORD";

        /// <summary>
        /// The option wins over the environment variable. If both are absent the result is null,
        /// and callers pass that null on to Signer unchanged.
        /// </summary>
        public static string Password(List<string> a, string option = "--password")
        {
            return Program.Opt(a, option) ?? Environment.GetEnvironmentVariable(PasswordVariable);
        }

        public static int Keygen(List<string> a)
        {
            string outDir = Program.Opt(a, "--out");
            string trustFile = Program.Opt(a, "--trust-file");
            string password = Password(a);
            // Only --out is mandatory here; the password and the trust file may both be null.
            if (outDir == null) { return Program.UsageError(); }
            string pfxPath, publicFile;
            // Both paths are made absolute before the call. A null trust file means no trust list
            // is updated, which is why the messages below differ.
            string keyId = Signer.GenerateKeyPair(Path.GetFullPath(outDir), password,
                trustFile == null ? null : Path.GetFullPath(trustFile), out pfxPath, out publicFile);
            Console.WriteLine("Cle creee. Identifiant : " + keyId);
            Console.WriteLine("  CLE PRIVEE (protegee par le mot de passe) : " + pfxPath);
            Console.WriteLine("    -> a conserver hors du depot de code, sauvegardee (la perdre = plus aucune mise a jour signable) et jamais diffusee.");
            Console.WriteLine("  Cle publique : " + publicFile);
            if (trustFile != null)
            {
                Console.WriteLine("  Ajoutee a " + trustFile + " : recompiler l'Updater pour qu'il reconnaisse cette cle.");
            }
            else
            {
                Console.WriteLine("  Pour que l'Updater la reconnaisse : copier son entree dans Signing\\trusted-keys.json puis recompiler (ou relancer avec --trust-file).");
            }
            return 0;
        }

        public static int Sign(List<string> a)
        {
            string keyFile = Program.Opt(a, "--key");
            string password = Password(a);
            // a[0] is the package path. The signature covers the sidecar manifest derived from it,
            // not the package file itself.
            if (a.Count < 1 || keyFile == null) { return Program.UsageError(); }
            string sidecar = PackageBuilder.SidecarPath(Path.GetFullPath(a[0]));
            // Checked before the private key is loaded, so a missing manifest fails without
            // touching the key or its password.
            if (!File.Exists(sidecar)) { throw new FileNotFoundException("Manifeste externe introuvable : " + sidecar); }
            // The using block disposes the RSA key as soon as the signature is written.
            using (var rsa = Signer.LoadPrivateKey(Path.GetFullPath(keyFile), password))
            {
                Console.WriteLine("Signature ecrite : " + Signer.SignFile(sidecar, rsa));
            }
            return 0;
        }

        public static int Publish(List<string> a)
        {
            string repo = Program.Opt(a, "--repo");
            string keyFile = Program.Opt(a, "--key");
            string channel = Program.Opt(a, "--channel") ?? "stable";
            string password = Password(a);
            if (a.Count < 1 || repo == null || keyFile == null) { return Program.UsageError(); }
            using (var rsa = Signer.LoadPrivateKey(Path.GetFullPath(keyFile), password))
            {
                // Console.WriteLine is the log callback, so Publisher's progress messages appear
                // on the console as it works.
                string indexFile = Publisher.Publish(Path.GetFullPath(a[0]), Path.GetFullPath(repo), channel, rsa, Console.WriteLine);
                Console.WriteLine("Publie dans le canal " + channel + " : " + indexFile);
            }
            return 0;
        }

        public static int Withdraw(List<string> a)
        {
            string repo = Program.Opt(a, "--repo");
            string keyFile = Program.Opt(a, "--key");
            string channel = Program.Opt(a, "--channel") ?? "stable";
            string password = Password(a);
            string sage = Program.Opt(a, "--sage");
            string ps = Program.Opt(a, "--ps");
            string version = Program.Opt(a, "--version");
            string interop = Program.Opt(a, "--interop");
            // Of the identifying options only --interop may be left out; the channel falls back to
            // "stable".
            if (repo == null || keyFile == null || sage == null || ps == null || version == null) { return Program.UsageError(); }
            using (var rsa = Signer.LoadPrivateKey(Path.GetFullPath(keyFile), password))
            {
                // int.Parse throws FormatException on a non-numeric --sage or --ps, and this
                // happens after the private key has already been loaded.
                Publisher.Withdraw(Path.GetFullPath(repo), channel, int.Parse(sage), Variant.NormalizeInterop(interop), int.Parse(ps), version, rsa);
            }
            Console.WriteLine("Version " + version + " retiree de la diffusion (canal " + channel + ") : l'index est re-signe, plus aucun client ne se la verra proposer.");
            return 0;
        }

        /// <summary>Reads --migrate-to. Null marks the 'auto' request, which is only valid on the update commands: check-update,
        /// download and update read the source, so that is where automatic detection belongs. detect rejects 'auto'.</summary>
        public static MigrationTarget MigrationOption(List<string> a)
        {
            bool auto;
            MigrationTarget target = MigrationOption(a, out auto);
            // Throwing here means a null result from this overload can only mean that the option
            // was absent.
            if (auto) { throw new ArgumentException("--migrate-to auto n'est accepte que par check-update, download et update (la detection a besoin de la source) : donner la variante, par exemple 29-91."); }
            return target;
        }

        public static MigrationTarget MigrationOption(List<string> a, out bool auto)
        {
            string value = Program.Opt(a, "--migrate-to");
            // The comparison trims and ignores case, so " AUTO " counts as auto. Every other value
            // goes to MigrationTarget.Parse.
            auto = value != null && string.Equals(value.Trim(), "auto", StringComparison.OrdinalIgnoreCase);
            // Null is returned both when the option is absent and when it is auto; only the out
            // flag tells the two cases apart.
            return value == null || auto ? null : MigrationTarget.Parse(value);
        }

        public static int Detect(List<string> a)
        {
            // The first positional argument, if any, is the install directory; Program.Dir
            // receives null when there is none.
            InstallInfo install = InstallInfo.Read(Program.Dir(a.Count > 0 ? a[0] : null));
            // Detection needs a found executable and both installed variants. Otherwise the
            // collected warnings are joined with " ; " into the error message.
            if (!install.ExeFound || install.SageVariant == null || install.PrestaShopVariant == null)
            {
                throw new InvalidDataException("Installation illisible : " + string.Join(" ; ", install.Warnings.ToArray()));
            }
            Console.WriteLine("Installation : version " + install.AppVersion + ", variante " + Variant.Describe(install.SageVariant.Value, install.SageInterop, install.PrestaShopVariant.Value));
            DetectedEnvironment detected = EnvironmentDetector.Detect(install, Console.WriteLine);
            if (detected.SageCandidates.Count > 0)
            {
                Console.WriteLine("=> Plusieurs versions d'objets metiers Sage sont presentes (" + string.Join(", ", detected.SageCandidates.ToArray()) + " et " + detected.SageInterop + ") : la plus haute (" + detected.SageInterop + ") est retenue.");
            }
            // Each part the detector could not determine falls back to the installed value, so it
            // counts as unchanged in Matches. Example: if detected.Sage is null and the detected
            // PrestaShop differs, only the PrestaShop part of the target changes.
            MigrationTarget target = new MigrationTarget(detected.Sage ?? install.SageVariant.Value, detected.SageInterop ?? install.SageInterop, detected.PrestaShop ?? install.PrestaShopVariant.Value);
            if (target.Matches(install.SageVariant.Value, install.SageInterop, install.PrestaShopVariant.Value))
            {
                Console.WriteLine("=> L'environnement correspond a la variante installee" + (detected.Sage != null && detected.PrestaShop != null ? "." : " (partie non determinee : consideree inchangee)."));
            }
            else
            {
                Console.WriteLine("=> Migration probable vers la variante " + target + " : PrestaConnectUpdater update --source <source> --migrate-to " + target + "  (ou --migrate-to auto)");
            }
            return 0;
        }

        public static int CheckUpdate(List<string> a)
        {
            string installDir;
            bool auto;
            MigrationTarget target = MigrationOption(a, out auto);
            // download is false, so only the version selection is made and no package is fetched.
            FetchResult r = Fetch(a, false, target, auto, out installDir);
            if (r.Selection.Next != null && !string.IsNullOrWhiteSpace(r.Selection.Next.ReleaseNotes))
            {
                Console.WriteLine("Notes de version : " + r.Selection.Next.ReleaseNotes);
            }
            // Exit code 1 signals that no newer version was selected.
            return r.Selection.Next == null ? 1 : 0;
        }

        public static int Download(List<string> a)
        {
            string installDir;
            bool auto;
            MigrationTarget target = MigrationOption(a, out auto);
            FetchResult r = Fetch(a, true, target, auto, out installDir);
            // Under auto the parsed target is null, so the --migrate-to printed below must come
            // from what Fetch resolved.
            target = r.MigrateTo;
            if (r.PackagePath == null) { return 1; }
            Console.WriteLine("Applicable avec : PrestaConnectUpdater apply \"" + r.PackagePath + "\" \"" + installDir + "\"" + (target != null ? " --migrate-to " + target : ""));
            return 0;
        }

        public static int Update(List<string> a)
        {
            bool dryRun = Program.Flag(a, "--dry-run");
            string backupDir = Program.Opt(a, "--backup-dir");
            string installDir;
            bool auto;
            MigrationTarget target = MigrationOption(a, out auto);
            FetchResult r = Fetch(a, true, target, auto, out installDir);
            target = r.MigrateTo;
            if (r.PackagePath == null) { return 1; }
            // Next is dereferenced without a null check, on the assumption that a package path
            // implies a selected version.
            if (!string.IsNullOrWhiteSpace(r.Selection.Next.ReleaseNotes))
            {
                Console.WriteLine("Notes de version : " + r.Selection.Next.ReleaseNotes);
            }
            // The engine reports success as a bool, which becomes the exit code. A dry run still
            // goes through Run with DryRun set.
            bool ok = new UpdateEngine().Run(new UpdateOptions
            {
                InstallDir = installDir,
                PackagePath = r.PackagePath,
                BackupDir = backupDir,
                DryRun = dryRun,
                MigrateTo = target
            });
            return ok ? 0 : 1;
        }

        private static FetchResult Fetch(List<string> a, bool download, MigrationTarget migrateTo, bool auto, out string installDir)
        {
            string source = Program.Opt(a, "--source");
            string channel = Program.Opt(a, "--channel") ?? "stable";
            string outRoot = Program.Opt(a, "--out");
            // A missing source throws an exception instead of returning a usage error like the key
            // commands do.
            if (source == null) { throw new ArgumentException("--source est requis (dossier, partage reseau ou URL https)."); }
            installDir = Program.Dir(a.Count > 0 ? a[0] : null);
            // C# integer division truncates -1/10 to 0, so 0 % is not printed. The first line
            // appears at 10 %, then one line per new ten-percent band: 10, 25, 31 print 10 and 25
            // only.
            long lastPct = -1;
            Action<long, long> progress = (done, total) =>
            {
                // An unknown or zero total skips reporting and avoids dividing by zero.
                if (total <= 0) { return; }
                // Integer percentage, e.g. 450 of 1000 bytes gives 45.
                long pct = done * 100 / total;
                if (pct / 10 != lastPct / 10) { lastPct = pct; Console.WriteLine("  " + pct + " %"); }
            };
            var src = UpdateSourceFactory.Create(source);
            // Without --out the downloader's default root is used; otherwise the given path is
            // made absolute.
            string out_ = outRoot == null ? Downloader.DefaultDownloadRoot() : Path.GetFullPath(outRoot);
            // Both the explicit target and the auto flag are passed; the result's MigrateTo
            // carries whichever target Fetch settles on.
            return Downloader.Fetch(src, channel, installDir, out_, download, Console.WriteLine, progress, migrateTo, auto);
        }
    }

    internal static class Hash
    {
        public static string Sha256File(string path)
        {
            // The file stream is closed once the digest is computed.
            using (FileStream fs = File.OpenRead(path)) { return Sha256Stream(fs); }
        }

        public static string Sha256Stream(Stream s)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // ComputeHash reads from the stream's current position to its end. BitConverter
                // yields dash-separated uppercase pairs, so removing dashes and lowercasing gives
                // 64 hex characters.
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
