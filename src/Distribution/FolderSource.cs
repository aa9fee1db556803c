/*
 * Serves update files from a local or network folder. Each relative path is mapped under a fixed
 * root, and any path that lands outside it is refused. Files are read whole or copied to a
 * destination through a .part file.
 */
using System;
using System.IO;

namespace PrestaConnect.Updater.Distribution
{
    /// <summary>Dossier local (d'un partage reseau) comme source de mise a jour. Regroupe une liste de fichiers ; <paramref name="relativePath"/> est relatif a la racine.</summary>
    public class FolderSource : IUpdateSource
    {
        private readonly string _root;

        public FolderSource(string root)
        {
            _root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Directory.Exists(_root))
                throw new DirectoryNotFoundException("Dossier de mises a jour introuvable : " + _root);
        }

        public string Description { get { return _root; } }

        private string Resolve(string rel)
        {
            // Forward slashes become the platform separator and GetFullPath collapses "..", so
            // "../x" resolves beside the root and is rejected.
            string full = Path.GetFullPath(Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(_root, StringComparison.OrdinalIgnoreCase))   // jamais hors de la source
                throw new InvalidDataException("Chemin hors de la source : " + rel);
            return full;
        }

        public bool Exists(string rel) { return File.Exists(Resolve(rel)); }

        public byte[] ReadAll(string rel)
        {
            string p = Resolve(rel);
            if (!File.Exists(p)) throw new FileNotFoundException("Introuvable dans la source : " + rel);
            return File.ReadAllBytes(p);
        }

        public void Download(string rel, string dest, Action<long, long> progress)
        {
            string src = Resolve(rel);
            if (!File.Exists(src)) throw new FileNotFoundException("Introuvable dans la source : " + rel);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dest)));
            // The copy goes to dest plus ".part" and is renamed to dest only once complete, so an
            // interrupted copy never leaves a partly written file under dest's name.
            string tmp = dest + ".part";
            long total = new FileInfo(src).Length, done = 0;
            using (var i = File.OpenRead(src)) using (var o = File.Create(tmp))
            {
                byte[] buffer = new byte[81920];
                int n;
                while ((n = i.Read(buffer, 0, buffer.Length)) > 0)
                {
                    o.Write(buffer, 0, n);
                    done += n;
                    // The total is the source file's length, so done reaches total at the end.
                    if (progress != null) progress(done, total);
                }
            }
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
        }
    }
}
