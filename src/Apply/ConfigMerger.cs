using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace PrestaConnect.Updater.Apply
{
    /// <summary>Resultat de la fusion de la configuration existante avec le package.</summary>
    public class ConfigMergeResult
    {
        /// <summary>Cles/reglages ajoutes (s'ils n'existaient pas deja).</summary>
        public List<string> AddedKeys { get; } = new List<string>();
        /// <summary>La section runtime de la nouvelle version a ete reprise en entier (c'est du XML de plomberie).</summary>
        public bool RuntimeReplaced { get; set; }
        public bool Changed => AddedKeys.Count > 0 || RuntimeReplaced;
    }

    /// <summary>
    /// Met a jour une configuration installee en PRESERVANT tout ce que le site a mis : chaines de connexion, cles
    /// appSettings et reglages applicatifs existants. On ne fait qu'AJOUTER les entrees absentes de connectionStrings,
    /// appSettings et applicationSettings, et on remplace la section runtime (binding redirects) si elle differe.
    /// Tout le reste n'est pas touche.
    /// </summary>
    public static class ConfigMerger
    {
        /// <summary>
        /// Only the existing file keeps its whitespace, so a save preserves the site's layout. The
        /// file is written only when something was added or runtime was replaced. Existing entries
        /// are never modified or removed.
        /// </summary>
        public static ConfigMergeResult Merge(string existingPath, string packagePath)
        {
            var result = new ConfigMergeResult();
            var existing = XDocument.Load(existingPath, LoadOptions.PreserveWhitespace);
            var pkg = XDocument.Load(packagePath);

            var oldRoot = existing.Root;
            var newRoot = pkg.Root;

            // 1) connexions et cles : ajouter les absentes.
            MergeKeyed(oldRoot, newRoot, "connectionStrings", "add", "name", result.AddedKeys);
            MergeKeyed(oldRoot, newRoot, "appSettings", "add", "key", result.AddedKeys);

            // 2) reglages applicatifs : ajouter les nouveaux, garder les valeurs existantes.
            var newApp = newRoot.Element("applicationSettings");
            if (newApp != null)
            {
                var oldApp = GetOrAdd(oldRoot, "applicationSettings");
                foreach (var newSection in newApp.Elements())
                {
                    var oldSection = oldApp.Element(newSection.Name);
                    // A section missing from the site is copied whole and recorded by its section
                    // name only.
                    if (oldSection == null) { oldApp.Add(new XElement(newSection)); result.AddedKeys.Add(newSection.Name.LocalName); continue; }
                    foreach (var setting in newSection.Elements("setting"))
                    {
                        var name = (string)setting.Attribute("name");
                        // Names compare ordinally and case-sensitively. A setting without a name
                        // attribute matches another nameless setting.
                        var existingSetting = oldSection.Elements("setting").FirstOrDefault(x => (string)x.Attribute("name") == name);
                        if (existingSetting == null) { oldSection.Add(new XElement(setting)); result.AddedKeys.Add(newSection.Name.LocalName + "/" + name); continue; }
                    }
                }
            }

            // 3) runtime : remplacement en bloc (binding redirects propres a la build).
            // Reprendre la section du package UNIQUEMENT si elle differe de ce qui est deja la : sinon la config
            // serait reecrite a chaque mise a jour.
            var newRuntime = newRoot.Element("runtime");
            if (newRuntime != null)
            {
                var oldRuntime = oldRoot.Element("runtime");
                if (oldRuntime == null) { oldRoot.Add(new XElement(newRuntime)); result.RuntimeReplaced = true; }
                else if (!SameContent(oldRuntime, newRuntime)) { oldRuntime.ReplaceWith(new XElement(newRuntime)); result.RuntimeReplaced = true; }
            }

            if (result.Changed) existing.Save(existingPath);
            return result;
        }

        /// <summary>
        /// Whitespace-only text is removed from copies on both sides, so indentation differences
        /// alone never count as a change.
        /// </summary>
        private static bool SameContent(XElement a, XElement b)
            => XNode.DeepEquals(Strip(a), Strip(b));
        private static XElement Strip(XElement e)
        {
            var c = new XElement(e);
            foreach (var ws in c.DescendantNodes().OfType<XText>().Where(t => string.IsNullOrWhiteSpace(t.Value)).ToList()) ws.Remove();
            return c;
        }

        /// <summary>
        /// Keys compare case-sensitively. An entry lacking the key attribute matches an existing
        /// entry that also lacks it.
        /// </summary>
        private static void MergeKeyed(XElement oldRoot, XElement newRoot, string section, string item, string keyAttr, List<string> added)
        {
            var newSection = newRoot.Element(section);
            if (newSection == null) return;
            var oldSection = GetOrAdd(oldRoot, section);
            foreach (var e in newSection.Elements(item))
            {
                var key = (string)e.Attribute(keyAttr);
                if (!oldSection.Elements(item).Any(x => (string)x.Attribute(keyAttr) == key))
                {
                    oldSection.Add(new XElement(e));
                    added.Add(section + "/" + key);
                }
            }
        }

        /// <summary>
        /// A created section is appended as the last child of the root.
        /// </summary>
        private static XElement GetOrAdd(XElement root, string name)
        {
            var e = root.Element(name);
            if (e == null) { e = new XElement(name); root.Add(e); }
            return e;
        }
    }
}
