/*
 * Defines the JSON release manifest and the variant identity used to match packages to
 * installations. ReleaseManifest round-trips through DataContractJsonSerializer as UTF-8 text with
 * two-space indentation. Variant builds the variant key, compares variants and reduces interop
 * versions to two numeric parts. MigrationTarget parses a requested target such as "12.25-91" or
 * "29-91" through that reduction and matches it against an installation's variant. In every
 * comparison, a missing interop on either side is not compared, so only the Sage number and the
 * PrestaShop number must then agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using PrestaConnect.Updater.Detection;

namespace PrestaConnect.Updater.Manifest
{
    /// <summary>Descripteur de livraison : variante Sage, variante PrestaShop, version,
    /// fichiers et hash SHA-256.</summary>
    [DataContract]
    public class ReleaseManifest
    {
        /// <summary>
        /// Defaults to 1 only for manifests built in code; see FromJson for deserialized manifests.
        /// </summary>
        [DataMember(Order = 1)] public int FormatVersion { get; set; } = 1;
        [DataMember(Order = 2)] public string Version { get; set; }
        /// <summary>Version minimale à partir de laquelle la mise à jour est admise.</summary>
        [DataMember(Order = 3)] public string MinSourceVersion { get; set; }
        [DataMember(Order = 4)] public string Branch { get; set; } = "NoViews";
        /// <summary>Numéro de version de Sage.</summary>
        [DataMember(Order = 5)] public int SageVariant { get; set; }
        /// <summary>Variante PrestaShop.</summary>
        [DataMember(Order = 6)] public int PrestaShopVariant { get; set; }
        /// <summary>
        /// Shown in the refusal message when the package is not Validated.
        /// </summary>
        [DataMember(Order = 7)] public string Channel { get; set; } = "beta";
        [DataMember(Order = 8)] public bool Validated { get; set; }
        [DataMember(Order = 9)] public string ValidatedBy { get; set; }
        [DataMember(Order = 10)] public string ValidatedOn { get; set; }
        [DataMember(Order = 11)] public string PackageFile { get; set; }
        /// <summary>
        /// SHA-256 of the whole zip; Verify compares it, ignoring case, with the hash of the
        /// package file on disk, taking the value from the sidecar copy of the manifest.
        /// </summary>
        [DataMember(Order = 12)] public string PackageSha256 { get; set; }
        /// <summary>
        /// Each Path is relative to the app/ section of the zip and uses '/' separators; Extract
        /// writes it under the staging app folder and checks its Sha256.
        /// </summary>
        [DataMember(Order = 13)] public List<ManifestFile> Files { get; set; } = new List<ManifestFile>();
        /// <summary>
        /// Each Name is looked up as scripts/&lt;Name&gt; in the zip and extracted under the
        /// staging scripts folder.
        /// </summary>
        [DataMember(Order = 14)] public List<ManifestScript> Scripts { get; set; } = new List<ManifestScript>();
        [DataMember(Order = 15)] public string ReleaseNotes { get; set; }
        [DataMember(Order = 16)] public List<string> RemovedFiles { get; set; } = new List<string>();
        [DataMember(Order = 17)] public bool ReconfigurationRequired { get; set; }
        [DataMember(Order = 18)] public string ReconfigurationNotes { get; set; }
        /// <summary>Version de l'interop Sage ciblée par le paquet (par exemple "12.25"). Absente des
        /// manifestes anciens : la variante est alors vérifiée sur le numéro Sage seul.</summary>
        [DataMember(Order = 20)] public string SageInterop { get; set; }
        /// <summary>Chemins de versions publiées antérieurement qui ne sont plus dans
        /// <see cref="Files"/>.</summary>
        [DataMember(Order = 19)] public List<string> PreviouslyShippedFiles { get; set; } = new List<string>();

        public string ToJson()
        {
            var serializer = new DataContractJsonSerializer(typeof(ReleaseManifest));
            using (var mem = new MemoryStream())
            {
                // ownsStream is false, so disposing the writer flushes it without closing mem; the
                // writer must be disposed before ToArray, or the JSON may come out incomplete.
                using (XmlDictionaryWriter w = JsonReaderWriterFactory.CreateJsonWriter(mem, Encoding.UTF8, false, true, "  "))
                    serializer.WriteObject(w, this);
                return Encoding.UTF8.GetString(mem.ToArray());
            }
        }

        /// <summary>
        /// The serializer runs neither constructors nor field initializers, so a list absent from
        /// the JSON comes back null rather than empty, and an absent FormatVersion comes back 0.
        /// </summary>
        public static ReleaseManifest FromJson(string json)
        {
            var serializer = new DataContractJsonSerializer(typeof(ReleaseManifest));
            using (var mem = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (ReleaseManifest)serializer.ReadObject(mem);
        }
    }

    [DataContract]
    public class ManifestFile
    {
        [DataMember(Order = 1)] public string Path { get; set; }
        [DataMember(Order = 2)] public string Sha256 { get; set; }
    }

    [DataContract]
    public class ManifestScript
    {
        [DataMember(Order = 1)] public string Name { get; set; }
        [DataMember(Order = 2)] public string Sha256 { get; set; }
    }

    /// <summary>Clé, comparaison et libellé d'une variante (numéro Sage, interop, PrestaShop).</summary>
    public static class Variant
    {
        /// <summary>"&lt;interop ou numéro Sage&gt;-&lt;ps&gt;".</summary>
        public static string Key(int sage, string interop, int ps)
        {
            // The interop wins over the number when present: Key(29, null, 91) gives "29-91" and
            // Key(29, "12.25", 91) gives "12.25-91"; catalogue folder names and the --migrate-to
            // hint use this string.
            return (string.IsNullOrEmpty(interop) ? sage.ToString() : interop) + "-" + ps;
        }

        /// <summary>Même variante ; une interop absente d'un côté n'est pas comparée.</summary>
        public static bool Same(int sage1, string interop1, int ps1, int sage2, string interop2, int ps2)
        {
            // The Sage number and the PrestaShop number must be equal; the interop is compared,
            // ignoring case, only when both sides have one, so "12.25" against null still counts
            // as the same variant.
            return ps1 == ps2 && sage1 == sage2
                   && (string.IsNullOrEmpty(interop1) || string.IsNullOrEmpty(interop2)
                       || string.Equals(interop1, interop2, StringComparison.OrdinalIgnoreCase));
        }

        public static string Describe(int sage, string interop, int ps)
        {
            // For example, Describe(29, "12.25", 91) gives "Sage 29 (interop 12.25) / PrestaShop
            // 91".
            return "Sage " + sage + (string.IsNullOrEmpty(interop) ? "" : " (interop " + interop + ")") + " / PrestaShop " + ps;
        }

        /// <summary>Deux premières composantes d'une version d'interop ("12.25"), null si illisible.</summary>
        public static string NormalizeInterop(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return null;
            // Only a leading digits.digits is required and the rest is ignored, so " 12.25.3 "
            // gives "12.25"; int.Parse drops leading zeros, which turns "12.025" into "12.25",
            // while "v12.25" gives null.
            Match match = Regex.Match(version.Trim(), @"^(\d+)\.(\d+)");
            if (!match.Success) return null;
            return int.Parse(match.Groups[1].Value) + "." + int.Parse(match.Groups[2].Value);
        }
    }

    /// <summary>Variante désignée par l'opération : numéro Sage, PrestaShop et, quand elle est
    /// connue, la version de l'interop Sage.</summary>
    public sealed class MigrationTarget
    {
        public int Sage { get; private set; }
        public string Interop { get; private set; }
        public int PrestaShop { get; private set; }

        public MigrationTarget(int sage, int prestaShop) : this(sage, null, prestaShop) { }

        public MigrationTarget(int sage, string interop, int prestaShop)
        {
            Sage = sage;
            // An empty interop is stored as null, which Matches treats as any interop.
            Interop = string.IsNullOrEmpty(interop) ? null : interop;
            PrestaShop = prestaShop;
        }

        /// <summary>"&lt;sage|version de l'interop&gt;-&lt;ps&gt;", par exemple "12.25-91" ou "29-91".</summary>
        public static MigrationTarget Parse(string text)
        {
            MigrationTarget target;
            if (!TryParse(text, out target))
                throw new ArgumentException("Variante cible invalide : '" + text
                                            + "' (attendu : <interop>-<ps>, par exemple 12.25-91, ou <sage>-<ps>, par exemple 29-91).");
            return target;
        }

        public static bool TryParse(string text, out MigrationTarget target)
        {
            target = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Splitting on '-' allows exactly one hyphen: "29-91-2", or a negative number, gives
            // more than two parts and fails.
            string[] parts = text.Trim().Split('-');
            int ps;
            if (parts.Length != 2 || !int.TryParse(parts[1], out ps)) return false;
            // A dot marks an interop version: it is normalized, and its Sage number is derived
            // through EnvironmentDetector.SageVariantFromVersion; when no number comes back, the
            // text is rejected.
            if (parts[0].Contains("."))
            {
                string interop = Variant.NormalizeInterop(parts[0]);
                int? sage = interop == null ? null : EnvironmentDetector.SageVariantFromVersion(interop);
                if (sage == null) return false;
                target = new MigrationTarget(sage.Value, interop, ps);
                return true;
            }
            int numeric;
            // Without a dot, the first part is the Sage number itself and the target has no
            // interop, as in "29-91".
            if (!int.TryParse(parts[0], out numeric)) return false;
            target = new MigrationTarget(numeric, null, ps);
            return true;
        }

        /// <summary>Vrai si la variante de fait d'une installation (numéro, interop, PrestaShop) est celle-ci.</summary>
        public bool Matches(int sage, string interop, int ps)
        {
            // Same rule as Variant.Same: the interop is compared only when both the target and the
            // installation carry one.
            return PrestaShop == ps && Sage == sage
                   && (Interop == null || string.IsNullOrEmpty(interop)
                       || string.Equals(Interop, interop, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            // Gives the text form that Parse accepts, e.g. "12.25-91" or "29-91".
            return Variant.Key(Sage, Interop, PrestaShop);
        }
    }
}
