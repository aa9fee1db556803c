/*
 * Implements the command-line front end of an updater. Main lowercases the first argument as the
 * command name and hands the remaining tokens, as a mutable list, to a handler here or in
 * DistributionCommands. Handlers consume named options and flags through Opt and Flag, which
 * remove them from the list, so the tokens left over are positionals read by index. Every handler
 * returns an exit code (0 success, 1 refusal or failure, 2 usage error), and any exception that
 * escapes a handler is printed and becomes 1. build-package reads version and variant from
 * PRESTACONNECT.exe in the --app folders, treats typed values only as checks or a fallback, then
 * hands the work to PackageBuilder and can sign the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrestaConnect.Updater.Apply;
using PrestaConnect.Updater.Detection;
using PrestaConnect.Updater.Manifest;
using PrestaConnect.Updater.Packaging;
using PrestaConnect.Updater.Signing;

namespace PrestaConnect.Updater
{
    /// <summary>
    /// The helpers Flag, Opt, Dir and UsageError are internal so that other types in the assembly
    /// can call them as well as the handlers here.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Printed when there are no arguments, when the command is unknown or when a required
        /// positional or option is missing; its closing line states the same exit codes that Main
        /// and the handlers return.
        /// </summary>
        private const string Usage = @"Usage :
  PrestaConnectUpdater preflight [dossier]
  PrestaConnectUpdater verify <paquet.zip> [dossier] [--migrate-to <sage>-<ps>]
  PrestaConnectUpdater apply <paquet.zip> [dossier] [--dry-run] [--backup-dir <d>]
                             [--allow-unvalidated] [--allow-same-version] [--migrate-to <sage>-<ps>]
                             (--migrate-to : autorise le changement de variante Sage / PrestaShop vers CETTE variante,
                              par exemple 12.25-91 (interop Sage 12.25 + PrestaShop 9.1) ; 29-91 (numero Sage seul) est
                              accepte tant qu'un seul interop est publie pour ce numero. Une variante = interop Sage +
                              PrestaShop : V12, V12.10, V12.20, V12.25 partagent le numero Sage 29 mais sont des builds
                              differents. Sans l'option, un paquet d'une autre variante est refuse)
  PrestaConnectUpdater restore <sauvegarde.zip> [dossier]
  PrestaConnectUpdater check-refs [dossier]
  PrestaConnectUpdater make-default-config <PRESTACONNECT.exe> <.exe.config du build> <sortie>
                             (config livree : reglages remis aux valeurs par defaut compilees dans l'exe)
  PrestaConnectUpdater scan-leaks <dossier livre> <App.config local>
                             (echoue si une valeur sensible du poste se retrouve dans le dossier livre)
  PrestaConnectUpdater build-package --app <dossier[;dossier2...]> --out <paquet.zip> [--skip-ref-check]
                             [--leak-check <PRESTACONNECT\App.config local>]
                             (--leak-check : refuse le paquet si une valeur sensible du poste de build s'y trouve)
                             (--app : le PREMIER dossier l'emporte, mettre l'application d'abord ; ceux qui suivent
                              n'ajoutent que les fichiers absents. Les references du paquet sont controlees avant
                              l'ecriture ; --skip-ref-check pour passer outre.)
                             [--scripts <dossier sql>] [--min-source <x.y.z.w>]
                             [--version <x.y.z.w>] [--sage <n>] [--ps <n>]
                             (version et variante sont LUES dans PRESTACONNECT.exe du --app ; si saisies, elles ne
                              servent qu'a verifier : en cas de difference, la valeur de l'exe l'emporte, avec
                              un avertissement. Indispensables seulement si l'exe n'est pas dans --app.)
                             [--validated-by <nom>] [--notes <texte>]
                             [--catalogue <dossier>] [--previous <build de la version precedente>]
                             [--removed <a;b;...>] [--reconfig <texte : reparametrage requis>]
                             (--catalogue : embarque les fichiers des versions anterieures de la variante a retirer
                              chez le client, puis ajoute ce paquet au catalogue ; remplace --previous)
  PrestaConnectUpdater catalogue-add <dossier de build | zip> --catalogue <dossier>
                             --sage <n> --ps <n> --version <x.y.z.w> [--interop <12.25>]
                             (enregistre les fichiers livres par une version deja diffusee)
  PrestaConnectUpdater catalogue-list --catalogue <dossier>

Signature et diffusion (le mot de passe de la cle : --password ou variable PRESTACONNECT_SIGN_PASSWORD) :
  PrestaConnectUpdater keygen --out <dossier> [--trust-file <trusted-keys.json>]
                             (cree la paire de cles : PFX protege = cle PRIVEE a garder secrete, et cle publique)
  PrestaConnectUpdater build-package ... --sign-key <renbevo-update.pfx> [--sign-password <mdp>]
  PrestaConnectUpdater sign <paquet.zip> --key <renbevo-update.pfx>
  PrestaConnectUpdater publish <paquet.zip> --repo <dossier du depot> --key <pfx> [--channel stable]
                             (copie le paquet, met a jour l'index du canal et le signe ; stable exige un paquet valide)
  PrestaConnectUpdater withdraw --repo <depot> --key <pfx> --sage <n> --ps <n> --version <v> [--interop <12.25>] [--channel stable]
                             (--interop : requis si plusieurs variantes publiees ont le meme numero Sage)
  PrestaConnectUpdater check-update --source <dossier|url https> [dossier d'installation] [--channel stable] [--migrate-to <sage>-<ps>]
  PrestaConnectUpdater download --source <dossier|url https> [dossier d'installation] [--channel stable] [--out <d>] [--migrate-to <sage>-<ps>]
  PrestaConnectUpdater update --source <dossier|url https> [dossier d'installation] [--channel stable] [--dry-run] [--migrate-to <sage>-<ps>]
                             (recherche + telechargement verifie + application, sans mode expert)
                             (--migrate-to : migration vers une autre variante Sage / PrestaShop publiee ; a version egale
                              ou superieure ; la configuration du client est conservee, a controler ensuite.
                              --migrate-to auto : detecte les versions REELLES de Sage et de PrestaShop (base PrestaShop,
                              objets metiers Sage) et migre vers la variante qui leur correspond si elle est publiee)
  PrestaConnectUpdater detect [dossier d'installation]
                             (affiche les versions reelles de Sage / PrestaShop detectees et la variante probable ; lecture seule)
  PrestaConnectUpdater build-package ... --migrates-from <sage>-<ps>[;<sage>-<ps>...]
                             (paquet de migration : retire aussi, chez le client, les fichiers connus au catalogue
                              pour ces variantes d'origine et que la variante cible ne livre pas)
  Option commune : --trusted-key <fichier json> ajoute une cle de confiance (essais).
Codes de sortie : 0 = ok, 1 = refus/echec, 2 = erreur d'usage.";

        private static int Main(string[] args)
        {
            // An empty command line is handled before the try block: usage is printed and the exit
            // code is 2.
            if (args.Length == 0) { Console.WriteLine(Usage); return 2; }
            // Command names match case-insensitively, so "Apply" and "APPLY" both dispatch to
            // apply; options are matched the same way by Opt and Flag.
            var cmd = args[0].ToLowerInvariant();
            // The arguments are copied into a List so that Opt and Flag can remove consumed tokens
            // in place and leave only positionals.
            var rest = args.Skip(1).ToList();
            try
            {
                // --trusted-key is taken out before dispatch, so every command accepts it and it
                // is never read as a positional; a relative path resolves against the current
                // directory.
                var extraKey = Opt(rest, "--trusted-key");
                if (extraKey != null) TrustStore.Current.AddFile(Path.GetFullPath(extraKey));
                switch (cmd)
                {
                    case "keygen": return DistributionCommands.Keygen(rest);
                    case "sign": return DistributionCommands.Sign(rest);
                    case "publish": return DistributionCommands.Publish(rest);
                    case "withdraw": return DistributionCommands.Withdraw(rest);
                    case "check-update": return DistributionCommands.CheckUpdate(rest);
                    case "download": return DistributionCommands.Download(rest);
                    case "update": return DistributionCommands.Update(rest);
                    case "detect": return DistributionCommands.Detect(rest);
                    case "preflight": return DoPreflight(rest);
                    case "verify": return DoVerify(rest);
                    case "apply": return DoApply(rest);
                    case "restore": return DoRestore(rest);
                    case "check-refs": return DoCheckRefs(rest);
                    case "catalogue-add": return DoCatalogueAdd(rest);
                    case "catalogue-list": return DoCatalogueList(rest);
                    case "make-default-config": return DoMakeDefaultConfig(rest);
                    case "scan-leaks": return DoScanLeaks(rest);
                    case "build-package": return DoBuild(rest);
                    // An unknown command prints the usage and exits with 2, like a usage error.
                    default: Console.WriteLine(Usage); return 2;
                }
            }
            catch (Exception ex)
            {
                // Only the message is printed. This also catches the ArgumentException that Opt
                // throws for an option with no value, so that case exits with 1 rather than 2.
                Console.WriteLine("ERREUR : " + ex.Message);
                return 1;
            }
        }

        internal static int UsageError()
        {
            Console.WriteLine(Usage);
            return 2;
        }

        /// <summary>
        /// Removes every occurrence, ignoring case, and reports whether there was at least one;
        /// "--dry-run --DRY-RUN" leaves nothing behind and returns true.
        /// </summary>
        internal static bool Flag(List<string> a, string name)
        {
            return a.RemoveAll(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)) > 0;
        }

        /// <summary>
        /// Only the first occurrence is consumed, and the next token is taken as its value whatever
        /// it is, even another option name: "--out --app x" gives "--app" as the value of --out. A
        /// second copy of the option stays in the list. If the name is the last token, an
        /// ArgumentException is thrown and Main exits with 1.
        /// </summary>
        internal static string Opt(List<string> a, string name)
        {
            int i = a.FindIndex(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return null;
            if (i + 1 >= a.Count) throw new ArgumentException("Valeur manquante pour " + name);
            var value = a[i + 1];
            a.RemoveRange(i, 2);
            return value;
        }

        /// <summary>
        /// With no positional this falls back to the folder the running updater was loaded from; a
        /// relative path resolves against the current directory.
        /// </summary>
        internal static string Dir(string positional)
        {
            return Path.GetFullPath(positional ?? AppDomain.CurrentDomain.BaseDirectory);
        }

        private static int DoPreflight(List<string> a)
        {
            // Only the first leftover token is used; any further tokens are ignored.
            var dir = Dir(a.FirstOrDefault());
            // Passes 500 × 1024 × 1024 = 524,288,000 to Preflight.Run; the exit code depends only
            // on CanProceed, whatever else the report holds.
            var report = Preflight.Run(dir, 500L * 1024 * 1024);
            Console.Write(report.ToReport());
            return report.CanProceed ? 0 : 1;
        }

        private static int DoVerify(List<string> a)
        {
            // Options are taken out before the count check and before a[0] and a[1] are read as
            // the package and the folder.
            var migrate = DistributionCommands.MigrationOption(a);
            // After the options are removed, a[0] is the package and an optional a[1] is the
            // installation folder.
            if (a.Count < 1) { Console.WriteLine(Usage); return 2; }
            var info = InstallInfo.Read(Dir(a.Count > 1 ? a[1] : null));
            var package = UpdatePackage.Open(a[0]);
            // Warnings are read from the package after Verify has run; they are printed but never
            // cause a refusal.
            var errs = package.Verify(info, false, false, migrate);
            foreach (var w in package.Warnings) Console.WriteLine("  AVERTISSEMENT : " + w);
            Console.WriteLine("Paquet " + package.Manifest.Version + " (" + Variant.Describe(package.Manifest.SageVariant, package.Manifest.SageInterop, package.Manifest.PrestaShopVariant) + ", canal " + package.Manifest.Channel + ")");
            foreach (var err in errs) Console.WriteLine("  PROBLEME : " + err);
            // The verdict and the exit code depend only on the number of errors returned by
            // Verify.
            Console.WriteLine(errs.Count == 0 ? "=> Applicable." : "=> Refuse.");
            return errs.Count == 0 ? 0 : 1;
        }

        private static int DoApply(List<string> a)
        {
            // All flags and options are consumed inside the initializer before the count check, so
            // "apply --dry-run pkg.zip D:\App" leaves exactly [pkg.zip, D:\App] as positionals.
            var options = new UpdateOptions
            {
                DryRun = Flag(a, "--dry-run"),
                AllowUnvalidated = Flag(a, "--allow-unvalidated"),
                AllowSameVersion = Flag(a, "--allow-same-version"),
                BackupDir = Opt(a, "--backup-dir"),
                MigrateTo = DistributionCommands.MigrationOption(a)
            };
            if (a.Count < 1) { Console.WriteLine(Usage); return 2; }
            // The package path is made absolute against the current directory here, before the
            // engine runs.
            options.PackagePath = Path.GetFullPath(a[0]);
            options.InstallDir = Dir(a.Count > 1 ? a[1] : null);
            var engine = new UpdateEngine();
            // The result of UpdateEngine.Run is mapped straight to exit code 0 or 1.
            return engine.Run(options) ? 0 : 1;
        }

        /// <summary>Controle les references des fichiers livres d'une installation (build, poste de dev ou poste client).</summary>
        private static int DoCheckRefs(List<string> a)
        {
            var report = ReferenceChecker.Check(Dir(a.FirstOrDefault()));
            // Warnings are listed and counted, but only errors make the exit code 1.
            foreach (var w in report.Warnings) Console.WriteLine("AVERTISSEMENT : " + w);
            foreach (var e in report.Errors) Console.WriteLine("ERREUR : " + e);
            Console.WriteLine(report.Errors.Count == 0
                ? "References coherentes (" + report.Warnings.Count + " avertissement(s))."
                : report.Errors.Count + " erreur(s).");
            return report.Errors.Count == 0 ? 0 : 1;
        }

        private static int DoCatalogueAdd(List<string> a)
        {
            var catalogue = Opt(a, "--catalogue");
            var sage = Opt(a, "--sage");
            var ps = Opt(a, "--ps");
            var version = Opt(a, "--version");
            // --interop is optional and goes through Variant.NormalizeInterop; the other three
            // options and the positional source are required.
            var interop = Variant.NormalizeInterop(Opt(a, "--interop"));
            if (a.Count < 1 || catalogue == null || sage == null || ps == null || version == null) { Console.WriteLine(Usage); return 2; }
            var source = Path.GetFullPath(a[0]);
            // A source that is an existing folder is listed as a folder; anything else is treated
            // as a zip path.
            var relatives = Directory.Exists(source)
                ? ReleaseCatalogue.ListFolder(source)
                : ReleaseCatalogue.ListZip(source);
            // int.Parse throws on a non-numeric --sage or --ps; Main turns that into exit code 1,
            // not 2.
            var saved = ReleaseCatalogue.Save(Path.GetFullPath(catalogue), int.Parse(sage), interop, int.Parse(ps), version, relatives);
            // The printed count is taken before Save runs, which is why the message says the files
            // were listed before exclusions.
            Console.WriteLine("Catalogue : " + saved + " (" + relatives.Count + " fichier(s) listes avant exclusions).");
            return 0;
        }

        private static int DoCatalogueList(List<string> a)
        {
            var catalogue = Opt(a, "--catalogue");
            if (catalogue == null) { Console.WriteLine(Usage); return 2; }
            catalogue = Path.GetFullPath(catalogue);
            // A missing catalogue folder is reported but still exits with 0, because listing
            // nothing is not treated as a failure.
            if (!Directory.Exists(catalogue)) { Console.WriteLine("Catalogue vide ou inexistant : " + catalogue); return 0; }
            // Only the immediate subfolders are scanned and only their *.json files are listed,
            // each as "subfolder  filename"; files at the catalogue root or nested deeper are not
            // shown. Both levels are sorted by full path with the default string comparer.
            foreach (var variantFolder in Directory.GetDirectories(catalogue).OrderBy(x => x))
            {
                foreach (var file in Directory.GetFiles(variantFolder, "*.json").OrderBy(x => x))
                {
                    Console.WriteLine(Path.GetFileName(variantFolder) + "  " + Path.GetFileNameWithoutExtension(file));
                }
            }
            return 0;
        }

        private static int DoMakeDefaultConfig(List<string> a)
        {
            // Three positionals are required: the exe, the build's .exe.config and the output
            // path; any further tokens are ignored.
            if (a.Count < 3) { Console.WriteLine(Usage); return 2; }
            var count = DefaultConfigBuilder.CreateFile(
                Path.GetFullPath(a[0]), Path.GetFullPath(a[1]), Path.GetFullPath(a[2]));
            Console.WriteLine("Config livree ecrite : " + a[2] + " (" + count + " reglages, valeurs par defaut compilees).");
            return 0;
        }

        private static int DoScanLeaks(List<string> a)
        {
            if (a.Count < 2) { Console.WriteLine(Usage); return 2; }
            var folder = Path.GetFullPath(a[0]);
            var local = Path.GetFullPath(a[1]);
            // A missing local App.config is only a warning and exits with 0, so the check is
            // skipped without failing the caller; the scanned folder is not checked for existence
            // here.
            if (!File.Exists(local))
            {
                Console.WriteLine("AVERTISSEMENT : App.config local introuvable (" + local + ") : controle de fuite non realise.");
                return 0;
            }
            var result = LeakScanner.Scan(folder, local);
            foreach (var f in result.Findings) Console.WriteLine("FUITE : " + f);
            Console.WriteLine(result.Findings.Count == 0
                ? "Aucune fuite : " + result.CheckedValues + " valeur(s) sensible(s) du poste recherchee(s) dans " + result.CheckedFiles + " fichier(s)."
                : result.Findings.Count + " fuite(s) detectee(s).");
            // Any finding makes the exit code 1; the counts of checked values and files are shown
            // only when there are no findings.
            return result.Findings.Count == 0 ? 0 : 1;
        }

        private static int DoRestore(List<string> a)
        {
            // a[0] is the backup zip and the optional a[1] is the installation folder, which falls
            // back to the updater's own folder.
            if (a.Count < 1) { Console.WriteLine(Usage); return 2; }
            BackupService.Restore(Path.GetFullPath(a[0]), Dir(a.Count > 1 ? a[1] : null));
            Console.WriteLine("Fichiers restaures (la base n'est pas restauree).");
            return 0;
        }

        /// <summary>
        /// Resout un numero de variante pour build-package. Source de verite : PRESTACONNECT.exe dans --app.
        /// L'option saisie ne sert plus qu'a verifier : si elle differe de l'exe, l'exe l'emporte (avertissement).
        /// </summary>
        private static int ResolveNumber(string option, string typed, int? fromExe, bool exeFound, ref string missing)
        {
            int value = 0;
            // A non-numeric typed value always records a problem and returns 0, even when the exe
            // supplies a number: "--sage abc" with an exe built for 29 still makes DoBuild exit
            // with 2.
            bool typedOk = typed != null && int.TryParse(typed, out value);
            if (typed != null && !typedOk)
            {
                AddProblem(ref missing, option + " : valeur non numerique '" + typed + "'.");
                return 0;
            }
            // The exe value wins. A typed 28 against an exe built for 29 prints a warning and
            // returns 29; a matching or absent typed value returns 29 silently.
            if (fromExe.HasValue)
            {
                if (typedOk && value != fromExe.Value)
                {
                    Console.WriteLine("AVERTISSEMENT : " + option + " " + value + " ignore : PRESTACONNECT.exe est compile avec " + fromExe.Value + " (valeur de l'exe utilisee).");
                }
                return fromExe.Value;
            }
            // A typed value is used only when the exe gave no number; exeFound only changes the
            // wording, telling apart "no exe found" from "exe found but variant unreadable".
            if (typedOk)
            {
                Console.WriteLine("AVERTISSEMENT : " + option + " " + value + " non verifiable (" + (exeFound ? "variante illisible dans PRESTACONNECT.exe" : "aucun PRESTACONNECT.exe dans --app") + ") : valeur saisie utilisee.");
                return value;
            }
            // The 0 returned here is only a placeholder; the caller must check that missing is
            // still null before using any resolved value.
            AddProblem(ref missing, option + " est requis : " + (exeFound ? "la variante n'est pas lisible dans PRESTACONNECT.exe" : "aucun PRESTACONNECT.exe dans --app pour la deduire") + ".");
            return 0;
        }

        private static void AddProblem(ref string problems, string text)
        {
            // Problems are joined with a single space so that every one of them is printed on one
            // ERREUR line.
            problems = problems == null ? text : problems + " " + text;
        }

        /// <summary>Resout la version du paquet. Meme regle que <see cref="ResolveNumber"/> : l'exe dans --app fait foi.</summary>
        private static string ResolveText(string option, string typed, string fromExe, bool exeFound, ref string missing)
        {
            if (!string.IsNullOrEmpty(fromExe))
            {
                if (typed != null && typed != fromExe)
                {
                    Console.WriteLine("AVERTISSEMENT : " + option + " " + typed + " ignore : PRESTACONNECT.exe est en version " + fromExe + " (valeur de l'exe utilisee).");
                }
                return fromExe;
            }
            if (typed != null)
            {
                Console.WriteLine("AVERTISSEMENT : " + option + " " + typed + " non verifiable (" + (exeFound ? "version illisible" : "aucun PRESTACONNECT.exe dans --app") + ") : valeur saisie utilisee.");
                return typed;
            }
            AddProblem(ref missing, option + " est requis : aucun PRESTACONNECT.exe dans --app pour le deduire.");
            return null;
        }

        private static int DoBuild(List<string> a)
        {
            // These five options are consumed first because version and variant resolution depends
            // on them; tokens that no option consumes are ignored by this command.
            var app = Opt(a, "--app");
            var out_ = Opt(a, "--out");
            var typedVersion = Opt(a, "--version");
            var typedSage = Opt(a, "--sage");
            var typedPs = Opt(a, "--ps");
            if (app == null || out_ == null) { Console.WriteLine(Usage); return 2; }
            // Folders are split on ';', blank entries are dropped and the rest made absolute,
            // keeping their order because the first folder takes precedence in PackageBuilder.
            var appDirs = app.Split(';').Where(x => x.Trim().Length > 0).Select(Path.GetFullPath).ToList();
            // A value made only of separators, such as --app ";", leaves the list empty and is a
            // usage error.
            if (appDirs.Count == 0)
            {
                Console.WriteLine("ERREUR : --app est vide.");
                return 2;
            }
            foreach (var d in appDirs)
            {
                // Every folder must exist; the message gives the current directory because
                // relative paths are resolved from it.
                if (!Directory.Exists(d))
                {
                    Console.WriteLine("ERREUR : dossier de --app introuvable : " + d);
                    Console.WriteLine("         (un chemin relatif part du dossier courant : " + Directory.GetCurrentDirectory() + " ; preferer un chemin complet)");
                    return 2;
                }
            }
            // Source de verite : l'exe copie verbatim dans --app. Version et variante en sont lues ;
            // --version/--sage/--ps/--interop ne servent plus qu'a verifier (voir ResolveNumber/ResolveText).
            var exePath = appDirs.Select(d => Path.Combine(d, "PRESTACONNECT.exe")).FirstOrDefault(File.Exists);
            // The exe is taken from the first --app folder, in the order given, that contains
            // PRESTACONNECT.exe.
            int? exeSage = null, exePsv = null;
            string exeVersion = null, exeInterop = null;
            if (exePath != null)
            {
                // Any of the three outputs may be left null; a note from the reader is shown as a
                // warning, not an error.
                InstallInfo.ReadVariantFromExe(exePath, out exeSage, out exePsv, out exeInterop, out string note);
                if (note != null) Console.WriteLine("AVERTISSEMENT : " + note);
                // The version comes from the file's FileVersion resource, which can be null;
                // ResolveText then treats it as unreadable.
                exeVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath).FileVersion;
                // The summary is printed only when both the Sage and the PrestaShop numbers were
                // read.
                if (exeSage.HasValue && exePsv.HasValue)
                {
                    Console.WriteLine("Lu dans " + exePath + " : " + Variant.Describe(exeSage.Value, exeInterop, exePsv.Value) + " / version " + exeVersion);
                }
            }
            var typedInterop = Variant.NormalizeInterop(Opt(a, "--interop"));
            // L'inscription SageInterop de l'exe l'emporte sur --interop.
            var interop = exeInterop ?? typedInterop;
            // The conflict is only warned about when both values are present and differ; if the
            // exe has none, the typed value is used without comment.
            if (typedInterop != null && exeInterop != null && typedInterop != exeInterop)
            {
                Console.WriteLine("AVERTISSEMENT : --interop " + typedInterop + " ignore : PRESTACONNECT.exe est compile avec l'interop " + exeInterop + ".");
            }
            // A missing interop does not stop the build; if the exe gave no Sage number either,
            // the message shows an empty number.
            if (interop == null)
            {
                Console.WriteLine("AVERTISSEMENT : version de l'interop Sage inconnue (exe sans inscription SageInterop, build anterieur au Directory.Build.targets ?) : la variante ne sera identifiee que par le numero Sage " + exeSage + ", ambigu si plusieurs interop partagent ce numero (V12, V12.10, V12.20, V12.25 = 29).");
            }
            // All three values are resolved before checking, so every missing or invalid value is
            // reported together before exiting with 2.
            string missing = null;
            int sage = ResolveNumber("--sage", typedSage, exeSage, exePath != null, ref missing);
            int ps = ResolveNumber("--ps", typedPs, exePsv, exePath != null, ref missing);
            string version = ResolveText("--version", typedVersion, exeVersion, exePath != null, ref missing);
            if (missing != null)
            {
                Console.WriteLine("ERREUR : " + missing);
                return 2;
            }
            var validatedBy = Opt(a, "--validated-by");
            var previous = Opt(a, "--previous");
            var removed = Opt(a, "--removed");
            var reconfig = Opt(a, "--reconfig");
            var catalogue = Opt(a, "--catalogue");
            var skipRefCheck = Flag(a, "--skip-ref-check");
            var leakCheck = Opt(a, "--leak-check");
            var migratesFrom = Opt(a, "--migrates-from");
            var migrationSources = new List<MigrationTarget>();
            if (migratesFrom != null)
            {
                // Each non-empty, trimmed entry is parsed separately, so "29-91;12.25-91" gives
                // two sources; an invalid entry throws and exits with 1.
                foreach (var raw in migratesFrom.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0))
                {
                    migrationSources.Add(MigrationTarget.Parse(raw));
                }
            }
            var signKey = Opt(a, "--sign-key");
            var signPassword = DistributionCommands.Password(a, "--sign-password");
            // The manifest is seeded with the resolved values; RemovedFiles is never null, and
            // ReconfigurationRequired is true whenever --reconfig is given, even with an empty
            // text.
            var manifest = new ReleaseManifest
            {
                Version = version,
                MinSourceVersion = Opt(a, "--min-source"),
                SageVariant = sage,
                SageInterop = interop,
                PrestaShopVariant = ps,
                ReleaseNotes = Opt(a, "--notes"),
                RemovedFiles = removed == null
                    ? new List<string>()
                    : removed.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToList(),
                ReconfigurationRequired = reconfig != null,
                ReconfigurationNotes = reconfig
            };
            var scripts = Opt(a, "--scripts");
            // Each pair is an option name and its value; --catalogue is not checked here and is
            // passed to PackageBuilder as is.
            foreach (var check in new[] { new[] { "--scripts", scripts }, new[] { "--previous", previous } })
            {
                if (check[1] != null && !Directory.Exists(Path.GetFullPath(check[1])))
                {
                    Console.WriteLine("ERREUR : dossier de " + check[0] + " introuvable : " + Path.GetFullPath(check[1]));
                    return 2;
                }
            }
            // Only --validated-by marks the package as validated and sets the channel to stable,
            // dated with the local date as yyyy-MM-dd; otherwise the channel keeps the manifest's
            // default.
            if (validatedBy != null)
            {
                manifest.Validated = true;
                manifest.Channel = "stable";
                manifest.ValidatedBy = validatedBy;
                manifest.ValidatedOn = DateTime.Now.ToString("yyyy-MM-dd");
            }
            // The manifest returned by Build replaces the local one, and the summary below reads
            // its Files, Scripts and PackageSha256 from it. The reference check runs unless
            // --skip-ref-check was given.
            manifest = PackageBuilder.Build(appDirs, scripts == null ? null : Path.GetFullPath(scripts), Path.GetFullPath(out_), manifest,
                previous == null ? null : Path.GetFullPath(previous),
                catalogue == null ? null : Path.GetFullPath(catalogue),
                !skipRefCheck,
                leakCheck == null ? null : Path.GetFullPath(leakCheck),
                migrationSources);
            // RemovedFiles and PreviouslyShippedFiles are tested for null so that the summary
            // cannot throw.
            Console.WriteLine("Paquet : " + out_ + " (" + manifest.Files.Count + " fichiers, " + manifest.Scripts.Count + " scripts, " + (manifest.RemovedFiles == null ? 0 : manifest.RemovedFiles.Count) + " fichiers a supprimer (liste), " + (manifest.PreviouslyShippedFiles == null ? 0 : manifest.PreviouslyShippedFiles.Count) + " (catalogue), sha256 " + manifest.PackageSha256 + ")");
            if (signKey != null)
            {
                // The key is disposed by the using block; the signature is made over the sidecar
                // path that PackageBuilder derives from the output path, not over the zip itself.
                using (var key = Signer.LoadPrivateKey(Path.GetFullPath(signKey), signPassword))
                {
                    Console.WriteLine("Signature : " + Signer.SignFile(PackageBuilder.SidecarPath(Path.GetFullPath(out_)), key));
                }
            }
            else
            {
                // An unsigned package is still a successful build and exits with 0; only this
                // warning is printed.
                Console.WriteLine("AVERTISSEMENT : paquet non signe (--sign-key) : les clients dont l'Updater impose la signature le refuseront.");
            }
            // Without a catalogue or a previous build, no list of earlier files is given to the
            // builder, so this is warned about but not refused.
            if (catalogue == null && previous == null)
            {
                Console.WriteLine("AVERTISSEMENT : ni --catalogue ni --previous : les DLL devenues inutiles ne seront supprimees que si cette installation a deja ete mise a jour par l'Updater.");
            }
            return 0;
        }
    }
}
