/*
 * Gathers what is known about an installation from PRESTACONNECT.exe and its .config file. Read
 * first checks that the executable exists, then takes its file version, the compiled variants and
 * interop version read by reflection, and the two connection strings. Problems do not throw: they
 * end up as text in Warnings, and the matching properties stay null. ReadSetting is a separate
 * on-demand lookup used by the detection code, and it reopens the .config file on each call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using PrestaConnect.Updater.Manifest;

namespace PrestaConnect.Updater.Detection
{
    /// <summary>
    /// Ce qu'on sait de l'installation : lu dans l'executable et sa configuration, pas saisi a la main.
    /// </summary>
    public class InstallInfo
    {
        #region Properties
        public string InstallDir { get; set; }
        public string ExePath { get; set; }
        public bool ExeFound { get; set; }
        public string AppVersion { get; set; }          // FileVersion du .exe
        /// <summary>
        /// Compiled into the executable and read from PRESTACONNECT.Core.UpdateVersion, not
        /// detected on the machine.
        /// </summary>
        public int? SageVariant { get; set; }           // VariantID Sage de cette installation
        public int? PrestaShopVariant { get; set; }     // VariantID PrestaShop de cette installation
        public string SageInterop { get; set; }
        /// <summary>
        /// Read-only list filled during Read; an empty list means no problem was noticed.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();

        // -- Chaines de connexion lues dans PRESTACONNECT.exe.config --
        public string PrestaConnectConnectionString { get; set; }
        /// <summary>
        /// Both strings come from the last matching add element, and they stay null when the file
        /// or the section is missing.
        /// </summary>
        public string SageConnectionString { get; set; }
        #endregion

        #region Methods
        public static InstallInfo Read(string installDir)
        {
            var info = new InstallInfo { InstallDir = installDir };
            info.ExePath = Path.Combine(installDir, "PRESTACONNECT.exe");
            info.ExeFound = File.Exists(info.ExePath);
            // Without the executable nothing else is read, so AppVersion, the variants and the
            // connection strings stay null.
            if (!info.ExeFound)
            {
                info.Warnings.Add("PRESTACONNECT.exe introuvable dans " + installDir);
                return info;
            }
            info.AppVersion = FileVersionInfo.GetVersionInfo(info.ExePath).FileVersion;
            info.ReadVariant();
            info.ReadConnectionStrings();
            return info;
        }

        #endregion

        #region Members

        private void ReadVariant()
        {
            int? sage, ps;
            string interop, err;
            // Errors come back as text, so Read never throws for an unreadable executable.
            ReadVariantFromExe(ExePath, out sage, out ps, out interop, out err);
            SageVariant = sage;
            PrestaShopVariant = ps;
            SageInterop = interop;
            if (err != null) Warnings.Add(err);
        }

        /// <summary>
        /// Lit par reflexion, dans PRESTACONNECT.exe, l'interop Sage (AssemblyMetadataAttribute "SageInterop")
        /// et les variantes compilees (PRESTACONNECT.Core.UpdateVersion). L'executable est charge en
        /// memoire, sans verrou sur le fichier.
        /// </summary>
        public static void ReadVariantFromExe(string exePath, out int? sage, out int? ps, out string interop, out string error)
        {
            sage = null; ps = null; interop = null; error = null;
            try
            {
                Assembly asm = Assembly.Load(File.ReadAllBytes(exePath));  // chargement en bytes : aucun verrou sur le fichier
                // If several SageInterop metadata attributes exist, the last one read wins.
                foreach (AssemblyMetadataAttribute meta in asm.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
                    if (meta.Key == "SageInterop") interop = Variant.NormalizeInterop(meta.Value);
                // With false, a missing type returns null instead of throwing, and this is
                // reported as a warning.
                Type t = asm.GetType("PRESTACONNECT.Core.UpdateVersion", false);
                if (t == null)
                {
                    error = "Type PRESTACONNECT.Core.UpdateVersion introuvable : version trop ancienne ?";
                    return;
                }
                sage = ReadIntField(t, "CurrentSageVersion");
                ps = ReadIntField(t, "CurrentPrestaShopVersion");
                // Interop may already be set even when a variant is missing.
                if (sage == null || ps == null)
                    error = "Variante incomplete dans " + Path.GetFileName(exePath) + " (SAGE_VERSION_xx / PRESTASHOP_VERSION_xx absents de DefineConstants pour cette configuration ?).";
            }
            catch (Exception ex)
            {
                // Any load or reflection failure is reported, and the outputs keep whatever was
                // set before it.
                error = "Lecture de la variante impossible : " + ex.GetBaseException().Message;
            }
        }

        private static int? ReadIntField(Type t, string name)
        {
            FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.Static);
            // Only a public static field declared exactly as int is accepted; any other type gives
            // null rather than a cast error.
            if (f == null || f.FieldType != typeof(int)) return null;
            return (int)f.GetValue(null);
        }

        public string ReadSetting(string name)
        {
            string cfg = ExePath + ".config";
            if (!File.Exists(cfg)) return null;
            try
            {
                XDocument doc = XDocument.Load(cfg);
                // Matches any setting element anywhere in the document, compares names without
                // case, and returns the text of the first match's value child. It returns null
                // when nothing matches, the file is missing or the file fails to parse.
                return doc.Descendants("setting").Where((XElement s) => string.Equals((string)s.Attribute("name"), name, StringComparison.OrdinalIgnoreCase)).Select((XElement s) => (string)s.Element("value")).FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>
        /// Lit les chaines de connexion PRESTACONNECT et SAGE dans PRESTACONNECT.exe.config.
        /// </summary>
        private void ReadConnectionStrings()
        {
            string cfg = ExePath + ".config";
            if (!File.Exists(cfg))
            {
                Warnings.Add("PRESTACONNECT.exe.config introuvable");
                return;
            }
            try
            {
                XDocument doc = XDocument.Load(cfg);
                // A missing root or connectionStrings section is not treated as a problem, so no
                // warning is added.
                XElement csSection = doc.Root?.Element("connectionStrings");
                if (csSection == null) return;
                foreach (XElement add in csSection.Elements("add"))
                {
                    string name = (string)add.Attribute("name") ?? "";
                    string value = (string)add.Attribute("connectionString");
                    // Names are matched by suffix, so a qualified settings name ending in
                    // PRESTACONNECTConnectionString also counts, and later entries overwrite
                    // earlier ones.
                    if (name.EndsWith("PRESTACONNECTConnectionString", StringComparison.OrdinalIgnoreCase))
                        PrestaConnectConnectionString = value;
                    else if (name.EndsWith("SAGEConnectionString", StringComparison.OrdinalIgnoreCase))
                        SageConnectionString = value;
                }
            }
            catch (Exception ex)
            {
                Warnings.Add("Lecture de la config impossible : " + ex.Message);
            }
        }

        #endregion
    }
}
