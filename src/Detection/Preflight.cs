/*
 * Runs a read-only diagnosis of an installation folder before an update. Run reads the install
 * description and then calls the install, process, disk and database checks in that order. Each
 * check appends CheckResult entries to Checks instead of throwing, and a Blocking entry does not
 * stop the later checks, so a single run lists every problem. CheckDatabase also fills
 * SchemaTableExists and AppliedScripts for the caller. CanProceed and ToReport are both computed
 * from the accumulated Checks, so they only make sense after Run has returned.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using PrestaConnect.Updater.Manifest;

namespace PrestaConnect.Updater.Detection
{
    /// <summary>
    /// One line of the diagnosis: a short label, its severity and a readable detail that ToReport
    /// prints as is.
    /// </summary>
    public class CheckResult
    {
        public string Name { get; set; }
        public CheckLevel Level { get; set; }
        public string Detail { get; set; }
    }

    public class Preflight
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Called with flags 0, which asks for a Win32-style path. The size argument goes in as the
        /// buffer capacity in characters and comes back as the length written.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

        /// <summary>
        /// Opened with no access rights, only to obtain a handle that GetFinalPathNameByHandle can
        /// resolve.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr security,
            uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetFinalPathNameByHandle(IntPtr file, StringBuilder path, uint size, uint flags);

        public List<CheckResult> Checks { get; } = new List<CheckResult>();
        public InstallInfo Install { get; private set; }
        /// <summary>
        /// Set only by CheckDatabase. It stays false when the connection fails, so false on its own
        /// does not prove that the table is missing.
        /// </summary>
        public bool SchemaTableExists { get; private set; }
        public List<string> AppliedScripts { get; } = new List<string>();

        /// <summary>
        /// Only a Blocking entry prevents the update; Warning entries never do. CheckInstall always
        /// adds at least one entry, so the list is never empty after Run.
        /// </summary>
        public bool CanProceed => Checks.All(c => c.Level != CheckLevel.Blocking);

        /// <summary>
        /// Diagnostic complet : rien n'est modifie. Duree de connexion DB bornee a 10 s.
        /// </summary>
        public static Preflight Run(string installDir, long requiredFreeBytes = 500L * 1024 * 1024)
        {
            var p = new Preflight { Install = InstallInfo.Read(installDir) };
            // No check depends on another check's outcome. Even when the executable is missing,
            // the process, disk and database checks still run and report.
            p.CheckInstall();
            p.CheckRunningProcess();
            p.CheckDisk(requiredFreeBytes);
            p.CheckDatabase();
            return p;
        }

        private void Add(string name, CheckLevel level, string detail) =>
            Checks.Add(new CheckResult { Name = name, Level = level, Detail = detail });

        private void CheckInstall()
        {
            if (!Install.ExeFound)
            {
                // Returning here skips the variant check, which leaves a single Installation
                // entry.
                Add("Installation", CheckLevel.Blocking, $"PRESTACONNECT.exe introuvable dans {Install.InstallDir}");
                return;
            }
            Add("Installation", CheckLevel.Ok, $"Version {Install.AppVersion}");

            // A null variant means InstallInfo could not read it. Its collected Warnings are
            // joined into the detail to say why.
            if (Install.SageVariant == null || Install.PrestaShopVariant == null)
                Add("Variante", CheckLevel.Blocking, "Variante Sage/PrestaShop illisible : " + string.Join(" ; ", Install.Warnings));
            else
                Add("Variante", CheckLevel.Ok, Manifest.Variant.Describe(Install.SageVariant.Value, Install.SageInterop, Install.PrestaShopVariant.Value));
        }

        private void CheckRunningProcess()
        {
            // The trailing separator keeps "C:\App" from matching a process under "C:\App2\".
            string installFull = CanonicalPath(Path.GetFullPath(Install.InstallDir)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Processes fall into three groups: those running from this folder, those whose image
            // path could not be read, and those running from elsewhere.
            var own = new List<string>();
            int unknown = 0, otherInstall = 0;
            foreach (var name in new[] { "PRESTACONNECT", "PRESTACONNECT_CONFIG" })
            foreach (var proc in Process.GetProcessesByName(name))
            {
                string image = ProcessImagePath(proc);
                if (image != null) image = CanonicalPath(image);
                // A null path counts as unknown, not as foreign, because it cannot be ruled out
                // that the process belongs to this install.
                if (image == null) unknown++;
                else if (image.StartsWith(installFull, StringComparison.OrdinalIgnoreCase))
                    own.Add($"{name} (processus {proc.Id})");
                else otherInstall++;
            }
            // Own instances take precedence in the message. Unknown instances also block.
            // Instances of other installs only add a note to the Ok line.
            if (own.Count > 0)
                Add("Processus", CheckLevel.Blocking, $"{own.Count} instance(s) de cette installation en cours d'execution : {string.Join(", ", own)} (a fermer avant mise a jour).");
            else if (unknown > 0)
                Add("Processus", CheckLevel.Blocking, $"{unknown} instance(s) de PRESTACONNECT dont l'emplacement n'a pas pu etre lu (autre session ou droits insuffisants) : fermer PRESTACONNECT avant mise a jour.");
            else
                Add("Processus", CheckLevel.Ok, "Aucune instance de cette installation en cours." +
                    (otherInstall > 0 ? $" ({otherInstall} instance(s) d'une autre installation ouverte(s), non concernee(s))" : ""));
        }

        /// <summary>
        /// Chemin physique reel du fichier, en suivant les points d'analyse (liens
        /// symboliques, jonctions), pour comparer les chemins des processus a celui de
        /// l'installation.
        /// </summary>
        private static string CanonicalPath(string path)
        {
            // 7 shares read, write and delete. 3 opens only an existing file. Backup semantics is
            // needed so that CreateFile also accepts a directory, since the install folder goes
            // through this method too.
            const uint shareAll = 7u, openExisting = 3u, backupSemantics = 0x02000000u;
            IntPtr handle = CreateFile(path, 0, shareAll, IntPtr.Zero, openExisting, backupSemantics, IntPtr.Zero);
            if (handle == new IntPtr(-1)) return path;   // inaccessible (droits) : on garde le chemin brut, pas de faux blocage
            try
            {
                var buf = new StringBuilder(1024);
                uint n = GetFinalPathNameByHandle(handle, buf, (uint)buf.Capacity, 0);
                // A return value of at least the capacity means the buffer was too small and n is
                // the required size. Zero means failure. In both cases the unresolved path is
                // kept.
                if (n == 0 || n >= buf.Capacity) return path;
                string full = buf.ToString();
                // For example, \\?\UNC\srv\share\app becomes \\srv\share\app, and \\?\D:\App
                // becomes D:\App, so both forms compare with the process image paths.
                if (full.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) return @"\\" + full.Substring(8);
                return full.StartsWith(@"\\?\", StringComparison.Ordinal) ? full.Substring(4) : full;
            }
            finally { CloseHandle(handle); }
        }

        private static string ProcessImagePath(Process p)
        {
            IntPtr h = OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, p.Id);
            if (h == IntPtr.Zero) return null;   // processus d'une autre session ou protege (droits insuffisants)
            try
            {
                // sz goes in as the buffer capacity and is overwritten with the number of
                // characters written.
                var sb = new StringBuilder(1024); int sz = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref sz) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }

        private void CheckDisk(long requiredFreeBytes)
        {
            try
            {
                // Free space is measured on the volume root of the install folder, for example
                // C:\.
                string root = Path.GetPathRoot(Path.GetFullPath(Install.InstallDir));
                long free = new DriveInfo(root).AvailableFreeSpace;
                // The default requirement is 500 MiB, which is 524288000 bytes. Megabytes are
                // shown with integer division, so 524287999 free bytes prints as 499 and blocks.
                if (free < requiredFreeBytes)
                    Add("Espace disque", CheckLevel.Blocking, $"{free / 1024 / 1024} Mo libres sur {root}, {requiredFreeBytes / 1024 / 1024} Mo requis (sauvegarde + paquet).");
                else
                    Add("Espace disque", CheckLevel.Ok, $"{free / 1024 / 1024} Mo libres sur {root}");
            }
            catch (Exception ex)
            {
                // A failure to measure does not block: it is reported as a Warning only.
                Add("Espace disque", CheckLevel.Warning, "Non verifiable : " + ex.Message);
            }
        }

        private void CheckDatabase()
        {
            // With no connection string there is nothing to try, so the database part stops here
            // with a single Blocking entry.
            if (string.IsNullOrWhiteSpace(Install.PrestaConnectConnectionString))
            {
                Add("Base PRESTACONNECT", CheckLevel.Blocking, "Chaine de connexion absente de PRESTACONNECT.exe.config.");
                return;
            }
            try
            {
                // This forces a 10-second connect timeout whatever the configured string says. A
                // stopped server therefore fails fast into the catch below.
                var cs = new SqlConnectionStringBuilder(Install.PrestaConnectConnectionString) { ConnectTimeout = 10 };
                using (var cn = new SqlConnection(cs.ConnectionString))
                {
                    cn.Open();
                    // Both calls only run SELECT statements, so the check writes nothing to the
                    // database.
                    SchemaTableExists = SchemaVersionStore.TableExists(cn);
                    AppliedScripts.AddRange(SchemaVersionStore.ReadApplied(cn));
                    Add("Base PRESTACONNECT", CheckLevel.Ok, $"{cs.DataSource} / {cs.InitialCatalog}");
                }

                // A missing table is only a warning here, because SchemaVersionStore.EnsureTable
                // creates it with IF OBJECT_ID ... IS NULL.
                if (!SchemaTableExists)
                    Add("Journal des scripts SQL", CheckLevel.Warning,
                        "Table UpdaterSchemaVersion absente : premiere execution de l'Updater (elle sera creee ; les scripts d'un paquet doivent etre idempotents).");
                else
                    Add("Journal des scripts SQL", CheckLevel.Ok, $"{AppliedScripts.Count} script(s) enregistre(s).");
            }
            catch (Exception ex)
            {
                // Any failure while opening or reading, including on the audit table, is reported
                // as Blocking.
                Add("Base PRESTACONNECT", CheckLevel.Blocking, "Connexion impossible : " + ex.Message);
            }
        }

        public string ToReport()
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== Pre-vol PrestaConnect Updater ===");
            sb.AppendLine($"Dossier : {Install.InstallDir}");
            foreach (var c in Checks)
                sb.AppendLine((c.Level == CheckLevel.Ok ? "[ OK ] " : c.Level == CheckLevel.Warning ? "[WARN] " : "[BLOQ] ") + c.Name + " : " + c.Detail);
            sb.AppendLine(CanProceed ? "=> Mise a jour possible." : "=> Mise a jour BLOQUEE : corriger les points [BLOQ].");
            return sb.ToString();
        }
    }
}
