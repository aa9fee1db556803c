using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace PrestaConnect.Updater.Apply
{
    public static class BackupService
    {
        /// <summary>
        /// The backup folder sits beside the install rather than inside it, so a backup never
        /// archives earlier backups. For example, C:\App\ gives C:\App_backups.
        /// </summary>
        public static string DefaultBackupDir(string installDir) => Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar) + "_backups";

        /// <summary>
        /// Accepts either separator and a leading one. Matches anything under Updater\, or a
        /// top-level file whose name starts with PrestaConnectUpdater; such files are never
        /// archived nor restored.
        /// </summary>
        public static bool IsUpdaterOwnFile(string rel)
        {
            var r = rel.Replace('/', '\\').TrimStart('\\');
            if (r.StartsWith("Updater\\", StringComparison.OrdinalIgnoreCase)) return true;
            return r.IndexOf('\\') < 0 && r.StartsWith("PrestaConnectUpdater", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// rel comes from disk paths here, so it uses backslashes. Logs are left out of the backup
        /// only, so Restore never sees them.
        /// </summary>
        private static bool Skipped(string rel) =>
            rel.StartsWith("Logs\\", StringComparison.OrdinalIgnoreCase) || IsUpdaterOwnFile(rel);

        /// <summary>Archive la version actuelle. Nom = horodatage + version (suffixe _2, _3... si le nom existe deja).</summary>
        public static string Create(string installDir, string backupDir, string version)
        {
            Directory.CreateDirectory(backupDir);
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_v" + version;
            var zip = Path.Combine(backupDir, stamp + ".zip");
            // The suffix starts at 2. A second backup of the same version in the same second
            // becomes <stamp>_v<version>_2.zip.
            for (int i = 2; File.Exists(zip); i++) zip = Path.Combine(backupDir, stamp + "_" + i + ".zip");

            // The trailing separator makes Substring yield a relative path without a leading
            // separator.
            var root = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (var f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    var rel = f.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '\\');
                    if (Skipped(rel)) continue;
                    z.CreateEntryFromFile(f, rel.Replace('\\', '/'), CompressionLevel.Optimal);
                }
            }
            return zip;
        }

        /// <summary>
        /// Restaure un backup (fichiers propres a l'updater exclus).
        /// Un fichier verrouille ou protege n'interrompt PAS la restauration des autres : chaque echec
        /// est collecte et signale a la fin (l'appelant sait alors quoi verifier, au lieu de ne rien savoir).
        /// </summary>
        public static void Restore(string backupZip, string installDir)
        {
            var root = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var failed = new List<string>();
            using (var z = ZipFile.OpenRead(backupZip))
            {
                foreach (var e in z.Entries)
                {
                    if (string.IsNullOrEmpty(e.Name) || IsUpdaterOwnFile(e.FullName)) continue;
                    // An entry whose resolved path falls outside the install folder (for example
                    // via "..") is skipped, not extracted.
                    var dest = Path.GetFullPath(Path.Combine(root, e.FullName.Replace('/', '\\')));
                    if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;

                    try
                    {
                        // Un fichier deja identique n'est pas reecrit : s'il est verrouille, ce n'est pas un echec.
                        if (File.Exists(dest) && IsIdentical(e, dest)) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        e.ExtractToFile(dest, true);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        failed.Add(e.FullName + " (" + ex.Message + ")");
                    }
                }
            }
            // The count covers every failure, but the message lists only the first 8.
            if (failed.Count > 0)
                throw new IOException(failed.Count + " fichier(s) n'ont pas pu etre restaures (tous les autres l'ont ete) : " +
                                      string.Join(" ; ", failed.Take(8)));
        }

        /// <summary>Vrai si le fichier sur disque est strictement identique a l'entree du backup (taille + contenu).</summary>
        private static bool IsIdentical(ZipArchiveEntry e, string path)
        {
            try
            {
                // Comparing sizes first avoids reading the content when the lengths already
                // differ.
                if (new FileInfo(path).Length != e.Length) return false;
                using (var a = e.Open())
                using (var b = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    var ba = new byte[81920]; var bb = new byte[81920];
                    while (true)
                    {
                        int ra = ReadFull(a, ba), rb = ReadFull(b, bb);
                        if (ra != rb) return false;
                        if (ra == 0) return true;
                        for (int i = 0; i < ra; i++) if (ba[i] != bb[i]) return false;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked. Filling the whole buffer keeps both
        /// streams aligned chunk for chunk. It returns less than the buffer size only at end of
        /// stream.
        /// </summary>
        private static int ReadFull(Stream s, byte[] buf)
        {
            int n = 0;
            while (n < buf.Length) { int r = s.Read(buf, n, buf.Length - n); if (r == 0) break; n += r; }
            return n;
        }
    }
}
