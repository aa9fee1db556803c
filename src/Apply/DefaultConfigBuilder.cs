using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PrestaConnect.Updater.Apply
{
    /// <summary>
    /// Builds the configuration a site gets on its very FIRST updater (bootstrap) install.
    ///
    /// Why a dedicated builder: ConfigMerger only ADDS settings to an existing config file;
    /// on a first install there is no such file.
    ///
    /// Source of truth: the DefaultValue attributes baked into PRESTACONNECT.exe by the C#
    /// compiler from Properties/Settings.settings, written into the built host config.
    /// User-scoped settings are not supported.
    /// </summary>
    public static class DefaultConfigBuilder
    {
        /// <summary>Defaults read straight from the compiled Settings class.</summary>
        public class CompiledSetting
        {
            public string Name { get; set; }
            /// <summary>Raw DefaultValue attribute ("" when the attribute is absent).</summary>
            public string DefaultValue { get; set; }
            public bool IsConnectionString { get; set; }
        }

        public const string SettingsTypeName = "PRESTACONNECT.Properties.Settings";
        private const string ConnectionStringPrefix = "PRESTACONNECT.Properties.Settings.";

        /// <summary>Reads every application-scoped setting declared in the compiled PRESTACONNECT.Properties.Settings class.</summary>
        public static List<CompiledSetting> ReadCompiledDefaults(string exePath)
        {
            // Loading from bytes does not keep the exe file locked while the updater runs.
            var asm = Assembly.Load(File.ReadAllBytes(exePath));
            // false makes a missing type return null, which is turned into a clearer error below.
            var type = asm.GetType(SettingsTypeName, false);
            if (type == null) throw new InvalidOperationException("Classe " + SettingsTypeName + " introuvable dans " + Path.GetFileName(exePath) + ".");

            var result = new List<CompiledSetting>();
            // DeclaredOnly: settings only — not the PropertyChanged/SettingChanging boilerplate inherited from ApplicationSettingsBase.
            foreach (var p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                bool applicationScoped = p.GetCustomAttributes(typeof(ApplicationScopedSettingAttribute), false).Length > 0;
                bool userScoped = p.GetCustomAttributes(typeof(UserScopedSettingAttribute), false).Length > 0;
                if (!applicationScoped && !userScoped) continue; // ApplicationSettingsBase internals
                if (userScoped)
                    throw new InvalidOperationException("Reglage utilisateur '" + p.Name + "' : non pris en charge par la config livree (section userSettings).");

                // Without a DefaultSettingValue attribute the default becomes "", which Create
                // writes as an empty value.
                var dv = p.GetCustomAttributes(typeof(DefaultSettingValueAttribute), false)
                          .Cast<DefaultSettingValueAttribute>().FirstOrDefault();
                var special = p.GetCustomAttributes(typeof(SpecialSettingAttribute), false)
                               .Cast<SpecialSettingAttribute>().FirstOrDefault();

                result.Add(new CompiledSetting
                {
                    Name = p.Name,
                    DefaultValue = dv != null ? dv.Value : "",
                    IsConnectionString = special != null && special.SpecialSetting == SpecialSetting.ConnectionString
                });
            }

            // An empty list is refused, so a wrong exe never produces a config with no settings.
            if (result.Count == 0)
                throw new InvalidOperationException("Aucun reglage applicatif trouve dans " + SettingsTypeName + ".");
            return result;
        }

        /// <summary>Writes compiled defaults into the built host config and returns the document.</summary>
        public static XDocument Create(string exePath, string builtConfigPath)
        {
            var compiled = ReadCompiledDefaults(exePath);

            var doc = XDocument.Load(builtConfigPath);
            var root = doc.Root;

            // --- 1) connection strings: one <add> per declared connection string, compiled default ---
            var cs = root.Element("connectionStrings");
            // configSections must stay the first child, so a new section goes right after it.
            if (cs == null)
            {
                cs = new XElement("connectionStrings");
                var sections = root.Element("configSections");
                if (sections != null) sections.AddAfterSelf(cs); else root.AddFirst(cs);
            }

            // Keep the provider of an entry that already exists in the host config; default to SqlClient.
            var existingProviders = cs.Elements("add")
                .ToDictionary(e => (string)e.Attribute("name") ?? "", e => (string)e.Attribute("providerName"));

            // Afterwards the section holds exactly the compiled connection strings. Entries not
            // declared in Settings are dropped.
            cs.RemoveNodes();
            foreach (var c in compiled.Where(x => x.IsConnectionString))
            {
                // For example, setting Foo becomes PRESTACONNECT.Properties.Settings.Foo.
                var key = ConnectionStringPrefix + c.Name;
                var provider = "System.Data.SqlClient";
                string existing;
                if (existingProviders.TryGetValue(key, out existing) && !string.IsNullOrEmpty(existing)) provider = existing;
                cs.Add(new XElement("add",
                    new XAttribute("name", key),
                    new XAttribute("connectionString", c.DefaultValue),
                    new XAttribute("providerName", provider)));
            }

            // --- 2) application settings: overwrite EVERY compiled value ---
            var app = root.Element("applicationSettings");
            // The section is not created here because it also needs its sectionGroup declared in
            // configSections.
            if (app == null) throw new InvalidOperationException("Section applicationSettings absente de " + Path.GetFileName(builtConfigPath) + " (sectionGroup a declarer dans configSections).");
            var group = app.Element(SettingsTypeName);
            if (group == null) { group = new XElement(SettingsTypeName); app.Add(group); }

            // Like connectionStrings, the group ends up holding exactly the compiled
            // non-connection settings, every value overwritten.
            group.RemoveNodes();
            foreach (var s in compiled.Where(x => !x.IsConnectionString))
            {
                // An empty default is written as <value />.
                XNode value = s.DefaultValue.Length == 0
                    ? new XElement("value")
                    : new XElement("value", s.DefaultValue);
                group.Add(new XElement("setting",
                    new XAttribute("name", s.Name),
                    new XAttribute("serializeAs", "String"),
                    value));
            }

            return doc;
        }

        /// <summary>Writes the document as UTF-8 (with BOM), indented, with CRLF line breaks. Creates the parent directory.</summary>
        public static void Save(XDocument doc, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // UTF8Encoding(true) emits the BOM. NewLineHandling.Replace also turns line breaks
            // inside text into CRLF.
            var settings = new XmlWriterSettings { Indent = true, IndentChars = "  ", NewLineChars = "\r\n", NewLineHandling = NewLineHandling.Replace, Encoding = new UTF8Encoding(true) };
            using (var w = XmlWriter.Create(path, settings))
                doc.Save(w);
        }

        /// <summary>Builds the default config and writes it. Returns the number of settings written.</summary>
        public static int CreateFile(string exePath, string builtConfigPath, string outPath)
        {
            var doc = Create(exePath, builtConfigPath);
            Save(doc, outPath);
            // Both sections are guaranteed to exist because Create made or required them.
            return doc.Root.Element("connectionStrings").Elements().Count()
                 + doc.Root.Element("applicationSettings").Element(SettingsTypeName).Elements().Count();
        }
    }
}
