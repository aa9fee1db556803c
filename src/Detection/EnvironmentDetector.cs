/*
 * Works out which business-object (COM) variant and which shop variant are in use on this machine,
 * and returns them in a DetectedEnvironment. Anything it cannot resolve stays null, and the reason
 * goes into the matching Detail text. Detect runs DetectSage and DetectPrestaShop, each in its own
 * try, so a failure fills only its own detail. DetectSage merges the versions registered under the
 * COM type library with the version of the file behind the active ProgID, keeps the highest
 * through PickLatest and maps its major number through SageByMajor. DetectPrestaShop takes the
 * connection string and table prefix from InstallInfo settings, then reads the version rows
 * through a MySql.Data.dll loaded by reflection from the install folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PrestaConnect.Updater.Manifest;

namespace PrestaConnect.Updater.Detection
{
    /// <summary>
    /// Configuration detectee sur le poste : variantes Sage et PrestaShop. Une valeur <c>null</c>
    /// signifie non determine.
    /// </summary>
    public class DetectedEnvironment
    {
#region Properties
        /// <summary>
        /// Stays null until SageByMajor maps the highest business-object version found; it is set
        /// together with SageInterop.
        /// </summary>
        public int? Sage { get; set; }                  // VariantID Sage, ex. 27
        /// <summary>
        /// Filled only when a variant was found for that version, so it stays null even when
        /// versions were seen but their family is unknown.
        /// </summary>
        public string SageInterop { get; set; }         // version d'objets metiers detectee, ex. "18.11"
        public string SageDetail { get; set; }          // ce qui a ete constate
        public int? PrestaShop { get; set; }            // VariantID PrestaShop, ex. 170 (1.7.0), 172 (1.7.2)...
        public string PrestaShopDetail { get; set; }    // ce qui a ete constate
        /// <summary>Autres versions d'objets metiers presentes, hors la plus haute qui est retenue.</summary>
        public List<string> SageCandidates { get; set; } = new List<string>();

        #endregion
    }

    /// <summary>
    /// Detection de l'environnement : variante Sage et variante PrestaShop de l'installation.
    /// Sage : versions d'objets metiers enregistrees et classe COM active ; PrestaShop : version lue
    /// en base (PS_VERSION_DB, a defaut PS_INSTALL_VERSION). Ce qui n'est pas determine reste null.
    /// </summary>
    public static class EnvironmentDetector
    {
        #region Fields
        /// <summary>Version majeure des objets metiers Sage -> famille de variante.</summary>
        private static readonly Dictionary<int, int> SageByMajor = new Dictionary<int, int>
        {
            { 2, 20 },  { 3, 21 },  { 5, 22 },  { 6, 23 },  { 7, 24 },
            { 8, 25 }, { 9, 26 }, { 10, 27 }, { 11, 28 }, { 12, 29 },
        };
        /// <summary>TypeLib et ProgID des objets metiers Sage 100c.</summary>
        private const string SageTypeLibGuid = "{8B42EFD1-11DE-4AF5-8F95-2901702D7A46}";
        /// <summary>
        /// Tried in this order by FindComServerFile; the first ProgID whose registered server file
        /// exists wins.
        /// </summary>
        private static readonly string[] SageProgIds = { "Objets100c.BSCPTAApplication100c", "Objets100c.BSCIALApplication100c", "Objets100c.BSCPTAApplication100c.1" };
        #endregion
        
        #region Methods

        /// <summary>Variante Sage d'une version d'objets metiers (null si inconnue).</summary>
        public static int? SageVariantFromVersion(string version)
        {
            Version v;
            if (!TryParseVersion(version, out v)) return null;
            int id;
            return SageByMajor.TryGetValue(v.Major, out id) ? (int?)id : null;
        }

        /// <summary>Variante PrestaShop d'une version PrestaShop (null si non reconnue).</summary>
        public static int? PrestaShopVariantFromVersion(string version)
        {
            Version v;
            if (!TryParseVersion(version, out v)) return null;
            // Checked before the 1.x cases; build and revision are ignored from major 8 on.
            if (v.Major >= 8) return v.Major * 10 + v.Minor;   // 8.0 -> 80, 9.0 -> 90, 10.1 -> 101
            if (v.Major == 1 && v.Minor == 7) return 170 + v.Build;
            if (v.Major == 1 && v.Minor == 6) return v.Build == 0 ? (v.Revision == 9 ? 1609 : 160) : (160 + v.Build);
            if (v.Major == 1 && v.Minor == 5) return 15;   // mono-variante 1.5.x
            // Majors 2 to 7 and other 1.x minors are not recognised.
            return null;
        }

        private static bool TryParseVersion(string text, out Version v)
        {
            v = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            Match m = Regex.Match(text.Trim(), @"^\d+(\.\d+){0,3}");
            if (!m.Success) return false;
            string[] parts = m.Value.Split('.');
            string[] full = parts.Concat(Enumerable.Repeat("0", 4 - parts.Length)).ToArray();
            // A part too large for an Int32 makes TryParse fail, and the method returns false.
            return Version.TryParse(string.Join(".", full), out v);
        }

        #endregion

        #region Members

        /// <summary>
        /// Detecte les variantes Sage et PrestaShop ; une erreur de lecture est notee dans le detail
        /// correspondant. Le resultat est journalise si <paramref name="log"/> est fourni.
        /// </summary>
        public static DetectedEnvironment Detect(InstallInfo install, Action<string> log)
        {
            var env = new DetectedEnvironment();
            // Each detection has its own try, so a failure in one still lets the other run.
            // GetBaseException keeps the innermost message, for example the database error under
            // reflection wrappers.
            try { DetectSage(env); }
            catch (Exception ex) { env.SageDetail = "lecture impossible : " + ex.GetBaseException().Message; }
            try { DetectPrestaShop(install, env); }
            catch (Exception ex) { env.PrestaShopDetail = "lecture impossible : " + ex.GetBaseException().Message; }
            if (log != null)
            {
                // The business-object line is built inline rather than through Describe so that it
                // can also show the retained interop version.
                log("Environnement detecte - Sage : " + (env.Sage.HasValue ? "variante " + env.Sage + " (interop " + env.SageInterop + ")" : "non determine") + (string.IsNullOrEmpty(env.SageDetail) ? "" : " (" + env.SageDetail + ")"));
                log("Environnement detecte - PrestaShop : " + Describe(env.PrestaShop, env.PrestaShopDetail));
            }
            return env;
        }

        /// <summary>Libelle d'une variante et de son detail.</summary>
        private static string Describe(int? variant, string detail)
        {
            // A null variant gives "non determine", and an empty detail adds no parentheses.
            return (variant.HasValue ? "variante " + variant : "non determine") + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")");
        }

        /// <summary>
        /// Versions d'objets metiers enregistrees (TypeLib Sage, vues 32 et 64 bits), de la plus
        /// ancienne a la plus recente. La cle est lue en hexadecimal ; le libelle de la TypeLib, s'il
        /// porte la meme version majeure, donne la notation decimale.
        /// </summary>
        public static List<string> RegisteredSageInterops()
        {
            // A set, so a version registered in both the 32- and 64-bit views is listed once.
            var found = new HashSet<string>();
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
                try
                {
                    // Opening the same path under each view reaches both the native and the 32-bit
                    // redirected registrations on a 64-bit system.
                    using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view), tlib = hive.OpenSubKey(@"SOFTWARE\Classes\TypeLib\" + SageTypeLibGuid))
                    {
                        // continue inside the using still disposes both keys before moving on to
                        // the next view.
                        if (tlib == null) continue;
                        foreach (string ver in tlib.GetSubKeyNames())
                        {
                            // Subkey names that are not two hex numbers joined by a dot are
                            // skipped.
                            string interop = HexVersionToInterop(ver);
                            if (interop == null) continue;
                            // Le libelle de la TypeLib donne la version en decimal quand la majeure concorde.
                            using (RegistryKey k = tlib.OpenSubKey(ver))
                            {
                                string label = k == null ? null : k.GetValue(null) as string;
                                if (label == null) label = "";
                                Match labelVersion = Regex.Match(label, @"(\d+)\.(\d+)");
                                string decimalInterop = labelVersion.Success ? Variant.NormalizeInterop(labelVersion.Value) : null;
                                // Only the major numbers are compared. Key "12.13" gives "18.19";
                                // a label holding "18.19" then replaces it with what
                                // Variant.NormalizeInterop returns, while a label with another
                                // major leaves the hex-derived value.
                                if (decimalInterop != null && decimalInterop.Split('.')[0] == interop.Split('.')[0])
                                    interop = decimalInterop;
                            }
                            found.Add(interop);
                        }
                    }
                }
                catch { /* vue ou base COM inaccessible */ }
            // Sorted as versions, not as text, so "9.0" comes before "18.19".
            return found.OrderBy(v => Version.Parse(v)).ToList();
        }

        /// <summary>Cle de TypeLib en hexadecimal ("12.13") -> version decimale ("18.19") ; null si le format ne convient pas.</summary>
        public static string HexVersionToInterop(string key)
        {
            // A null key is treated as empty and rejected; both parts are read as hex, so "a.0"
            // gives "10.0" and "12.13" gives "18.19".
            Match m = Regex.Match(key ?? "", @"^([0-9a-fA-F]+)\.([0-9a-fA-F]+)$");
            if (!m.Success) return null;
            return Convert.ToInt32(m.Groups[1].Value, 16) + "." + Convert.ToInt32(m.Groups[2].Value, 16);
        }

        /// <summary>Plus haute version normalisee de la liste (null si aucune n'est lisible).</summary>
        public static string PickLatest(IEnumerable<string> versions)
        {
            // Entries whose normalized form is null or not a valid Version are ignored; a null
            // list behaves as empty.
            Version best = null;
            string bestText = null;
            foreach (string raw in versions ?? new string[0])
            {
                string text = Variant.NormalizeInterop(raw);
                Version v;
                if (text == null || !Version.TryParse(text, out v))
                    continue;
                // The comparison is strict, so among equal versions the first one seen is kept.
                // The returned text is the normalized form, not the raw entry.
                if (best == null || v > best)
                {
                    best = v;
                    bestText = text;
                }
            }
            return bestText;
        }

        /// <summary>Detecte la variante Sage du poste.</summary>
        private static void DetectSage(DetectedEnvironment env)
        {
            // Copied into a new list because the active COM file's version may be appended below.
            var found = new List<string>(RegisteredSageInterops());   // versions d'objets metiers enregistrees
            string comDetail = null;  // fichier et version de la classe COM active
            string dll = FindComServerFile();
            if (dll != null)
            {
                // ProductVersion is preferred; FileVersion is used when the file has none.
                string fv = FileVersionInfo.GetVersionInfo(dll).ProductVersion ?? FileVersionInfo.GetVersionInfo(dll).FileVersion;
                string fromDll = Variant.NormalizeInterop(fv);
                comDetail = "classe COM active : " + Path.GetFileName(dll) + " " + fv;
                // Added only when not already registered, so the same version is not counted
                // twice.
                if (fromDll != null && !found.Contains(fromDll)) found.Add(fromDll);
            }
            string latest = PickLatest(found);
            if (latest != null)
            {
                // Every version except the retained one, in ascending version order, for the
                // detail text and SageCandidates.
                List<string> others = found.Where(v => v != latest).OrderBy(v => Version.Parse(v)).ToList();
                env.SageCandidates = others;
                env.SageDetail = "plus haute version d'objets metiers presente : " + latest + (others.Count > 0 ? " (aussi presentes : " + string.Join(", ", others) + ")" : "") + (comDetail == null ? "" : " ; " + comDetail);
                // A version whose major is not in SageByMajor leaves Sage and SageInterop null,
                // and the detail says so.
                int? variant = SageVariantFromVersion(latest);
                if (variant == null) env.SageDetail = env.SageDetail + " ; famille inconnue de PrestaConnect, aucune variante";
                else { env.SageInterop = latest; env.Sage = variant; }
                return;
            }
            // Reached only when no version at all could be read. The executable's version is
            // reported in the detail but never sets a variant.
            string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Sage", "Gestion commerciale 100c", "gecomaes.exe");
            string exeHint = File.Exists(exe) ? "gestion commerciale installee en version " + FileVersionInfo.GetVersionInfo(exe).ProductVersion + " (indicatif, non retenu)" : null;
            env.SageDetail = "objets metiers (COM) non enregistres sur ce poste" + (exeHint == null ? "" : " ; " + exeHint);
        }

        /// <summary>
        /// Fichier serveur COM Sage actuellement actif : ProgID -> CLSID -> InprocServer32
        /// dans HKLM SOFTWARE\Classes (vues 32 et 64 bits).
        /// </summary>
        private static string FindComServerFile()
        {
            // The outer loop runs over ProgIDs and the inner loop over views, so for each ProgID
            // the 32-bit view is checked before the 64-bit one.
            foreach (string progId in SageProgIds)
            {
                foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
                {
                    try
                    {
                        using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                        {
                            using (RegistryKey pk = hive.OpenSubKey(@"SOFTWARE\Classes\" + progId + @"\CLSID"))
                            {
                                string guid = pk == null ? null : pk.GetValue(null) as string;
                                // continue leaves the using blocks, disposing the keys, and moves
                                // on to the next view.
                                if (string.IsNullOrEmpty(guid)) continue;
                                using (RegistryKey ck = hive.OpenSubKey(@"SOFTWARE\Classes\CLSID\" + guid + @"\InprocServer32"))
                                {
                                    string file = ck == null ? null : ck.GetValue(null) as string;
                                    // Registered paths may be quoted or hold environment
                                    // variables; both are resolved before checking that the file
                                    // exists.
                                    if (!string.IsNullOrEmpty(file)) file = Environment.ExpandEnvironmentVariables(file.Trim('"'));
                                    if (!string.IsNullOrEmpty(file) && File.Exists(file)) return file;
                                }
                            }
                        }
                    }
                    catch { /* vue ou cle inaccessible */ }
                }
            }
            // No ProgID led to an existing file in either view.
            return null;
        }

        /// <summary>Lit la version PrestaShop dans la base configuree.</summary>
        private static void DetectPrestaShop(InstallInfo install, DetectedEnvironment env)
        {
            // Each ReadSetting call reloads the .config file. The checks below stop at the first
            // missing or unusable setting, leaving PrestaShop null with a reason.
            string cs = install.ReadSetting("PRESTASHOPConnectionString");
            if (string.IsNullOrWhiteSpace(cs))
            {
                env.PrestaShopDetail = "connexion MySQL PrestaShop non renseignee dans la configuration";
                return;
            }
            string security = install.ReadSetting("MySQLSecurityMode");
            // Any security mode containing "ssh", in any case, stops here, since only a direct
            // connection is opened below.
            if (!string.IsNullOrEmpty(security) && security.IndexOf("ssh", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                env.PrestaShopDetail = "base PrestaShop jointe par tunnel SSH : version non lisible par l'Updater, a saisir a la main";
                return;
            }
            // A missing prefix setting falls back to "ps_".
            string prefix = install.ReadSetting("Prestashop_Prefix") ?? "ps_";
            // The prefix is concatenated into the SQL table name, so only letters, digits and
            // underscores are accepted, up to 32 of them; an empty prefix passes.
            if (!Regex.IsMatch(prefix, @"^[A-Za-z0-9_]{0,32}$"))
            {
                env.PrestaShopDetail = "prefixe de tables PrestaShop invalide dans la configuration";
                return;
            }
            string[] psVersions = ReadPsVersionsFromDatabase(install.InstallDir, cs, prefix);
            string operational = psVersions[0];
            string installed = psVersions[1];
            // PS_VERSION_DB wins when present; PS_INSTALL_VERSION is only a fallback.
            string version = !string.IsNullOrEmpty(operational) ? operational : installed;
            // Thrown rather than recorded, so Detect turns it into a "lecture impossible" detail.
            if (string.IsNullOrEmpty(version))
                throw new InvalidDataException("ni PS_VERSION_DB ni PS_INSTALL_VERSION dans la table " + prefix + "configuration");
            // An unrecognised version leaves PrestaShop null, and the detail ends with ", version
            // non reconnue".
            env.PrestaShop = PrestaShopVariantFromVersion(version);
            env.PrestaShopDetail = "base PrestaShop : " +
                (!string.IsNullOrEmpty(operational) ? "PS_VERSION_DB " + operational : "PS_VERSION_DB absent, repli sur PS_INSTALL_VERSION " + installed) +
                (!string.IsNullOrEmpty(operational) && !string.IsNullOrEmpty(installed) && installed != operational ? " (installation d'origine : " + installed + ")" : "") +
                (env.PrestaShop == null ? ", version non reconnue" : "");
        }

        /// <summary>
        /// Lit PS_VERSION_DB puis PS_INSTALL_VERSION via le MySql.Data.dll livre dans l'installation,
        /// charge par reflexion dans le domaine courant ; ses dependances sont resolues depuis le
        /// dossier d'installation.
        /// </summary>
        private static string[] ReadPsVersionsFromDatabase(string installDir, string connectionString, string prefix)
        {
            string dll = Path.Combine(installDir, "MySql.Data.dll");
            // Thrown before the resolver is attached; Detect records it in the detail.
            if (!File.Exists(dll)) throw new FileNotFoundException("MySql.Data.dll introuvable dans " + installDir);
            // Dependencies are looked up by simple name in the install folder and also loaded from
            // bytes; the handler returns null when the file is absent.
            ResolveEventHandler resolver = (s, e) =>
            {
                string candidate = Path.Combine(installDir, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(candidate) ? Assembly.Load(File.ReadAllBytes(candidate)) : null;
            };
            // Attached only for the load and the query; the finally removes it so the handler does
            // not stay on the process-wide AppDomain.
            AppDomain.CurrentDomain.AssemblyResolve += resolver;
            try
            {
                // Loading from bytes keeps the DLL file unlocked; throwOnError true turns a
                // missing type into an exception.
                Type connType = Assembly.Load(File.ReadAllBytes(dll)).GetType("MySql.Data.MySqlClient.MySqlConnection", true);
                // A timeout already in the connection string is kept; otherwise 8 seconds is
                // appended, so "server=h;uid=u;" becomes "server=h;uid=u;Connection Timeout=8".
                string cs = Regex.IsMatch(connectionString, @"(Connection ?Timeout|Connect ?Timeout)\s*=", RegexOptions.IgnoreCase)
                    ? connectionString
                    : connectionString.TrimEnd(';') + ";Connection Timeout=8";
                using (IDisposable conn = (IDisposable)Activator.CreateInstance(connType, cs))
                {
                    // Open and the other members are invoked by reflection, so their failures
                    // arrive wrapped in TargetInvocationException; the catch below rethrows the
                    // inner exception.
                    connType.GetMethod("Open").Invoke(conn, null);
                    object cmd = connType.GetMethod("CreateCommand").Invoke(conn, null);
                    try
                    {
                        cmd.GetType().GetProperty("CommandText").SetValue(cmd,
                            "SELECT name, value FROM `" + prefix + "configuration` WHERE name IN ('PS_VERSION_DB', 'PS_INSTALL_VERSION')", null);
                        // A 10-second command timeout, separate from the 8-second connection
                        // timeout.
                        cmd.GetType().GetProperty("CommandTimeout").SetValue(cmd, 10, null);
                        // Index 0 holds PS_VERSION_DB and index 1 PS_INSTALL_VERSION; either stays
                        // null when no row gives it a non-empty value.
                        var found = new string[2];
                        // Type.EmptyTypes selects the parameterless ExecuteReader overload.
                        using (IDataReader reader = (IDataReader)cmd.GetType().GetMethod("ExecuteReader", Type.EmptyTypes).Invoke(cmd, null))
                        {
                            while (reader.Read())
                            {
                                string name = reader.IsDBNull(0) ? null : reader.GetValue(0).ToString();
                                string value = reader.IsDBNull(1) ? null : reader.GetValue(1).ToString().Trim();
                                if (string.IsNullOrEmpty(value)) continue;
                                // When a name appears in several rows, its first non-empty value
                                // is kept.
                                if (name == "PS_VERSION_DB" && found[0] == null) found[0] = value;
                                else if (name == "PS_INSTALL_VERSION" && found[1] == null) found[1] = value;
                            }
                        }
                        return found;
                    }
                    finally { (cmd as IDisposable)?.Dispose(); }
                }
            }
            catch (TargetInvocationException tie) { throw tie.InnerException ?? tie; }
            finally { AppDomain.CurrentDomain.AssemblyResolve -= resolver; }
        }
        #endregion
    }
}
