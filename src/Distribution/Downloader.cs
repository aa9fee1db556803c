/*
 * Reads the installed application, fetches and verifies the channel's signed index, and can
 * replace the installed variant with a migration target. It then asks UpdateSelector for the next
 * release and, when downloading, pulls that release's manifest, signature and package into a
 * folder keyed by variant and version. Fetch drives the whole path; ReadIndex and CheckSignature
 * run before any selection, so no choice is made from an unverified index. The package is trusted
 * through a chain of checks: its SHA-256 must equal the index entry, the downloaded manifest must
 * repeat that hash, version and variant, and the manifest bytes must carry a valid signature. Any
 * failed check deletes the release folder before the exception leaves Fetch.
 */
using System;
using System.IO;
using PrestaConnect.Updater.Detection;
using PrestaConnect.Updater.Manifest;
using PrestaConnect.Updater.Packaging;
using PrestaConnect.Updater.Signing;

namespace PrestaConnect.Updater.Distribution
{
    /// <summary>
    /// Recherche, téléchargement et contrôle du paquet le plus avancé disponible
    /// pour le canal, depuis un dépôt (dossier ou HTTP) : index signé, paquet et
    /// manifeste vérifiés par signature et condensat.
    /// </summary>
    public static class Downloader
    {
        /// <summary>Dossier local des téléchargements.</summary>
        public static string DefaultDownloadRoot()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(local, "Renbevo", "PrestaConnectUpdates");
        }

        /// <summary>
        /// Cherche (et, si download, télécharge puis contrôle) le paquet le plus
        /// avancé publié pour la variante de l'installation.
        /// </summary>
        /// <param name="source">Dépôt source (HTTP ou dossier).</param>
        /// <param name="channel">Canal.</param>
        /// <param name="installDir">Dossier de l'installation à lire.</param>
        /// <param name="downloadRoot">Dossier local de téléchargement.</param>
        /// <param name="download">False : vérification seule, l'index est lu mais rien n'est téléchargé.</param>
        /// <param name="log">Canal de journalisation.</param>
        /// <param name="progress">Progression du téléchargement du paquet (octets).</param>
        /// <param name="migrateTo">Cible de migration de variante demandée par l'opérateur, ou null.</param>
        /// <param name="detectMigration">True : une migration est déclenchée automatiquement si l'environnement relevé sur le serveur ne correspond plus à l'installation (sauf cible indiquée à la main).</param>
        public static FetchResult Fetch(
            IUpdateSource source, string channel, string installDir,
            string downloadRoot, bool download, Action<string> log,
            Action<long, long> progress = null,
            MigrationTarget migrateTo = null, bool detectMigration = false)
        {
            // The channel is checked first because it becomes a path segment of the index location
            // read further down.
            Publisher.ValidateChannel(channel);

            // The install directory is made absolute once, so a relative argument is resolved
            // against the current working directory before anything is read.
            InstallInfo info = InstallInfo.Read(Path.GetFullPath(installDir));
            if (!info.ExeFound)
                throw new FileNotFoundException("PRESTACONNECT.exe introuvable dans " + installDir);
            Version installed;
            // The installed version must parse as System.Version, because every later comparison
            // with published releases uses Version ordering.
            if (!Version.TryParse(info.AppVersion, out installed))
                throw new InvalidDataException("Version installee illisible : " + info.AppVersion);
            // Both variant components are required; every .Value read on them further down depends
            // on this check.
            if (info.SageVariant == null || info.PrestaShopVariant == null)
                throw new InvalidDataException(
                    "Variante Sage/PrestaShop illisible dans l'installation : "
                    + string.Join(" ; ", info.Warnings));
            log("Installation : version " + installed + ", "
                + Variant.Describe(info.SageVariant.Value, info.SageInterop, info.PrestaShopVariant.Value));
            log("Source : " + source.Description + " (canal " + channel + ")");

            // The index is read and its signature is checked even in check-only mode, so neither
            // the selection nor the log rests on an unverified index.
            UpdateIndex index = ReadIndex(source, channel, log);

            // Migration : demandee a la main, ou (si l'operateur ne l'a pas
            // indiquee) deduite de l'environnement releve sur le serveur,
            // quand celui-ci ne correspond plus a l'installation.
            DetectedEnvironment detected = null;
            bool migrationDetected = false;
            // Detection runs only when the operator gave no target; a target given by hand always
            // wins over the detected environment.
            if (migrateTo == null && detectMigration)
            {
                detected = EnvironmentDetector.Detect(info, log);
                // An undetected second component keeps the installed value. For example, with
                // detected null and installed 8, the target keeps 8.
                int detectedPrestaShop = detected.PrestaShop ?? info.PrestaShopVariant.Value;
                string installedLabel = Variant.Describe(info.SageVariant.Value, info.SageInterop, info.PrestaShopVariant.Value);
                // Interop Sage non relevee : repli sur la variante Sage installee.
                MigrationTarget detectedTarget =
                    detected.SageInterop == null
                        ? new MigrationTarget(info.SageVariant.Value, info.SageInterop, detectedPrestaShop)
                        : new MigrationTarget(detected.Sage.Value, detected.SageInterop, detectedPrestaShop);
                // When the interop was not detected, the whole first component comes from the
                // installation, even if a detected value exists. A mismatch alone does not trigger
                // a migration: the target must also be published at or above the installed
                // version. Otherwise only a warning is logged and the installed variant is
                // updated.
                if (!detectedTarget.Matches(info.SageVariant.Value, info.SageInterop, info.PrestaShopVariant.Value))
                {
                    if (UpdateSelector.IsPublished(index, installed, detectedTarget))
                    {
                        log("MIGRATION DETECTEE : l'environnement (" + Variant.Describe(detectedTarget.Sage, detectedTarget.Interop, detectedTarget.PrestaShop)
                            + ") ne correspond plus a la variante installee (" + installedLabel + ") ; la variante " + detectedTarget + " est publiee.");
                        migrateTo = detectedTarget;
                        migrationDetected = true;
                    }
                    else
                    {
                        log("AVERTISSEMENT : l'environnement detecte (" + Variant.Describe(detectedTarget.Sage, detectedTarget.Interop, detectedTarget.PrestaShop)
                            + ") differe de la variante installee (" + installedLabel + ") mais la variante " + detectedTarget + " n'est pas publiee : mise a jour simple de la variante installee.");
                    }
                }
                else
                {
                    log("L'environnement detecte correspond a la variante installee.");
                }
            }

            // migrateTo is now the manual target, the detected target or null, and Select handles
            // all three cases.
            UpdateSelection selection = UpdateSelector.Select(index, installed, info.SageVariant.Value, info.SageInterop, info.PrestaShopVariant.Value, migrateTo);
            // A detected migration has already been logged above, so only a manual request is
            // announced here.
            if (migrateTo != null && !migrationDetected)
                log("Migration demandee vers la variante " + migrateTo + ".");

            log(selection.Message);

            FetchResult result = new FetchResult
            {
                Selection = selection, Install = info, MigrateTo = migrateTo,
                MigrationDetected = migrationDetected, Detected = detected
            };
            // A result without PackagePath means nothing was downloaded: either no step is
            // available or the caller asked for a check only.
            if (selection.Next == null || !download)
                return result;

            IndexRelease release = selection.Next;
            // Keying the folder by variant key and version keeps releases of different variants
            // apart, and lets Cleanup remove only this release's files.
            string dir = Path.Combine(downloadRoot, release.VariantKey, release.Version);
            string localPackage = Path.Combine(dir, Path.GetFileName(release.PackagePath));
            // The manifest and signature paths are derived from the local package name, so they
            // sit beside the package.
            string localManifest = PackageBuilder.SidecarPath(localPackage);
            string localSignature = UpdatePackage.SignaturePath(localPackage);

            // Dividing by 1048576 turns bytes into mebibytes. For example, 3145728 bytes are
            // logged as 3.0.
            log("Telechargement de " + release.PackagePath
                + " (" + (release.PackageSize / 1048576.0).ToString("0.0") + " Mo)...");
            source.Download(release.ManifestPath, localManifest, null);
            // When the release lists no signature, or the source lacks it, a signature left by an
            // earlier download of the same release is deleted. The check further down then sees an
            // unsigned manifest rather than a stale file.
            if (!string.IsNullOrEmpty(release.SignaturePath) && source.Exists(release.SignaturePath))
                source.Download(release.SignaturePath, localSignature, null);
            else if (File.Exists(localSignature))
                File.Delete(localSignature);

            // Only the package download reports progress; the manifest and signature downloads
            // pass null.
            source.Download(release.PackagePath, localPackage, progress);

            // Condensat du paquet contre l'index, puis contre le manifeste telecharge.
            try
            {
                // The comparison ignores case, so hex hashes written in either case match.
                string actual = Hash.Sha256File(localPackage);
                if (!string.Equals(actual, release.PackageSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(
                        "Paquet telecharge corrompu ou modifie : hash different de celui de l'index. Fichiers supprimes.");
                // The manifest must agree with the index entry on hash, version and all three
                // variant components. A null interop on either side counts as empty, so null and
                // "" match.
                ReleaseManifest sidecar = ReleaseManifest.FromJson(File.ReadAllText(localManifest));
                if (!string.Equals(sidecar.PackageSha256, actual, StringComparison.OrdinalIgnoreCase)
                    || sidecar.Version != release.Version
                    || sidecar.SageVariant != release.SageVariant
                    || sidecar.PrestaShopVariant != release.PrestaShopVariant
                    || !string.Equals(sidecar.SageInterop ?? "", release.SageInterop ?? "", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(
                        "Le manifeste telecharge ne correspond pas a l'index (version, variante ou hash). Fichiers supprimes.");
            }
            catch (InvalidDataException)
            {
                // Only InvalidDataException is caught here; the release folder is deleted and the
                // same exception is rethrown.
                Cleanup(dir);
                throw;
            }
            // The signature covers the manifest bytes, not the package; the package is tied to the
            // manifest through the hash checked above. On refusal the callback deletes the release
            // folder before the SecurityException is thrown.
            CheckSignature("manifeste du paquet", File.ReadAllBytes(localManifest),
                File.Exists(localSignature) ? File.ReadAllBytes(localSignature) : null,
                log, delegate { Cleanup(dir); });
            log("Paquet telecharge et verifie : " + localPackage);
            result.PackagePath = localPackage;
            return result;
        }

        /// <summary>
        /// Verifies the signature over the raw index bytes before parsing them, so the bytes parsed
        /// are exactly the bytes that were checked.
        /// </summary>
        private static UpdateIndex ReadIndex(IUpdateSource source, string channel, Action<string> log)
        {
            string indexPath = UpdateIndex.IndexPath(channel);
            byte[] text = source.ReadAll(indexPath);
            // The signature is looked for at the index path plus ".sig". When it is absent, null
            // is passed, and CheckSignature refuses that whenever trust is enforced.
            byte[] signature = source.Exists(indexPath + ".sig") ? source.ReadAll(indexPath + ".sig") : null;
            CheckSignature("index des versions", text, signature, log, null);
            UpdateIndex index;
            try
            {
                index = JsonUtil.Deserialize<UpdateIndex>(text);
            }
            catch (Exception e)
            {
                // Any parse failure becomes an InvalidDataException that keeps the original
                // exception as its inner exception.
                throw new InvalidDataException("Index des versions illisible : " + e.Message, e);
            }
            // An empty result, or any format number other than CurrentFormat (lower or higher), is
            // refused.
            if (index == null || index.FormatVersion != UpdateIndex.CurrentFormat)
                throw new InvalidDataException("Format d'index non pris en charge ("
                    + (index == null ? "vide" : index.FormatVersion.ToString())
                    + ") : mettre a jour l'Updater.");
            // The channel recorded inside the signed index must name the requested channel,
            // ignoring case, so an index placed under another channel's folder is rejected.
            if (!string.Equals(index.Channel, channel, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("L'index annonce le canal '" + index.Channel + "' alors que '" + channel + "' est demande.");
            return index;
        }

        /// <summary>
        /// Logs every trust-store problem on each call. With no keys enforced, it warns and
        /// accepts. Otherwise a missing or invalid signature runs onFailure and then throws a
        /// SecurityException.
        /// </summary>
        private static void CheckSignature(string what, byte[] data, byte[] signature, Action<string> log, Action onFailure)
        {
            TrustStore trust = TrustStore.Current;
            foreach (string problem in trust.Problems)
                log("AVERTISSEMENT : " + problem);
            // Without enforced trust the verification is skipped entirely, and onFailure never
            // runs.
            if (!trust.Enforced)
            {
                log("AVERTISSEMENT : aucune cle de confiance configuree dans l'Updater : signature du " + what + " non verifiee.");
                return;
            }
            string reason = null;
            if (signature == null)
                reason = what + " non signe.";
            else
            {
                SignatureCheck check = Signer.Verify(data, signature, trust);
                if (!check.Valid) reason = "signature invalide pour le " + what + " : " + check.Reason + ".";
            }
            if (reason != null)
            {
                // onFailure runs before the throw, so the caller's files are removed even though
                // control leaves through the exception. ReadIndex passes null because it has
                // written nothing to disk.
                if (onFailure != null) onFailure();
                throw new System.Security.SecurityException("Refus : " + reason);
            }
        }

        /// <summary>
        /// Deletes the release folder recursively. Any error during deletion is swallowed, so the
        /// caller sees the exception that triggered the cleanup.
        /// </summary>
        private static void Cleanup(string dir)
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        }
    }
}
