using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PrestaConnect.Updater.Detection
{
    /// <summary>
    /// Controle des fuites de reglages sensibles : les valeurs lues dans l'App.config local
    /// ne servent QU'a ce controle, en memoire, et ne sont jamais affichees en clair
    /// (message generique + le nom du reglage seulement).
    /// </summary>
    public static class LeakScanner
    {
        /// <summary>
        /// Noms des reglages traites comme sensibles (liste explicite) ; tout reglage dont
        /// le nom correspond a PASSWORD/PWD/SECRET/TOKEN/LICEN reste egalement couvert (filet).
        /// </summary>
        private static readonly string[] SensitiveNames =
        {
            "LICENCEKEY", "SAGEPASSWORD", "CLIENT", "NomSocieteSage", "GCMFILE",
            "PrePassword", "PreAccount", "URLPre",
            "PRESTASHOPConnectionString", "MySQLSSHUser", "MySQLSSHPassword", "MySQLSSHKeyPath",
        };

        private static readonly Regex SensitivePattern =
            new Regex("PASSWORD|PWD|SECRET|TOKEN|LICEN", RegexOptions.IgnoreCase);

        /// <summary>Valeur trop courte : risque de faux positifs massifs (ex. "0", "true"), on ne sonde pas.</summary>
        private const int MinLength = 4;

        /// <summary>
        /// Lit les reglages sensibles + les chaines de connexion de l'App.config local.
        /// Nom du reglage -> valeur (jamais loguee telle quelle).
        /// </summary>
        public static Dictionary<string, string> ReadSensitiveValues(string localAppConfig)
        {
            var values = new Dictionary<string, string>();
            // This throws if the file is missing or is not well-formed XML, and nothing here
            // catches it.
            var root = XDocument.Load(localAppConfig).Root;

            // 1) <setting> de toutes les sections de reglages.
            foreach (var setting in root.Descendants("setting"))
            {
                var name = (string)setting.Attribute("name") ?? "";
                var value = ((string)setting.Element("value") ?? "").Trim();
                bool sensitive = SensitiveNames.Contains(name, StringComparer.OrdinalIgnoreCase)
                              || SensitivePattern.IsMatch(name);
                // A later setting with the same name replaces the earlier one. Values shorter than
                // MinLength are dropped after trimming.
                if (sensitive && value.Length >= MinLength) values[name] = value;
            }

            // 2) <connectionStrings> : toutes les chaines de connexion.
            foreach (var add in root.Elements("connectionStrings").Elements("add"))
            {
                var name = (string)add.Attribute("name") ?? "";
                var value = ((string)add.Attribute("connectionString") ?? "").Trim();
                // Only the part after the last dot is kept as the key, so a name like
                // "App.Properties.Settings.Main" becomes "Main". A setting with the same short
                // name is overwritten.
                if (value.Length >= MinLength) values[name.Substring(name.LastIndexOf('.') + 1)] = value;
            }
            return values;
        }

        public class Finding
        {
            public string Setting { get; set; }        // Libelle seul, jamais la valeur
            public string File { get; set; }           // relatif au dossier mis a jour
            public string Encoding { get; set; }       // "UTF-8" | "UTF-16"
            public override string ToString() =>
                $"la valeur du reglage {Setting} (App.config local) est presente dans {File} ({Encoding})";
        }

        public class Result
        {
            public int CheckedValues { get; set; }
            public int CheckedFiles { get; set; }
            public List<Finding> Findings { get; } = new List<Finding>();
        }

        /// <summary>
        /// Sonde le dossier mis a jour (.config / .exe / PRESTACONNECT*.dll) a la recherche des
        /// valeurs lues dans l'App.config local. Les chaines d'un binaire .NET sont stockees en
        /// UTF-16 : on cherche les deux encodages, UTF-8 (.config) et UTF-16LE (dll/exe).
        /// </summary>
        public static Result Scan(string shippedDir, string localAppConfig)
        {
            var result = new Result();
            var values = ReadSensitiveValues(localAppConfig);
            result.CheckedValues = values.Count;

            var files = Directory.GetFiles(shippedDir, "*", SearchOption.AllDirectories)
                .Where(f =>
                {
                    var n = Path.GetFileName(f);
                    var ext = Path.GetExtension(n).ToLowerInvariant();
                    // The extension test ignores case. Any .config or .exe is scanned, but a .dll
                    // only when its name starts with PRESTACONNECT.
                    return ext == ".config" || ext == ".exe"
                        || (ext == ".dll" && n.StartsWith("PRESTACONNECT", StringComparison.OrdinalIgnoreCase));
                });

            // The trailing backslash makes Substring return a path with no leading separator:
            // "C:\pkg" plus "C:\pkg\bin\a.dll" gives "bin\a.dll".
            string root = Path.GetFullPath(shippedDir).TrimEnd('\\') + "\\";
            foreach (var file in files)
            {
                result.CheckedFiles++;
                var bytes = File.ReadAllBytes(file);
                string rel = Path.GetFullPath(file).Substring(root.Length);
                foreach (var kv in values)
                {
                    // GetBytes emits no byte-order mark, so only the raw value is searched.
                    if (Contains(bytes, Encoding.UTF8.GetBytes(kv.Value)))
                        result.Findings.Add(new Finding { Setting = kv.Key, File = rel, Encoding = "UTF-8" });
                    // Encoding.Unicode is UTF-16 little-endian, which is how .NET binaries store
                    // string literals. One value can produce both a UTF-8 and a UTF-16 finding in
                    // the same file.
                    if (Contains(bytes, Encoding.Unicode.GetBytes(kv.Value)))
                        result.Findings.Add(new Finding { Setting = kv.Key, File = rel, Encoding = "UTF-16" });
                }
            }
            return result;
        }

        private static bool Contains(byte[] hay, byte[] needle)
        {
            // An empty needle never matches. A file shorter than the value cannot contain it.
            if (needle.Length == 0 || hay.Length < needle.Length) return false;
            byte first = needle[0];
            // This is the last start index where the whole needle still fits: 10 bytes and a
            // 4-byte needle give 6.
            int last = hay.Length - needle.Length;
            for (int i = 0; i <= last; i++)
            {
                if (hay[i] != first) continue;
                int j = 1;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return true;
            }
            return false;
        }
    }
}
