using System;
using PrestaConnect.Updater.Manifest;
using PrestaConnect.Updater.Packaging;

namespace PrestaConnect.Updater.Distribution
{
    /// <summary>Source de paquets : dossier local/partage ou serveur HTTP(S).</summary>
    public static class UpdateSourceFactory
    {
        /// <summary>
        /// Construit la source depuis une valeur -Source : une URL http:// ou
        /// https:// donne un HTTP source, tout le reste (chemin local, UNC,
        /// file://) un dossier.
        /// </summary>
        public static IUpdateSource Create(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
                throw new ArgumentException("Source des mises a jour non renseignee.");
            if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return new HttpSource(new Uri(source));
            if (source.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                source = new Uri(source).LocalPath;
            return new FolderSource(source);
        }
    }
}
