/*
 * Predicts assembly load failures of the shipped executables without running them. For each
 * executable, Check creates a separate AppDomain and runs Worker.Run inside it. Run first compares
 * the bindingRedirect entries of the exe's .config with the DLL versions in the folder. It then
 * walks the assembly reference graph breadth-first in the reflection-only context, starting from
 * the exe. Missing assemblies, older versions and newer versions without a matching redirect
 * become errors; references met only by the framework's own copy become warnings. Worker returns
 * plain strings, and Check sorts them into the Errors and Warnings of one Report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace PrestaConnect.Updater.Detection
{
    /// <summary>
    /// Analyse STATIQUE (Assembly.ReflectionOnlyLoad) de l'AssemblyRef de
    /// PRESTACONNECT.exe et PRESTACONNECT_CONFIG.exe : ce que le CLR exige AVANT la
    /// premiere ligne de code (assemblies absentes, versions incoherentes, redirections).
    /// </summary>
    public static class ReferenceChecker
    {
        /// <summary>
        /// Marks the Worker lines that are only warnings, so both kinds can cross the AppDomain
        /// boundary in one string array. Check removes the prefix again before storing the line.
        /// </summary>
        private const string WarnPrefix = "[warn] ";
        /// <summary>
        /// Les deux executables etant livres par le meme dossier, leur coherence
        /// .config/assemblies est verifiee de concert.
        /// </summary>
        public static readonly string[] CheckedExecutables = { "PRESTACONNECT.exe", "PRESTACONNECT_CONFIG.exe" };

        public class Report
        {
            /// <summary>Blocages de chargement reels (fichier absent, version incoherente).</summary>
            public List<string> Errors { get; } = new List<string>();
            /// <summary>
            /// Coherences a verifier mais non bloquantes automatiquement (ex. seule la version
            /// du framework est disponible pour une assembly non livree).
            /// </summary>
            public List<string> Warnings { get; } = new List<string>();
        }

        public static Report Check(string installDir)
        {
            var report = new Report();
            foreach (var exe in CheckedExecutables)
            {
                // Only the first executable is mandatory. When it is missing, Worker still runs
                // and reports it as not found, while a missing second executable is skipped
                // without a message.
                if (exe != CheckedExecutables[0] && !File.Exists(Path.Combine(installDir, exe))) continue;
                // Messages for the first executable have no prefix. Those for the other executable
                // start with its name in brackets.
                string label = exe == CheckedExecutables[0] ? "" : $"[{exe}] ";

                // Chacune dans son propre AppDomain : les assemblies chargees pour
                // inspection ne sont liberees qu'au dechargement du domaine.
                var host = AppDomain.CreateDomain("PrestaConnectRefCheck");
                try
                {
                    // The Worker is created inside the new domain and the returned value is a
                    // proxy. Run, its resolve handler and every inspected assembly therefore live
                    // in that domain until Unload.
                    var worker = (Worker)host.CreateInstanceAndUnwrap(
                        typeof(Worker).Assembly.FullName, typeof(Worker).FullName);
                    foreach (var line in worker.Run(installDir, exe))
                    {
                        // A line is routed to Warnings only when it starts with the prefix; every
                        // other line counts as an error.
                        var dest = line.StartsWith(WarnPrefix) ? report.Warnings : report.Errors;
                        dest.Add(label + (line.StartsWith(WarnPrefix) ? line.Substring(WarnPrefix.Length) : line));
                    }
                }
                finally { AppDomain.Unload(host); }
            }
            return report;
        }

        /// <summary>
        /// Execute DANS l'AppDomain dedie (MarshalByRefObject) : charge l'exe et parcourt
        /// son AssemblyRef sans jamais executer de code de l'application.
        /// </summary>
        public sealed class Worker : MarshalByRefObject
        {
            public string[] Run(string dir, string exeName)
            {
                var errors = new List<string>();
                string mainExe = Path.Combine(dir, exeName);
                if (!File.Exists(mainExe)) return new[] { exeName + " introuvable." };

                // The redirects are read once and used twice: here against the shipped DLLs, and
                // later against each strong-named reference. A config that cannot be read adds an
                // error and yields no redirects.
                var configRedirects = ReadRedirects(mainExe + ".config", errors);
                foreach (var rd in configRedirects)
                {
                    // A redirect whose assembly is not shipped in the folder is not checked here.
                    string redirected = FindFile(dir, rd.Name);
                    if (redirected == null) continue;
                    try
                    {
                        var present = AssemblyName.GetAssemblyName(redirected).Version;
                        if (present != rd.New)
                            errors.Add($"{exeName}.config redirige {rd.Name} ({rd.Lo} a {rd.Hi}) vers {rd.New}, mais la DLL presente est en {present} : chargement impossible des que l'assembly est demandee.");
                    }
                    catch (Exception) { }
                }

                // Reflection-only loading does not resolve dependencies by itself. This handler
                // provides them, and the subscription disappears together with the worker domain.
                AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve +=
                    (s, e) => ResolveForInspection(e.Name, dir);

                // The set is keyed by simple name, ignoring case, so each assembly is enqueued at
                // most once and cycles in the reference graph end.
                var loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var queue = new Queue<Assembly>();
                Assembly main;
                try
                {
                    main = Assembly.ReflectionOnlyLoad(File.ReadAllBytes(mainExe));
                    loaded.Add(main.GetName().Name);
                    queue.Enqueue(main);
                }
                catch (Exception ex) { return new[] { exeName + " illisible : " + ex.Message }; }

                // Breadth-first walk: every assembly that loads adds its own references to the
                // queue, so the indirect dependencies shipped in the folder are covered as well.
                while (queue.Count > 0)
                {
                    var asm = queue.Dequeue();
                    string owner = asm.GetName().Name;
                    AssemblyName[] refs;
                    try { refs = asm.GetReferencedAssemblies(); }
                    catch (Exception ex) { errors.Add($"{owner} : references illisibles ({ex.Message})"); continue; }

                    foreach (var refName in refs)
                    {
                        // Lookup happens only in the top folder, not in subfolders.
                        string file = FindFile(dir, refName.Name);
                        if (file == null)
                        {
                            // Absent du dossier : resolu par le framework (GAC) ?
                            // Sinon c'est un vrai blocage.
                            try { Assembly.ReflectionOnlyLoad(refName.FullName); continue; }
                            catch (Exception) { }
                            string fxPath = Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), refName.Name + ".dll");
                            Version fxVer = null;
                            try { if (File.Exists(fxPath)) fxVer = AssemblyName.GetAssemblyName(fxPath).Version; } catch (Exception) { }
                            if (fxVer == null)
                                errors.Add($"{owner} : assembly {refName.Name} {refName.Version} introuvable (ni dans le dossier, ni dans le framework).");
                            else
                                errors.Add($"{WarnPrefix}{owner} attend {refName.Name} {refName.Version} ; seule la version du framework ({fxVer}) est disponible (non livree avec l'application).");
                            continue;
                        }

                        AssemblyName actual;
                        try { actual = AssemblyName.GetAssemblyName(file); }
                        catch (Exception ex) { errors.Add($"{refName.Name} : fichier illisible ({ex.Message})"); continue; }
                        if (refName.GetPublicKeyToken() != null && refName.GetPublicKeyToken().Length > 0
                            && actual.Version != refName.Version)
                        {
                            // Version presente plus ancienne que l'attendue : bloquant.
                            // Plus recente : il faut une redirection dont la plage oldVersion
                            // contient l'attendue et dont newVersion est la version presente.
                            if (actual.Version < refName.Version)
                                errors.Add($"{owner} attend {refName.Name} >= {refName.Version}, present : {actual.Version}.");
                            else if (!configRedirects.Any(x => string.Equals(x.Name, refName.Name, StringComparison.OrdinalIgnoreCase)
                                                            && x.Lo <= refName.Version && refName.Version <= x.Hi
                                                            && x.New == actual.Version))
                                errors.Add($"{owner} attend {refName.Name} {refName.Version}, present : {actual.Version} sans bindingRedirect correspondant dans {exeName}.config.");
                        }
                        // The version comparison above runs for every assembly that references a
                        // name, but the referenced file is loaded and walked only the first time
                        // that name is seen.
                        if (!loaded.Add(refName.Name)) continue;
                        // The file is loaded from bytes, so it is identified by its content rather
                        // than by the load path.
                        try { queue.Enqueue(Assembly.ReflectionOnlyLoad(File.ReadAllBytes(file))); }
                        catch (BadImageFormatException) { /* native ou x86/x64 : hors prevol CLR */ }
                        catch (Exception ex) { errors.Add($"{refName.Name} : chargement impossible ({ex.Message})"); }
                    }
                }
                // Distinct merges the messages that repeat for each referencing assembly, such as
                // a "fichier illisible" line, which has no owner in its text.
                return errors.Distinct().ToArray();
            }

            /// <summary>
            /// .dll is tried before .exe. The method returns null when neither file exists.
            /// </summary>
            private static string FindFile(string dir, string name)
            {
                foreach (var ext in new[] { ".dll", ".exe" })
                {
                    string candidate = Path.Combine(dir, name + ext);
                    if (File.Exists(candidate)) return candidate;
                }
                return null;
            }

            /// <summary>
            /// Prefers the copy shipped in the folder and otherwise loads by full name, for example
            /// from the GAC. An exception from that load is not caught here.
            /// </summary>
            private static Assembly ResolveForInspection(string fullName, string dir)
            {
                string file = FindFile(dir, new AssemblyName(fullName).Name);
                if (file != null) return Assembly.ReflectionOnlyLoad(File.ReadAllBytes(file));
                return Assembly.ReflectionOnlyLoad(fullName);
            }

            /// <summary>Redirections declarees dans le .config de l'exe (oldVersion -> newVersion).</summary>
            private class Redirect
            {
                public string Name;
                public Version Lo, Hi;
                public Version New;
            }

            private static List<Redirect> ReadRedirects(string configPath, List<string> errors)
            {
                var result = new List<Redirect>();
                if (!File.Exists(configPath)) return result;
                try
                {
                    // Elements are matched by LocalName, so the XML namespace of the
                    // assemblyBinding section does not affect the lookup.
                    foreach (var d in XDocument.Load(configPath).Descendants()
                                 .Where(e => e.Name.LocalName == "dependentAssembly"))
                    {
                        var id = d.Elements().FirstOrDefault(e => e.Name.LocalName == "assemblyIdentity");
                        var br = d.Elements().FirstOrDefault(e => e.Name.LocalName == "bindingRedirect");
                        if (id == null || br == null) continue;
                        var oldVer = ((string)br.Attribute("oldVersion") ?? "").Split('-');
                        if (!Version.TryParse(oldVer[0], out Version lo)) continue;
                        if (!Version.TryParse(oldVer.Length > 1 ? oldVer[1] : oldVer[0], out Version hi)) continue;
                        if (!Version.TryParse((string)br.Attribute("newVersion"), out Version nv)) continue;
                        result.Add(new Redirect { Name = (string)id.Attribute("name"), Lo = lo, Hi = hi, New = nv });
                    }
                }
                catch (Exception ex) { errors.Add($"{Path.GetFileName(configPath)} illisible ({ex.Message})"); }
                return result;
            }
        }
    }
}
