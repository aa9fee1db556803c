/*
 * Carries the outcome of fetching an update: the chosen selection, the local package path, the
 * detected installation and environment, the requested migration target and whether a migration
 * was detected.
 */
using PrestaConnect.Updater.Detection;
using PrestaConnect.Updater.Manifest;

namespace PrestaConnect.Updater.Distribution
{
    /// <summary>Résultat d'une récupération : paquet retenu, installation détectée et migration éventuelle.</summary>
    public class FetchResult
    {
        public UpdateSelection Selection { get; set; }
        public string PackagePath { get; set; }
        public InstallInfo Install { get; set; }
        public MigrationTarget MigrateTo { get; set; }
        public bool MigrationDetected { get; set; }
        public DetectedEnvironment Detected { get; set; }
    }
}
