/*
 * Keeps a file-system catalogue of the paths each release shipped, with one JSON entry per version
 * in a folder named by the variant key. Save and SaveFromManifest normalize paths to a relative
 * '/' form, drop excluded paths, and de-duplicate and sort them ignoring case before writing.
 * ReadVariant loads every entry of a variant. KnownFilesBefore and KnownFilesOfVariants merge
 * those lists to give the paths that earlier versions or other variants may have left installed.
 * ListFolder and ListZip produce the same relative '/' form from a folder or a zip, so their
 * output can be passed straight to Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using PrestaConnect.Updater.Apply;
using PrestaConnect.Updater.Manifest;

namespace PrestaConnect.Updater.Packaging
{
    /// <summary>Contenu d'une release du catalogue : fichiers publiés à cette version pour une variante.</summary>
    [DataContract]
    public class CatalogueRelease
    {
        [DataMember(Order = 1)] public string Version { get; set; }
        [DataMember(Order = 2)] public int SageVariant { get; set; }
        [DataMember(Order = 3)] public int PrestaShopVariant { get; set; }
        [DataMember(Order = 4)] public List<string> Files { get; set; } = new List<string>();
        /// <summary>
        /// Null when the variant has no interop; in that case the interop does not appear in the
        /// folder key either.
        /// </summary>
        [DataMember(Order = 5)] public string SageInterop { get; set; }
    }

    /// <summary>Catalogue des chemins déjà publiés par variante (racine
    /// <c>catalogue\&lt;variante&gt;\&lt;version&gt;.json</c>).</summary>
    public static class ReleaseCatalogue
    {
        /// <summary>
        /// The folder name is Variant.Key, so the same Sage number saved with an interop
        /// ("12.25-91") and without one ("29-91") lands in different folders, and a read uses only
        /// the folder matching the given interop.
        /// </summary>
        public static string VariantDir(string catalogueRoot, int sage, string interop, int ps)
        {
            return Path.Combine(catalogueRoot, Variant.Key(sage, interop, ps));
        }

        static string ReleasePath(string catalogueRoot, int sage, string interop, int ps, string version)
        {
            return Path.Combine(VariantDir(catalogueRoot, sage, interop, ps), version + ".json");
        }

        /// <summary>Enregistre les fichiers d'une release (chemins relatifs, "/" comme
        /// séparateur) ; renvoie le chemin de l'entrée écrite.</summary>
        public static string Save(string catalogueRoot, int sage, string interop, int ps, string version,
                                  IEnumerable<string> files)
        {
            Version parsed;
            // Version.TryParse needs at least major.minor; its normalized ToString becomes both
            // the stored Version and the file name, so "03.1.29" is saved as 3.1.29.json.
            if (!Version.TryParse(version, out parsed)) throw new ArgumentException("Version invalide : " + version);
            // Each path has its backslashes turned into '/' and its leading '/' removed
            // ("\bin\x.dll" becomes "bin/x.dll"); excluded paths are dropped, and the rest are
            // de-duplicated and sorted ignoring case so an entry is stable from one save to the
            // next.
            var release = new CatalogueRelease
            {
                Version = parsed.ToString(),
                SageVariant = sage,
                SageInterop = string.IsNullOrEmpty(interop) ? null : interop,
                PrestaShopVariant = ps,
                Files = files.Select(f => f.Replace('\\', '/').TrimStart('/'))
                             .Where(f => !PackageBuilder.IsExcluded(f))
                             .Distinct(StringComparer.OrdinalIgnoreCase)
                             .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                             .ToList()
            };
            string path = ReleasePath(catalogueRoot, sage, interop, ps, release.Version);
            // Creates the variant folder on first save; an existing entry for the same normalized
            // version is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var serializer = new DataContractJsonSerializer(typeof(CatalogueRelease));
            using (var mem = new MemoryStream())
            {
                using (XmlDictionaryWriter w = JsonReaderWriterFactory.CreateJsonWriter(mem, Encoding.UTF8, false, true, "  "))
                    serializer.WriteObject(w, release);
                // UTF8Encoding(false) writes the entry without a byte-order mark.
                File.WriteAllText(path, Encoding.UTF8.GetString(mem.ToArray()), new UTF8Encoding(false));
            }
            return path;
        }

        /// <summary>Enregistre la release d'un manifeste (fichiers applicatifs du paquet).</summary>
        public static string SaveFromManifest(string catalogueRoot, ReleaseManifest m)
        {
            // Only the paths in the manifest's Files are recorded; Scripts are not part of the
            // catalogue.
            return Save(catalogueRoot, m.SageVariant, m.SageInterop, m.PrestaShopVariant, m.Version,
                        m.Files.Select(f => f.Path));
        }

        /// <summary>Toutes les releases connues d'une variante ; <see cref="InvalidDataException"/> si
        /// une entrée est illisible.</summary>
        public static List<CatalogueRelease> ReadVariant(string catalogueRoot, int sage, string interop, int ps)
        {
            var releases = new List<CatalogueRelease>();
            string dir = VariantDir(catalogueRoot, sage, interop, ps);
            // A variant that was never saved has no folder and yields an empty list rather than an
            // error.
            if (!Directory.Exists(dir)) return releases;
            var serializer = new DataContractJsonSerializer(typeof(CatalogueRelease));
            // Entries come back in the order the file system lists them, not sorted by version.
            foreach (string f in Directory.GetFiles(dir, "*.json"))
            {
                try
                {
                    using (var fs = File.OpenRead(f)) releases.Add((CatalogueRelease)serializer.ReadObject(fs));
                }
                catch (Exception ex)
                {
                    // One unreadable entry aborts the whole read, so callers never work from a
                    // partial list of releases.
                    throw new InvalidDataException("Entree de catalogue illisible : " + f + " (" + ex.Message + ")", ex);
                }
            }
            return releases;
        }

        /// <summary>Fichiers publiés par des versions strictement antérieures à <paramref name="current"/>
        /// pour une variante.</summary>
        public static List<string> KnownFilesBefore(string catalogueRoot, int sage, string interop, int ps,
                                                    Version current)
        {
            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var release in ReadVariant(catalogueRoot, sage, interop, ps))
            {
                Version v;
                // Strictly earlier versions only: with current 3.2.0, entries 3.1.29 and 3.1.30
                // contribute and 3.2.0 itself does not; entries whose Version does not parse are
                // skipped.
                if (!Version.TryParse(release.Version, out v) || v >= current) continue;
                // Paths that InstalledState.IsSafeToDelete rejects are left out, and a path
                // repeated across versions is kept once in the case-insensitive set.
                foreach (string f in release.Files)
                    if (InstalledState.IsSafeToDelete(f)) files.Add(f.Replace('\\', '/'));
            }
            return files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Chemins publiés, toutes versions confondues, pour les variantes données.</summary>
        public static List<string> KnownFilesOfVariants(string catalogueRoot, IEnumerable<MigrationTarget> variants)
        {
            // Reads every version of each listed variant; a variant with no folder adds nothing,
            // and paths shared between variants are kept once.
            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (MigrationTarget variant in variants)
            foreach (var release in ReadVariant(catalogueRoot, variant.Sage, variant.Interop, variant.PrestaShop))
                foreach (string f in release.Files)
                    if (InstalledState.IsSafeToDelete(f)) files.Add(f.Replace('\\', '/'));
            return files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Chemins relatifs ("/") des fichiers d'un dossier.</summary>
        public static List<string> ListFolder(string dir)
        {
            // The trailing separator makes Substring remove the root together with its
            // separator, leaving a relative path.
            string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Walks all subfolders and strips the root prefix, so C:\pkg\bin\x.dll under C:\pkg
            // becomes "bin/x.dll".
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                            .Select(f => f.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/'))
                            .Where(f => !PackageBuilder.IsExcluded(f)).ToList();
        }

        /// <summary>Fichiers d'un zip ("/") ; pour un paquet de mise à jour, ceux de la section app/.</summary>
        public static List<string> ListZip(string zipPath)
        {
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // A manifest.json at the root marks an update package, whose application files sit
                // under app/; any other zip is listed whole.
                bool isUpdate = zip.GetEntry("manifest.json") != null;
                var files = new List<string>();
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    if (string.IsNullOrEmpty(e.Name)) continue; // dossier
                    string name = e.FullName.Replace('\\', '/');
                    if (isUpdate)
                    {
                        // In an update package, manifest.json, scripts/ and anything else outside
                        // app/ are skipped, and "app/bin/x.dll" is listed as "bin/x.dll".
                        if (!name.StartsWith("app/", StringComparison.OrdinalIgnoreCase)) continue;
                        name = name.Substring("app/".Length);
                    }
                    if (!PackageBuilder.IsExcluded(name)) files.Add(name);
                }
                return files;
            }
        }
    }
}
