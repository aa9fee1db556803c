using System;

namespace PrestaConnect.Updater.Distribution
{
    /// <summary>Source de mise a jour : chemins relatifs a sa racine, separateur "/".</summary>
    public interface IUpdateSource
    {
        /// <summary>Origine de la source (diagnostics).</summary>
        string Description { get; }
        bool Exists(string rel);
        byte[] ReadAll(string rel);
        /// <summary>Telecharge vers <paramref name="dest"/> ; progress recoit (octets recus, total).</summary>
        void Download(string rel, string dest, Action<long, long> progress);
    }
}
