/*
 * Runs one update from start to finish. The preflight and package checks decide whether anything
 * happens at all. A dry run only prints the plan. A real run extracts into a temporary folder,
 * backs up the installation, starts the SQL scripts, writes or merges files, deletes obsolete
 * ones, commits, and then records the new installed state. The catch block can recover only
 * because of this order: it reads how far the run got from whether backup and sql are still null.
 * The console shows what happened, and the boolean result is the only signal the caller gets.
 */
using System;
using System.IO;
using System.Linq;
using PrestaConnect.Updater.Detection;
using PrestaConnect.Updater.Packaging;

namespace PrestaConnect.Updater.Apply
{
    /// <summary>
    /// Application d'un paquet : pre-vol, verification, extraction, sauvegarde, scripts SQL dans une
    /// transaction ouverte, remplacement des fichiers, puis validation. Un echec apres la sauvegarde
    /// annule les scripts et remet les fichiers en place.
    /// </summary>
    public class UpdateEngine
    {
        /// <summary>Vrai si le paquet est applique (ou applicable, en simulation) ; faux si refus ou echec.</summary>
        public bool Run(UpdateOptions options)
        {
            var preflight = Preflight.Run(options.InstallDir);
            Console.Write(preflight.ToReport());
            // A refused preflight returns before the package is opened, so a broken installation
            // never reaches the package checks.
            if (!preflight.CanProceed) return false;
            var install = preflight.Install;

            var package = UpdatePackage.Open(options.PackagePath);
            var manifest = package.Manifest;
            var problems = package.Verify(install, options.AllowUnvalidated, options.AllowSameVersion, options.MigrateTo);
            // Warnings are printed even when the package is refused, so they appear next to the
            // problems that caused the refusal.
            foreach (var w in package.Warnings) Console.WriteLine("  AVERTISSEMENT : " + w);
            foreach (var p in problems) Console.WriteLine("  PROBLEME : " + p);
            // A single problem refuses the whole package, and nothing has been written by this
            // point.
            if (problems.Count > 0) { Console.WriteLine("=> Paquet refuse : installation inchangee."); return false; }
            // Verify only lets an unvalidated package through when AllowUnvalidated is set.
            if (!package.Sidecar.Validated) Console.WriteLine("  AVERTISSEMENT : paquet NON valide applique (--allow-unvalidated), canal " + package.Sidecar.Channel + ".");

            // The list is narrowed to paths that still exist under the installation, so the
            // dry-run listing, the deletions and the final count cover only files that are really
            // there.
            var obsolete = InstalledState.ObsoleteFiles(InstalledState.Read(options.InstallDir), manifest)
                .Where(f => File.Exists(Path.Combine(options.InstallDir, f))).ToList();
            if (options.DryRun)
            {
                Console.WriteLine("Simulation (--dry-run) : rien n'est modifie.");
                foreach (var f in manifest.Files) Console.WriteLine("  fichier ecrit : " + f.Path);
                foreach (var f in obsolete) Console.WriteLine("  fichier obsolete supprime : " + f);
                // Names are compared case-insensitively, so an applied 001_Produit.sql also hides
                // 001_produit.sql from the list of scripts to run.
                foreach (var s in manifest.Scripts.Where(s => !preflight.AppliedScripts.Contains(s.Name, StringComparer.OrdinalIgnoreCase)))
                    Console.WriteLine("  script SQL execute : " + s.Name);
                if (manifest.ReconfigurationRequired) Console.WriteLine("  REPARAMETRAGE requis : " + manifest.ReconfigurationNotes);
                Console.WriteLine("=> Paquet applicable.");
                // A dry run returns before staging, backup or SQL connection exist, so it leaves
                // no backup folder behind.
                return true;
            }

            // Each run extracts into its own folder, named with a GUID of 32 hex digits, so two
            // runs never share staging.
            string staging = Path.Combine(Path.GetTempPath(), "pc-update-" + Guid.NewGuid().ToString("N"));
            // These stay null until their step succeeds, and the catch block reads them to decide
            // between "unchanged", "rolled back" and "restored".
            string backup = null;
            SqlUpdateSession sql = null;
            try
            {
                // Every hash is checked here, before anything in the installation is touched.
                package.Extract(staging);
                // The backup is taken only after extraction has succeeded, so a corrupt package
                // fails while backup is still null and the installation is reported unchanged.
                backup = BackupService.Create(options.InstallDir, options.BackupDir ?? BackupService.DefaultBackupDir(options.InstallDir), install.AppVersion);
                Console.WriteLine("Sauvegarde : " + backup);
                // The transaction stays open while files are written, so a failing copy, merge or
                // delete can still undo the scripts.
                sql = SqlScriptRunner.Begin(install.PrestaConnectConnectionString, Path.Combine(staging, "scripts"), manifest.Scripts, Console.WriteLine);
                foreach (var f in manifest.Files)
                {
                    // Application files are read from the staging "app" folder, while the scripts
                    // were read from its "scripts" folder.
                    string src = Path.Combine(staging, "app", f.Path), dest = Path.Combine(options.InstallDir, f.Path);
                    // Manifest paths may contain subfolders that a new version adds, so the target
                    // folder is created first.
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // An existing configuration keeps the site's values: only missing entries are added.
                    if (f.Path.EndsWith(".config", StringComparison.OrdinalIgnoreCase) && File.Exists(dest))
                    {
                        // Only an existing .config is merged; every other file, including a
                        // .config the site does not have yet, is copied over whatever is already
                        // at dest.
                        var merged = ConfigMerger.Merge(dest, src);
                        if (merged.Changed) Console.WriteLine("  configuration completee : " + f.Path + " (" + string.Join(", ", merged.AddedKeys) + (merged.RuntimeReplaced ? " ; section runtime reprise" : "") + ")");
                    }
                    else File.Copy(src, dest, true);
                }
                // Obsolete files are deleted only after every new file is in place, so a failed
                // write never leaves a file both deleted and not replaced.
                foreach (var f in obsolete)
                {
                    File.Delete(Path.Combine(options.InstallDir, f));
                    Console.WriteLine("  fichier obsolete supprime : " + f);
                }
                sql.Commit();
                // The installed state is written only after the commit, so it names the new
                // version only once both files and scripts went through.
                InstalledState.Write(options.InstallDir, manifest);
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERREUR : " + ex.Message);
                // Scripts are rolled back only if the session had been started; a failure before
                // that point leaves the database untouched.
                if (sql != null) sql.Rollback();
                if (backup == null) { Console.WriteLine("=> Echec : installation inchangee."); return false; }
                // Files are restored only when a backup exists, which also covers partial copies
                // and deletions.
                BackupService.Restore(backup, options.InstallDir);
                Console.WriteLine("=> Echec : scripts SQL annules et fichiers restaures depuis " + backup + ".");
                return false;
            }
            finally { try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { } }

            // sql cannot be null here: this line is reached only when the whole try block
            // completed, and that includes the Begin call.
            Console.WriteLine("=> Mise a jour appliquee : " + install.AppVersion + " -> " + manifest.Version + " (" + manifest.Files.Count + " fichier(s), " + sql.Applied.Count + " script(s) SQL, " + obsolete.Count + " fichier(s) obsolete(s) supprime(s)).");
            if (manifest.ReconfigurationRequired) Console.WriteLine("REPARAMETRAGE requis : " + manifest.ReconfigurationNotes);
            return true;
        }
    }
}
