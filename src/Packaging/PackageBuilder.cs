using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using PrestaConnect.Updater.Apply;
using PrestaConnect.Updater.Manifest;

namespace PrestaConnect.Updater.Packaging
{
    /// <summary>
    /// Construction d'un paquet de mise a jour. Le contenu du zip (<c>app/*</c>, <c>scripts/*.sql</c>,
    /// <c>manifest.json</c>) et le manifeste (liste de fichiers, empreintes, scripts, sidecar
    /// <c>.manifest.json</c>) ne doivent jamais diverger, d'ou un manifeste construit pendant
    /// l'empaquetage plutot qu'a part.
    /// </summary>
    public static class PackageBuilder
    {
        public const string ManifestEntry = "manifest.json";
        public const string AppPrefix = "app/";
        public const string ScriptsPrefix = "scripts/";

        /// <summary>Chemin du manifeste place a cote du zip (lisible sans decompression du zip).</summary>
        public static string SidecarPath(string zipPath) => zipPath + ".manifest.json";

        /// <summary>Exclusions actives de l'empaquetage.</summary>
        public static bool IsExcluded(string rel)
        {
            // Backslashes are normalised first. Folder rules and app.config match only at the
            // package root, while .pdb files are excluded at any depth.
            string r = rel.Replace('\\', '/');
            return r.StartsWith("Logs/", StringComparison.OrdinalIgnoreCase)
                || r.StartsWith("GADA/", StringComparison.OrdinalIgnoreCase)
                || string.Equals(r, "app.config", StringComparison.OrdinalIgnoreCase)
                || r.StartsWith(".updater/", StringComparison.OrdinalIgnoreCase)
                || BackupService.IsUpdaterOwnFile(r)
                || r.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase);
        }

        private static Dictionary<string, string> Collect(string dir)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A trailing separator is trimmed and exactly one is added back, so "C:\src" and
            // "C:\src\" both give "C:\src\", and "C:\src\Sub\a.dll" becomes "Sub/a.dll".
            string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                string rel = file.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
                if (!IsExcluded(rel)) map[rel] = file;
            }
            return map;
        }

        /// <param name="appDirs">Un ou plusieurs dossiers source ; a chemin relatif egal, le fichier du premier dossier est retenu.</param>
        /// <param name="checkReferences">Controle amont des references d'assemblys du lot (<see cref="PrestaConnect.Updater.Detection.ReferenceChecker"/>) : un lot casse est bloque des l'empaquetage.</param>
        /// <param name="leakCheckConfig">App.config du poste de build : si renseigne et existant, le paquet est bloque si des reglages de ce poste y sont retrouves (anti fuite de dev). Renseigne mais fichier absent : controle saute avec avertissement.</param>
        /// <param name="migratesFrom">Variantes d'origine dont les fichiers connus du catalogue sont ajoutes a PreviouslyShippedFiles ; exige <paramref name="catalogueDir"/>.</param>
        public static ReleaseManifest Build(IList<string> appDirs, string scriptsDir, string zipPath, ReleaseManifest template, string previousDir = null, string catalogueDir = null, bool checkReferences = true, string leakCheckConfig = null, IList<MigrationTarget> migratesFrom = null)
        {
            // The template object itself is filled and returned, not copied. Its lists are reset
            // so that a reused template keeps no old entries.
            ReleaseManifest m = template;
            m.Files = new List<ManifestFile>();
            m.Scripts = new List<ManifestScript>();
            m.PackageFile = Path.GetFileName(zipPath);
            // Stays null in the manifest inside the zip, which cannot hold its own hash. Only the
            // sidecar gets the value.
            m.PackageSha256 = null;

            // --- 1. Inventaire des fichiers, fusion des dossiers source (le premier l'emporte, avertissement si divergence)
            Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only duplicates are hashed. A file with identical content in several folders is
            // ignored without a warning.
            List<string> divergent = new List<string>();
            foreach (string dir in appDirs)
            {
                foreach (KeyValuePair<string, string> kv in Collect(dir))
                {
                    string first;
                    if (!files.TryGetValue(kv.Key, out first)) files[kv.Key] = kv.Value;
                    else if (!string.Equals(Hash.Sha256File(first), Hash.Sha256File(kv.Value), StringComparison.OrdinalIgnoreCase)) divergent.Add(kv.Key);
                }
            }
            if (divergent.Count > 0) Console.WriteLine("AVERTISSEMENT : " + divergent.Count + " fichier(s) present(s) dans plusieurs dossiers de --app avec un contenu different ; celui du premier dossier est retenu : " + string.Join(", ", divergent.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)));

            // --- 2. A retirer : fichiers de l'installation precedente absents de la nouvelle, sauf prefixes proteges
            if (!string.IsNullOrEmpty(previousDir))
            {
                // Previous files qualify only if they are absent from the new set and allowed by
                // IsSafeToDelete.
                IEnumerable<string> removed = Collect(previousDir).Keys.Where(k => !files.ContainsKey(k) && InstalledState.IsSafeToDelete(k));
                // Merged with any entries from the template, de-duplicated ignoring case, then
                // sorted.
                m.RemovedFiles = (m.RemovedFiles ?? new List<string>()).Concat(removed).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
            }

            // --- 2 bis. Fichiers deja connus des postes non mis a niveau (suivi d'etat, verdict SAFE)
            //      Distincts des removedFiles (suppression en cours d'application) : PreviouslyShippedFiles
            //      ne fait que reconnaitre a l'Updater un fichier absent de l'installation, en le traitant
            //      comme un complement manque plutot que comme du « hors livraison » a examiner.
            m.PreviouslyShippedFiles = new List<string>();
            Version releaseVersion;
            // Without a catalogue, or with a Version that does not parse, the list stays empty.
            if (!string.IsNullOrEmpty(catalogueDir) && Version.TryParse(m.Version, out releaseVersion))
            {
                m.PreviouslyShippedFiles = ReleaseCatalogue.KnownFilesBefore(catalogueDir, m.SageVariant, m.SageInterop, m.PrestaShopVariant, releaseVersion).Where(f => !files.ContainsKey(f)).ToList();
            }

            // --- 2 ter. Fichiers livres par les variantes d'origine declarees (MigrationsFrom), selon le catalogue
            if (migratesFrom != null && migratesFrom.Count > 0)
            {
                // Thrown before any temporary file or zip exists.
                if (string.IsNullOrEmpty(catalogueDir)) throw new ArgumentException("--migrates-from exige --catalogue : c'est le catalogue qui sait ce que livraient les variantes d'origine.");
                m.PreviouslyShippedFiles = m.PreviouslyShippedFiles.Concat(ReleaseCatalogue.KnownFilesOfVariants(catalogueDir, migratesFrom).Where(f => !files.ContainsKey(f))).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            }

            // --- 3. App.config par defaut (DefaultConfigBuilder) a la place de celui du poste de build
            string cfgTemp = null;
            string appExePath, appCfgPath;
            // The config is replaced only when both files are present. The map then points to the
            // temporary copy, so the checks, the zip entry and the manifest hash all use the
            // default config.
            if (files.TryGetValue("PRESTACONNECT.exe", out appExePath) && files.TryGetValue("PRESTACONNECT.exe.config", out appCfgPath))
            {
                cfgTemp = Path.Combine(Path.GetTempPath(), "pc-defaultcfg-" + Guid.NewGuid().ToString("N") + ".config");
                DefaultConfigBuilder.CreateFile(appExePath, appCfgPath, cfgTemp);
                files["PRESTACONNECT.exe.config"] = cfgTemp;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath)));
            try
            {
                // --- 3 bis. Controles AVANT ecriture : une fuite de dev ou un lot casse ne laisse aucun paquet sur le disque
                bool haveLeakConfig = !string.IsNullOrEmpty(leakCheckConfig) && File.Exists(leakCheckConfig);
                // A configured but missing file only warns, and packaging continues without the
                // leak check.
                if (!string.IsNullOrEmpty(leakCheckConfig) && !haveLeakConfig) Console.WriteLine("AVERTISSEMENT : App.config local introuvable (" + leakCheckConfig + ") : controle de fuite non realise.");
                // Both checks run only when the executable is part of the set.
                if ((checkReferences || haveLeakConfig) && files.ContainsKey("PRESTACONNECT.exe"))
                {
                    // The checkers scan a directory, so the final file set, including the default
                    // config, is copied into a temporary tree laid out as installed.
                    string checkDir = Path.Combine(Path.GetTempPath(), "pc-pkgcheck-" + Guid.NewGuid().ToString("N"));
                    try
                    {
                        foreach (KeyValuePair<string, string> kv in files)
                        {
                            string dest = Path.Combine(checkDir, kv.Key.Replace('/', '\\'));
                            Directory.CreateDirectory(Path.GetDirectoryName(dest));
                            File.Copy(kv.Value, dest);
                        }
                        if (checkReferences)
                        {
                            Detection.ReferenceChecker.Report refReport = Detection.ReferenceChecker.Check(checkDir);
                            foreach (string w in refReport.Warnings) Console.WriteLine("AVERTISSEMENT (references) : " + w);
                            if (refReport.Errors.Count > 0) throw new InvalidOperationException("Controle des references du paquet : " + refReport.Errors.Count + " probleme(s), paquet NON cree (--skip-ref-check pour passer outre) :" + Environment.NewLine + "  - " + string.Join(Environment.NewLine + "  - ", refReport.Errors));
                        }
                        if (haveLeakConfig)
                        {
                            Detection.LeakScanner.Result leakReport = Detection.LeakScanner.Scan(checkDir, leakCheckConfig);
                            if (leakReport.Findings.Count > 0) throw new InvalidOperationException("Fuite de reglages du poste de build : " + leakReport.Findings.Count + " valeur(s) sensible(s) dans le paquet, paquet NON cree. Verifier que les valeurs par defaut de Settings.settings / Settings.Designer.cs sont neutres :" + Environment.NewLine + "  - " + string.Join(Environment.NewLine + "  - ", leakReport.Findings.Select(f => f.ToString())));
                        }
                    }
                    finally { try { if (Directory.Exists(checkDir)) Directory.Delete(checkDir, true); } catch { } }
                }

                // The old package is deleted only after the checks pass, so a failed check leaves
                // an existing package at this path untouched.
                if (File.Exists(zipPath)) File.Delete(zipPath);
                using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    // Case-insensitive ordering keeps entries and the manifest list stable. Each
                    // hash is taken from the same source path that was zipped.
                    foreach (KeyValuePair<string, string> kv in files.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        zip.CreateEntryFromFile(kv.Value, AppPrefix + kv.Key, CompressionLevel.Optimal);
                        m.Files.Add(new ManifestFile { Path = kv.Key, Sha256 = Hash.Sha256File(kv.Value) });
                    }
                    if (!string.IsNullOrEmpty(scriptsDir) && Directory.Exists(scriptsDir))
                    {
                        // Only top-level .sql files are included, sorted by file name ignoring
                        // case. That order is the order listed in the manifest.
                        foreach (string sql in Directory.GetFiles(scriptsDir, "*.sql").OrderBy(x => Path.GetFileName(x), StringComparer.OrdinalIgnoreCase))
                        {
                            string name = Path.GetFileName(sql);
                            zip.CreateEntryFromFile(sql, ScriptsPrefix + name, CompressionLevel.Optimal);
                            m.Scripts.Add(new ManifestScript { Name = name, Sha256 = Hash.Sha256File(sql) });
                        }
                    }
                    // Written last so it lists every file and script. UTF-8 is written without a
                    // BOM.
                    using (StreamWriter sw = new StreamWriter(zip.CreateEntry(ManifestEntry, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
                    {
                        sw.Write(m.ToJson());
                    }
                }
            }
            finally { if (cfgTemp != null) File.Delete(cfgTemp); }  // pas de residu temp meme si l'empaquetage echoue

            // --- 4. Empreinte du paquet + sidecar
            m.PackageSha256 = Hash.Sha256File(zipPath);
            // The package hash is taken after the archive is closed. The sidecar is the only
            // manifest copy that carries it.
            File.WriteAllText(SidecarPath(zipPath), m.ToJson(), new UTF8Encoding(false));
            // The catalogue is updated only after the package and sidecar exist.
            if (!string.IsNullOrEmpty(catalogueDir)) ReleaseCatalogue.SaveFromManifest(catalogueDir, m);
            return m;
        }
    }
}
