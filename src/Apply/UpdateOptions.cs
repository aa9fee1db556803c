using System.IO.Compression;
using PrestaConnect.Updater.Detection;
using PrestaConnect.Updater.Manifest;

namespace PrestaConnect.Updater.Apply
{
    /// <summary>Options d'une mise a jour : le package a appliquer, ses dossiers, les garde-fous.</summary>
    public class UpdateOptions
    {
        /// <summary>
        /// BackupService.DefaultBackupDir derives &lt;InstallDir&gt;_backups from this folder after
        /// removing a trailing separator.
        /// </summary>
        public string InstallDir { get; set; }
        public string PackagePath { get; set; }     // .zip deja telecharge
        public string BackupDir { get; set; }       // <InstallDir>_backups
        public bool DryRun { get; set; }
        /// <summary>Accepte un package sans statut validated (genere hors pipeline) ; le journal le signale.</summary>
        public bool AllowUnvalidated { get; set; }
        public bool AllowSameVersion { get; set; }
        /// <summary>Cible forcee par l'utilisateur.</summary>
        public MigrationTarget MigrateTo { get; set; }
    }
}
