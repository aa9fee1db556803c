/*
 * Publishes built packages into a repository folder and maintains each channel's signed index;
 * Withdraw flags entries, and UpdateSelector turns an index into the next step for one
 * installation. Publish checks the zip against its own manifest and copies zip and manifest under
 * packages/<variant key>/<version>/. It then signs the manifest copy, replaces any index entry
 * with the same version and variant key, and rewrites the index through WriteIndex. WriteIndex
 * sorts, serializes and re-signs the whole index on every change. Paths stored in the index are
 * relative to the repository root and use forward slashes; local file operations convert them to
 * backslashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using PrestaConnect.Updater.Manifest;
using PrestaConnect.Updater.Packaging;
using PrestaConnect.Updater.Signing;

namespace PrestaConnect.Updater.Distribution
{
    /// <summary>Publication des paquets dans un canal de distribution.</summary>
    public static class Publisher
    {
        /// <summary>
        /// Publie un paquet : copie dans l'arborescence du dépôt, copie et
        /// signature du manifeste externe, mise à jour de l'index du canal
        /// (fusion des releases existantes, version remplacée si republiée),
        /// signature de l'index.
        /// </summary>
        /// <param name="signingKey">Clé privée de signature.</param>
        /// <returns>Chemin de l'index écrit.</returns>
        public static string Publish(string zipPath, string repoRoot, string channel, RSA signingKey, Action<string> log)
        {
            // The channel is checked before use because it becomes a folder name in the
            // repository.
            ValidateChannel(channel);
            UpdatePackage package = UpdatePackage.Open(zipPath);
            ReleaseManifest manifest = package.Sidecar;
            // A package without its external manifest is refused, because the index entry is built
            // from that manifest's hash, version and variant fields.
            if (manifest == null)
                throw new InvalidDataException("Manifeste externe (" + Path.GetFileName(PackageBuilder.SidecarPath(zipPath)) + ") absent : paquet non publiable.");
            // The hash is computed on the zip that is about to be copied, so the index never
            // records a hash the published file does not have.
            string actualHash = Hash.Sha256File(zipPath);
            if (!string.Equals(actualHash, manifest.PackageSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Le hash du zip ne correspond pas a son manifeste : paquet corrompu, publication refusee.");

            // Un paquet non valide ne doit jamais pouvoir arriver dans le canal
            // stable ; il reste publiable dans tout canal hors stable.
            if (string.Equals(channel, "stable", StringComparison.OrdinalIgnoreCase) && !manifest.Validated)
                throw new InvalidOperationException("Paquet non valide par Renbevo (--validated-by a la fabrication) : il ne peut pas etre publie dans le canal stable.");
            // The variant key names the package folder and, together with the version, identifies
            // one index entry.
            string variant = Variant.Key(manifest.SageVariant, manifest.SageInterop, manifest.PrestaShopVariant);
            string relDir = "packages/" + variant + "/" + manifest.Version + "/";
            // relDir keeps forward slashes for the index; only this filesystem path uses
            // backslashes.
            string absDir = Path.Combine(repoRoot, relDir.Replace('/', '\\'));
            Directory.CreateDirectory(absDir);
            string fileName = Path.GetFileName(zipPath);
            string zipDest = Path.Combine(absDir, fileName);
            string manifestDest = PackageBuilder.SidecarPath(zipDest);
            // Both copies overwrite existing files, so republishing the same version and variant
            // replaces the files in place.
            File.Copy(zipPath, zipDest, true);
            File.Copy(PackageBuilder.SidecarPath(zipPath), manifestDest, true);
            // Only the repository copy of the manifest is signed; SignFile returns the signature
            // path that is recorded in the entry.
            string sigDest = Signer.SignFile(manifestDest, signingKey);
            log("  paquet publie : " + relDir + fileName);

            string indexFile = Path.Combine(repoRoot, UpdateIndex.IndexPath(channel).Replace('/', '\\'));
            // The first publication to a channel starts from an empty index already set to that
            // channel.
            UpdateIndex index = File.Exists(indexFile)
                ? JsonUtil.Deserialize<UpdateIndex>(File.ReadAllBytes(indexFile))
                : new UpdateIndex { Channel = channel };
            // A deserialized index may carry a null release list, which is replaced by an empty
            // one before the removal and the add.
            index.Releases = index.Releases ?? new List<IndexRelease>();
            // Removing by version and variant key makes a republication replace an entry rather
            // than add a duplicate. A withdrawn entry with the same key is replaced too, and the
            // new entry's Withdrawn is false, so republishing brings the release back.
            index.Releases.RemoveAll(delegate(IndexRelease r)
            {
                return r.Version == manifest.Version && r.VariantKey == variant;
            });
            // Compatibility fields come from the manifest. PackageSize is read from the source
            // zip, which is the file just copied.
            index.Releases.Add(new IndexRelease
            {
                Version = manifest.Version,
                SageVariant = manifest.SageVariant, SageInterop = manifest.SageInterop,
                PrestaShopVariant = manifest.PrestaShopVariant,
                MinSourceVersion = manifest.MinSourceVersion,
                PublishedOn = DateTime.Now.ToString("yyyy-MM-dd"),
                ReleaseNotes = manifest.ReleaseNotes,
                ReconfigurationRequired = manifest.ReconfigurationRequired,
                PackagePath = relDir + fileName,
                ManifestPath = relDir + Path.GetFileName(manifestDest),
                SignaturePath = relDir + Path.GetFileName(sigDest),
                PackageSha256 = manifest.PackageSha256,
                PackageSize = new FileInfo(zipPath).Length
            });
            // The index is written and signed only after the files are in place, so an entry never
            // points at a package that has not been copied.
            WriteIndex(indexFile, index, signingKey);
            log("  index " + channel + " mis a jour : " + index.Releases.Count + " version(s) publiee(s), signe.");
            return indexFile;
        }

        /// <summary>Retire une version de l'index (retrait de canal : l'Updater la traitera comme absente).</summary>
        public static void Withdraw(string repoRoot, string channel, int sage, string interop,
                                    int ps, string version, RSA signingKey)
        {
            ValidateChannel(channel);
            // Withdrawal edits an existing index only; a channel without an index is reported as
            // not found.
            string indexFile = Path.Combine(repoRoot, UpdateIndex.IndexPath(channel).Replace('/', '\\'));
            if (!File.Exists(indexFile))
                throw new FileNotFoundException("Index introuvable : " + indexFile);
            UpdateIndex index = JsonUtil.Deserialize<UpdateIndex>(File.ReadAllBytes(indexFile));
            // Plusieurs variantes correspondantes : l'operateur doit preciser l'interop.
            MigrationTarget target = new MigrationTarget(sage, interop, ps);
            // Entries are selected by exact version string and by the target's Matches test on the
            // three variant components.
            List<IndexRelease> matches = index.Releases.Where(delegate(IndexRelease x)
            {
                return x.Version == version && target.Matches(x.SageVariant, x.SageInterop, x.PrestaShopVariant);
            }).ToList();
            string label = Variant.Describe(sage, interop, ps);
            if (matches.Count == 0)
                throw new InvalidOperationException("Version " + version + " (" + label + ") absente du canal " + channel + ".");
            // When several variant keys match, the method refuses instead of guessing, and the
            // message lists the keys so the operator can add the interop.
            if (matches.Count > 1)
                throw new InvalidOperationException("Version " + version + " : plusieurs variantes publiees pour " + label
                    + " (" + string.Join(", ", matches.Select(delegate(IndexRelease x) { return x.VariantKey; })) + ") : preciser --interop.");
            // The entry is flagged, not removed. Its files stay in the repository, and both
            // IsPublished and Select skip flagged entries.
            matches[0].Withdrawn = true;
            WriteIndex(indexFile, index, signingKey);
        }

        private static void WriteIndex(string indexFile, UpdateIndex index, RSA key)
        {
            // GeneratedOn uses local time and changes on every write, so even an unchanged release
            // list yields new bytes and a new signature.
            index.GeneratedOn = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Sorting by first component, interop (null as ""), second component, then parsed
            // version gives the same order whatever the insertion order. Versions that do not
            // parse sort as 0.0, so they come first within their variant.
            index.Releases = index.Releases.OrderBy(delegate(IndexRelease x) { return x.SageVariant; })
                                           .ThenBy(delegate(IndexRelease x) { return x.SageInterop ?? ""; })
                                           .ThenBy(delegate(IndexRelease x) { return x.PrestaShopVariant; })
                                           .ThenBy(delegate(IndexRelease x) { Version v; return Version.TryParse(x.Version, out v) ? v : new Version(0, 0); })
                                           .ToList();
            // Creates the channel folder when a channel is published for the first time.
            Directory.CreateDirectory(Path.GetDirectoryName(indexFile));
            File.WriteAllBytes(indexFile, JsonUtil.ToBytes(JsonUtil.Serialize<UpdateIndex>(index)));
            // Signing happens after the write, so the signature covers the final bytes on disk.
            Signer.SignFile(indexFile, key);
        }

        /// <summary>Vérifie le nom d'un canal.</summary>
        public static void ValidateChannel(string channel)
        {
            // Only letters, digits, '-' and '_' are accepted, so separators, dots and spaces are
            // refused, as are null and empty. Through IndexPath, the channel therefore stays a
            // single folder name under the repository root. char.IsLetterOrDigit also accepts
            // non-ASCII letters.
            if (string.IsNullOrEmpty(channel) || !channel.All(delegate(char c) { return char.IsLetterOrDigit(c) || c == '-' || c == '_'; }))
                throw new ArgumentException("Nom de canal invalide : '" + channel + "' (lettres, chiffres, - et _ uniquement).");
        }
    }

    /// <summary>Entrée de l'index : une version publiée dans un canal.</summary>
    [DataContract]
    public class IndexRelease
    {
        /// <summary>
        /// The Order values fix the member order in the serialized form. The interop member has
        /// Order 14, so it is written after all the others even though it is declared third.
        /// </summary>
        [DataMember(Order = 1)] public string Version { get; set; }
        [DataMember(Order = 2)] public int SageVariant { get; set; }
        /// <summary>Interop Sage de la variante (null si non précisée).</summary>
        [DataMember(Order = 14)] public string SageInterop { get; set; }
        [DataMember(Order = 3)] public int PrestaShopVariant { get; set; }
        /// <summary>
        /// The lowest installed version allowed to apply this release directly. Select treats empty
        /// or unparseable values as no restriction.
        /// </summary>
        [DataMember(Order = 4)] public string MinSourceVersion { get; set; }
        [DataMember(Order = 5)] public string PublishedOn { get; set; }
        [DataMember(Order = 6)] public string ReleaseNotes { get; set; }
        [DataMember(Order = 7)] public bool ReconfigurationRequired { get; set; }
        /// <summary>Retirée du canal : l'Updater ne la propose plus (les clients déjà dessus ne sont pas downgradés).</summary>
        [DataMember(Order = 8)] public bool Withdrawn { get; set; }
        /// <summary>
        /// The package, manifest and signature paths are relative to the repository root. When
        /// SignaturePath is empty, Fetch treats the manifest as unsigned.
        /// </summary>
        [DataMember(Order = 9)] public string PackagePath { get; set; }
        [DataMember(Order = 10)] public string ManifestPath { get; set; }
        [DataMember(Order = 11)] public string SignaturePath { get; set; }
        /// <summary>
        /// A hex SHA-256 of the zip, compared without regard to case by both Publish and Fetch.
        /// </summary>
        [DataMember(Order = 12)] public string PackageSha256 { get; set; }
        /// <summary>
        /// The size in bytes, used by Fetch only for its log line.
        /// </summary>
        [DataMember(Order = 13)] public long PackageSize { get; set; }

        /// <summary>Clé de variante.</summary>
        public string VariantKey { get { return Variant.Key(SageVariant, SageInterop, PrestaShopVariant); } }
    }

    /// <summary>Index des versions d'un canal (fichier top-level signé).</summary>
    [DataContract]
    public class UpdateIndex
    {
        /// <summary>
        /// Readers accept only this exact value, so an index in any other format is refused by
        /// Fetch.
        /// </summary>
        public const int CurrentFormat = 1;

        /// <summary>
        /// The initializer gives a newly built index the current format number.
        /// </summary>
        [DataMember(Order = 1)] public int FormatVersion { get; set; } = CurrentFormat;
        [DataMember(Order = 2)] public string Channel { get; set; }
        [DataMember(Order = 3)] public string GeneratedOn { get; set; }
        [DataMember(Order = 4)] public List<IndexRelease> Releases { get; set; } = new List<IndexRelease>();

        /// <summary>Chemin relatif de l'index d'un canal (rangé sous le canal).</summary>
        public static string IndexPath(string channel) { return channel + "/index.json"; }
    }

    /// <summary>
    /// Sélection de la mise à jour la plus avancée sûre à appliquer depuis la
    /// version installée.
    /// </summary>
    public class UpdateSelection
    {
        /// <summary>Version à appliquer maintenant (null si installation à jour ou bloquée).</summary>
        public IndexRelease Next { get; set; }
        /// <summary>Dernière version publiée pour l'installation (pour information).</summary>
        public IndexRelease Latest { get; set; }
        /// <summary>Commentaire lisible sur le choix fait.</summary>
        public string Message { get; set; }
    }

    /// <summary>
    /// Moteur de sélection des mises à jour : variantes candidates (Sage +
    /// interop + PS, hors retraits), choix de l'étape suivante (étapes
    /// intermédiaires matérialisées par MinSourceVersion).
    /// </summary>
    public static class UpdateSelector
    {
        /// <summary>
        /// Une variante cible (Sage + interop + PS) est-elle publiee au moins
        /// une fois, egale ou plus recente que la version installee (releases
        /// retirees exclues) ? Une seule variante publiee -> oui ; plusieurs ->
        /// seulement si la cible precise l'interop.
        /// </summary>
        public static bool IsPublished(UpdateIndex index, Version installed, MigrationTarget variant)
        {
            // Collects the distinct variant keys of non-withdrawn releases that match the target
            // and are at or above the installed version; versions that do not parse are skipped.
            HashSet<string> keys = new HashSet<string>();
            foreach (IndexRelease r in index.Releases ?? new List<IndexRelease>())
            {
                Version now;
                if (variant.Matches(r.SageVariant, r.SageInterop, r.PrestaShopVariant) && !r.Withdrawn
                    && Version.TryParse(r.Version, out now) && now >= installed)
                    keys.Add(r.VariantKey);
            }
            // No key means not published. Exactly one key means published. Several keys count only
            // when the target names an interop.
            return keys.Count == 1 || (keys.Count > 1 && variant.Interop != null);
        }

        // Variantes candidates (Sage + interop + PS) des releases correspondant
        // au critere (hors retraits).
        private static List<string> CandidateKeys(UpdateIndex index, Func<IndexRelease, bool> match)
        {
            // No version filter is applied here, so a variant published only below the installed
            // version still counts as a candidate. The keys are sorted, so the first suggestion in
            // a message is always the same one.
            return ((index.Releases ?? new List<IndexRelease>()).Where(delegate(IndexRelease r) { return !r.Withdrawn && match(r); })
                .Select(delegate(IndexRelease r) { return r.VariantKey; })).Distinct().OrderBy(delegate(string k) { return k; }).ToList();
        }

        /// <summary>
        /// Sélectionne l'étape suivante. Refus (Next null) si plusieurs
        /// variantes sont publiées sans pouvoir les départager, si
        /// l'installation est antérieure à la plus ancienne version prise en
        /// charge, ou si aucune version publiée n'est atteignable.
        /// </summary>
        public static UpdateSelection Select(UpdateIndex index, Version installed, int sage, string interop, int ps, MigrationTarget migrateTo = null)
        {
            // Migration indiquée sans interop : on prend celle de l'installation.
            if (migrateTo != null && migrateTo.Interop == null && !string.IsNullOrEmpty(interop) && migrateTo.Matches(sage, interop, ps))
                migrateTo = new MigrationTarget(sage, interop, ps);
            // migrating is true only when the target differs from the installation; a target equal
            // to it behaves as a plain update.
            bool migrating = migrateTo != null && !migrateTo.Matches(sage, interop, ps);
            // With a target, releases are matched through its Matches test; without one,
            // Variant.Same compares them with the installed variant.
            Func<IndexRelease, bool> match = migrateTo != null
                ? (Func<IndexRelease, bool>)(delegate(IndexRelease r) { return migrateTo.Matches(r.SageVariant, r.SageInterop, r.PrestaShopVariant); })
                : (Func<IndexRelease, bool>)(delegate(IndexRelease r) { return Variant.Same(sage, interop, ps, r.SageVariant, r.SageInterop, r.PrestaShopVariant); });
            string target = migrateTo != null
                ? Variant.Describe(migrateTo.Sage, migrateTo.Interop, migrateTo.PrestaShop)
                : Variant.Describe(sage, interop, ps);

            UpdateSelection result = new UpdateSelection();
            // Ambiguity is refused when more than one variant key is published and nothing names
            // the interop: neither the target nor the installation.
            List<string> candidates = CandidateKeys(index, match);
            if (candidates.Count > 1 && ((migrateTo != null && migrateTo.Interop == null)
                || (migrateTo == null && string.IsNullOrEmpty(interop))))
            {
                result.Message = "Plusieurs variantes sont publiees pour " + target + " (" + string.Join(", ", candidates)
                    + ") et la version de l'interop Sage " + (migrateTo != null ? "n'est pas precisee" : "de l'installation est inconnue (exe anterieur a son inscription)")
                    + " : choisir la variante avec --migrate-to " + candidates[0] + " (ou l'une des autres).";
                return result;
            }
            // The supported floor is checked after the ambiguity check, so an ambiguous index is
            // reported first.
            if (installed < UpdatePackage.SupportedFloor)
            {
                result.Message = "Version installee " + installed + " anterieure a la plus ancienne version prise en charge ("
                    + UpdatePackage.SupportedFloor + ") : mise a jour assistee par Renbevo necessaire.";
                return result;
            }

            // Version identique a l'installee admise pour une migration de variante.
            List<KeyValuePair<Version, IndexRelease>> matching = new List<KeyValuePair<Version, IndexRelease>>();
            foreach (IndexRelease r in index.Releases ?? new List<IndexRelease>())
            {
                Version v;
                // A release equal to the installed version is kept only during a migration, where
                // it switches variant without changing version.
                if (match(r) && !r.Withdrawn && Version.TryParse(r.Version, out v) && v >= installed
                    && (v != installed || migrating))
                    matching.Add(new KeyValuePair<Version, IndexRelease>(v, r));
            }
            if (matching.Count == 0)
            {
                result.Message = migrating
                    ? "Aucune version publiee pour la variante cible " + target + " (a partir de la " + installed + ") : migration impossible, la variante n'est pas publiee."
                    : "Aucune version plus recente que " + installed + " pour la variante " + target + " : l'installation est a jour.";
                return result;
            }
            // Latest is the highest matching version, whether or not it is reachable, and is kept
            // for the messages.
            result.Latest = matching.OrderByDescending(delegate(KeyValuePair<Version, IndexRelease> x) { return x.Key; }).First().Value;

            // A release is reachable when its minimum source version is empty, unparseable, or at
            // or below the installed version. For example, with 2.1 installed and releases 2.2 (no
            // minimum), 2.3 (minimum 2.0) and 2.4 (minimum 2.3), the reachable ones are 2.2 and
            // 2.3.
            List<KeyValuePair<Version, IndexRelease>> reachable = matching.Where(delegate(KeyValuePair<Version, IndexRelease> x)
            {
                Version minSource;
                return string.IsNullOrEmpty(x.Value.MinSourceVersion)
                    || !Version.TryParse(x.Value.MinSourceVersion, out minSource)
                    || minSource <= installed;
            }).ToList();
            if (reachable.Count == 0)
            {
                result.Message = "La derniere version publiee (" + result.Latest.Version + ") exige au moins la " + result.Latest.MinSourceVersion
                    + " et aucune etape intermediaire n'est publiee pour la " + installed + " : mise a jour assistee par Renbevo necessaire.";
                return result;
            }
            // Next is the highest reachable version. In that example Next is 2.3 and Latest is
            // 2.4, which gives the intermediate-step message, and a new search after installing
            // reaches 2.4.
            result.Next = reachable.OrderByDescending(delegate(KeyValuePair<Version, IndexRelease> x) { return x.Key; }).First().Value;
            // The migration wording is used only when the migration lands directly on the latest
            // version; a migration through an intermediate step gets the step message.
            result.Message = migrating && result.Next.Version == result.Latest.Version
                ? "Migration disponible : " + Variant.Describe(result.Next.SageVariant, result.Next.SageInterop, result.Next.PrestaShopVariant) + ", version " + result.Next.Version + " (installee : " + installed + ")."
                : (result.Next.Version == result.Latest.Version
                ? "Mise a jour disponible : " + installed + " -> " + result.Next.Version + "."
                : "Etape intermediaire : " + installed + " -> " + result.Next.Version + " (la derniere version publiee est la " + result.Latest.Version + " : relancer la recherche apres cette etape).");
            return result;
        }
    }
}
