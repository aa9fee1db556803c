/*
 * Opens a distributed update zip together with the external sidecar manifest beside it, decides
 * whether an installation may apply it, and extracts its contents to a staging folder. Open reads
 * the manifest inside the zip and, when it exists, the sidecar. Verify then returns refusals and
 * fills Warnings. It uses the sidecar to check the zip hash, the agreement of both manifests and
 * the signature, and it uses the internal manifest for the variant and version rules. Extract,
 * called afterwards, reopens the zip and writes each listed file and script, checking its SHA-256
 * and rejecting any path that would leave the staging folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using PrestaConnect.Updater.Detection;
using PrestaConnect.Updater.Manifest;
using PrestaConnect.Updater.Signing;

namespace PrestaConnect.Updater.Packaging
{
    /// <summary>Ouverture, vérification et extraction d'un paquet de mise à jour.</summary>
    public class UpdatePackage
    {
        /// <summary>Version plancher : en dessous, une mise à jour assistée par Renbevo est nécessaire.</summary>
        public static readonly Version SupportedFloor = new Version(3, 1, 29, 0);

        public string ZipPath { get; private set; }
        public ReleaseManifest Manifest { get; private set; }

        /// <summary>Manifeste externe au zip, autoritaire (distribué hors paquet).</summary>
        public ReleaseManifest Sidecar { get; private set; }

        /// <summary>
        /// Cleared at the start of every Verify call, so it holds only the notices from the latest
        /// verification.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>Chemin de la signature détachée du manifeste externe d'un paquet.</summary>
        public static string SignaturePath(string zipPath)
        {
            // The signature file is named after the sidecar rather than the zip because the
            // signature covers the sidecar's bytes.
            return Signer.SignaturePathFor(PackageBuilder.SidecarPath(zipPath));
        }

        public static UpdatePackage Open(string zipPath)
        {
            // The zip stays open only while manifest.json is read; Verify and Extract reopen it
            // from ZipPath.
            var p = new UpdatePackage { ZipPath = zipPath };
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                var entry = zip.GetEntry("manifest.json");
                // A zip without manifest.json is not treated as an update package and cannot be
                // opened.
                if (entry == null) throw new InvalidDataException("manifest.json absent du paquet.");
                using (var r = new StreamReader(entry.Open())) p.Manifest = ReleaseManifest.FromJson(r.ReadToEnd());
            }
            string sidecar = PackageBuilder.SidecarPath(zipPath);
            // A missing sidecar is not an error here: Sidecar stays null, and Verify turns that
            // into a refusal.
            if (File.Exists(sidecar)) p.Sidecar = ReleaseManifest.FromJson(File.ReadAllText(sidecar));
            return p;
        }

        /// <summary>Vérifie que le paquet correspond à l'installation ; renvoie la liste des refus
        /// (vide si l'installation peut l'appliquer). <paramref name="migrateTo"/> désigne la variante
        /// cible d'une migration demandée : le changement de variante cesse alors d'être un refus.</summary>
        public List<string> Verify(InstallInfo install, bool allowUnvalidated, bool allowSameVersion,
                                   MigrationTarget migrateTo = null)
        {
            var problems = new List<string>();
            Warnings.Clear();
            var m = Manifest;
            // Without a sidecar nothing covers the zip's integrity, so this is a refusal rather
            // than a warning, and the signature check is not reached.
            if (Sidecar == null)
            {
                problems.Add("Manifeste externe (" + Path.GetFileName(PackageBuilder.SidecarPath(ZipPath)) + ") absent : integrite du zip non verifiable.");
            }
            else
            {
                // Hashes the whole zip file on disk and compares the result, ignoring case, with
                // the sidecar's PackageSha256; because the signature covers the sidecar, this ties
                // the signature to the zip bytes.
                if (!string.Equals(Hash.Sha256File(ZipPath), Sidecar.PackageSha256, StringComparison.OrdinalIgnoreCase))
                    problems.Add("Hash du zip different de celui du manifeste : paquet corrompu ou modifie.");
                // The version and variant fields must agree between both manifests, with a null
                // interop counted as empty; a mismatch is reported and checking goes on.
                if (Sidecar.Version != m.Version || Sidecar.SageVariant != m.SageVariant ||
                    Sidecar.PrestaShopVariant != m.PrestaShopVariant ||
                    !string.Equals(Sidecar.SageInterop ?? "", m.SageInterop ?? "", StringComparison.OrdinalIgnoreCase))
                    problems.Add("Le manifeste externe ne correspond pas au manifeste interne.");
                // From here m is the sidecar, so Validated and Channel at the end are read from
                // it, while the variant and version checks below read the internal Manifest.
                m = Sidecar;
                // allowUnvalidated also acts as expert mode here, turning a signature failure into
                // a warning.
                CheckSignature(problems, allowUnvalidated);
            }

            // A missing installed number becomes -1 so that it can still be compared; switching is
            // true whenever Variant.Same fails, e.g. an installed 29-91 against a 29-90 package.
            bool switching = !Variant.Same(install.SageVariant ?? -1, install.SageInterop, install.PrestaShopVariant ?? -1,
                                           Manifest.SageVariant, Manifest.SageInterop, Manifest.PrestaShopVariant);
            // Not a refusal: an installation without an interop was matched on the Sage number
            // alone, so only a warning names the package's interop.
            if (!switching && string.IsNullOrEmpty(install.SageInterop) && !string.IsNullOrEmpty(Manifest.SageInterop))
                Warnings.Add("L'exe installe ne declare pas la version de l'interop Sage (anterieur a son "
                             + "inscription) : variante verifiee sur le numero Sage seul ; le paquet cible "
                             + "l'interop " + Manifest.SageInterop + ", a verifier si plusieurs interop "
                             + "existent pour le numero Sage " + Manifest.SageVariant + ".");
            if (switching)
            {
                string from = Variant.Describe(install.SageVariant ?? -1, install.SageInterop, install.PrestaShopVariant ?? -1);
                string to = Variant.Describe(Manifest.SageVariant, Manifest.SageInterop, Manifest.PrestaShopVariant);
                // A variant change is refused unless a migration was requested, and the message
                // gives the exact --migrate-to key for this package.
                if (migrateTo == null)
                {
                    problems.Add("Variante differente : installe " + from + ", paquet " + to
                                 + ". Un changement de variante est une migration : la demander explicitement ("
                                 + "--migrate-to " + Variant.Key(Manifest.SageVariant, Manifest.SageInterop, Manifest.PrestaShopVariant) + ").");
                }
                else if (!migrateTo.Matches(Manifest.SageVariant, Manifest.SageInterop, Manifest.PrestaShopVariant))
                {
                    // The requested target must match the package's own variant; a package for any
                    // other variant is refused even during a migration.
                    problems.Add("Variante du paquet (" + to + ") differente de la migration demandee (" + migrateTo + ").");
                }
                else
                {
                    // An accepted migration adds only a warning; the version checks below still
                    // apply.
                    Warnings.Add("MIGRATION de variante : " + from + " -> " + to
                                 + ". Verifier que Sage / PrestaShop ont reellement ete migres chez le client ; la configuration devra etre controlee apres coup.");
                }
            }
            else if (migrateTo != null)
            {
                // A migration request toward the variant that is already installed is not refused
                // and goes ahead as a plain update.
                Warnings.Add("Migration demandee vers " + migrateTo
                             + " : l'installation est deja dans cette variante, mise a jour simple.");
            }

            Version current, incoming;
            // If either version fails to parse, the floor, ordering and minimum-source checks are
            // all skipped and only this one problem is reported.
            if (!Version.TryParse(install.AppVersion, out current) || !Version.TryParse(Manifest.Version, out incoming))
            {
                problems.Add("Version illisible (installee '" + install.AppVersion + "', paquet '" + Manifest.Version + "').");
            }
            else
            {
                if (current < SupportedFloor)
                    problems.Add("Version installee " + current + " anterieure a la plus ancienne version prise en charge (" + SupportedFloor + ") : mise a jour assistee par Renbevo necessaire.");
                // An older package is always refused; an equal version passes only with
                // allowSameVersion or during a variant switch, so installed 3.1.30 with package
                // 3.1.30 on the same variant is refused by default.
                if (incoming < current || (incoming == current && !allowSameVersion && !switching))
                    problems.Add("Le paquet ("+incoming+") n'est pas plus recent que l'installation ("+current+").");
                Version minSource;
                // An empty or unparsable MinSourceVersion imposes no minimum; with a minimum of
                // 3.1.31, an installed 3.1.30 is refused.
                if (!string.IsNullOrEmpty(Manifest.MinSourceVersion) && Version.TryParse(Manifest.MinSourceVersion, out minSource)
                    && current < minSource)
                    problems.Add("Version installee "+current+" trop ancienne : minimum "+minSource+" (passer d'abord par une version intermediaire).");
            }
            // Reads m, which is the sidecar whenever one exists.
            if (!m.Validated && !allowUnvalidated)
                problems.Add("Paquet non valide par Renbevo (canal " + m.Channel + ").");
            return problems;
        }

        void CheckSignature(List<string> problems, bool expert)
        {
            // Problems reported by TrustStore.Current are passed on as warnings, not refusals.
            var store = TrustStore.Current;
            foreach (var problem in store.Problems) Warnings.Add(problem);
            // When the store is not enforced, the signature is not checked at all and only a
            // warning is added.
            if (!store.Enforced)
            {
                Warnings.Add("Aucune cle de confiance configuree dans l'Updater : la signature du paquet n'est pas verifiee.");
                return;
            }
            string sigPath = SignaturePath(ZipPath);
            string failure = null;
            if (!File.Exists(sigPath)) failure = "Paquet non signe (" + Path.GetFileName(sigPath) + " absent).";
            else
            {
                // Verifies the signature over the sidecar file's bytes as stored on disk, using
                // the keys held by TrustStore.Current.
                var sig = Signer.Verify(File.ReadAllBytes(PackageBuilder.SidecarPath(ZipPath)),
                                        File.ReadAllBytes(sigPath), store);
                if (!sig.Valid) failure = "Signature du paquet invalide : " + sig.Reason + ".";
            }
            if (failure == null) return;
            // In expert mode a missing or invalid signature becomes a warning; otherwise it is a
            // refusal.
            if (expert) Warnings.Add(failure + " (ignore en mode expert)");
            else problems.Add(failure);
        }

        /// <summary>Extrait les fichiers applicatifs (vers <c>stagingDir\app\...</c>) et les scripts
        /// (vers <c>stagingDir\scripts\...</c>). Vérifie les SHA-256 à l'extraction.</summary>
        public void Extract(string stagingDir)
        {
            // The entry lists come from the internal Manifest; each file is looked up as
            // app/<Path> and each script as scripts/<Name> in the zip.
            using (var zip = ZipFile.OpenRead(ZipPath))
            {
                foreach (var f in Manifest.Files)
                    ExtractChecked(zip, "app/" + f.Path, PathInside(Path.Combine(stagingDir, "app"), f.Path.Replace('/', '\\')), f.Sha256);
                foreach (var s in Manifest.Scripts)
                    ExtractChecked(zip, "scripts/" + s.Name, PathInside(Path.Combine(stagingDir, "scripts"), s.Name), s.Sha256);
            }
        }

        /// <summary>
        /// Throws if relative resolves outside baseDir, whether through ".." or an absolute path,
        /// which Path.Combine would keep as given. The trailing separator on root stops
        /// "C:\s\app2\x" from counting as inside "C:\s\app".
        /// </summary>
        static string PathInside(string baseDir, string relative)
        {
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, relative));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Chemin hors du dossier d'extraction : " + relative);
            return full;
        }

        static void ExtractChecked(ZipArchive zip, string entryName, string dest, string expectedSha)
        {
            var entry = zip.GetEntry(entryName);
            // A file listed in the manifest but absent from the zip stops extraction with an
            // exception.
            if (entry == null) throw new InvalidDataException("Entree absente du paquet : " + entryName);
            // ExtractToFile does not create folders, so the parent folder is created first;
            // overwrite is true, so a second run into the same staging folder replaces the earlier
            // files.
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            entry.ExtractToFile(dest, true);
            // The hash is taken from the written file, so the check covers what actually landed on
            // disk; a mismatch throws and stops the rest of the extraction.
            if (!string.Equals(Hash.Sha256File(dest), expectedSha, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Hash invalide pour " + entryName);
        }
    }
}
