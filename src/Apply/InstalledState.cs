using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using PrestaConnect.Updater.Manifest;

namespace PrestaConnect.Updater.Apply
{
    /// <summary>
    /// Manifeste de la version reellement installee (installed-manifest.json, dans .updater/ sous le dossier d'installation).
    /// Sert a DETECTER les fichiers obsoletes, qui sans cela resteraient sur les sites d'une version a l'autre.
    /// </summary>
    public static class InstalledState
    {
        public const string FolderName = ".updater";
        public const string FileName = "installed-manifest.json";

        /// <summary>
        /// For example, C:\App gives C:\App\.updater\installed-manifest.json.
        /// </summary>
        public static string PathOf(string installDir) => Path.Combine(installDir, FolderName, FileName);

        public static ReleaseManifest Read(string installDir)
        {
            var p = PathOf(installDir);
            if (!File.Exists(p)) return null;
            // An unreadable or invalid file is treated like a missing one, so only the new
            // manifest's lists yield candidates.
            try { return ReleaseManifest.FromJson(File.ReadAllText(p)); } catch { return null; }
        }

        public static void Write(string installDir, ReleaseManifest m)
        {
            var p = PathOf(installDir);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            // UTF-8 without a BOM.
            File.WriteAllText(p, m.ToJson(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Fichiers a supprimer = fichiers de l'installe precedent, RemovedFiles et PreviouslyShippedFiles du manifeste
        /// neuf, absents de ce manifeste neuf, filtres par IsSafeToDelete.
        /// </summary>
        public static List<string> ObsoleteFiles(ReleaseManifest previous, ReleaseManifest next)
        {
            // After Norm, the comparison ignores case, so "Bin\A.dll" and "bin/a.dll" are the same
            // file.
            var keep = new HashSet<string>(next.Files.Select(f => Norm(f.Path)), System.StringComparer.OrdinalIgnoreCase);
            var candidates = new List<string>();
            if (previous != null)
                candidates.AddRange(previous.Files.Select(f => Norm(f.Path)).Where(p => !keep.Contains(p)));
            if (next.RemovedFiles != null)
                candidates.AddRange(next.RemovedFiles.Select(Norm).Where(p => !keep.Contains(p)));
            if (next.PreviouslyShippedFiles != null)
                candidates.AddRange(next.PreviouslyShippedFiles.Select(Norm).Where(p => !keep.Contains(p)));
            // Distinct merges duplicates across the three sources. The guard applies last, so
            // every source passes through it.
            return candidates.Distinct(System.StringComparer.OrdinalIgnoreCase).Where(IsSafeToDelete).ToList();
        }

        /// <summary>
        /// For example, "\bin\x.dll" becomes "bin/x.dll".
        /// </summary>
        private static string Norm(string p) => p.Replace('\\', '/').TrimStart('/');

        /// <summary>
        /// Garde-fou : jamais de chemin vide, rooted ou hors dossier, jamais de fichier .config, ni rien sous Logs/ ou .updater/.
        /// </summary>
        public static bool IsSafeToDelete(string rel)
        {
            var p = Norm(rel);
            // Contains("..") also rejects names such as "a..b.txt".
            if (p.Length == 0 || p.Contains("..") || Path.IsPathRooted(p)) return false;    // jamais de traversee hors dossier
            if (p.EndsWith(".config", System.StringComparison.OrdinalIgnoreCase)) return false;
            if (p.StartsWith("Logs/", System.StringComparison.OrdinalIgnoreCase)) return false;
            if (p.StartsWith(".updater/", System.StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }
    }
}
