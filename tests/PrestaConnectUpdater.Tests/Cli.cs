/*
 * Test helpers that run the repository's updater script through bash and prepare scratch
 * installations for it. Root is found once, by walking up from the test binaries' folder to the
 * first folder holding a file named "updater"; Run and Install both rely on it. Exec returns the
 * exit code with stdout followed by stderr. Install copies a built installation into a fresh temp
 * folder, and UseDatabase then edits that copy's config, so Install must come first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace PrestaConnectUpdater.Tests
{
    /// <summary>Runs the built updater as a user does (the README's start command) on scratch folders.</summary>
    internal static class Cli
    {
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "updater"))) d = d.Parent;
            if (d == null) throw new InvalidOperationException("Racine du depot introuvable.");
            return d.FullName;
        }

        public static (int Code, string Out) Run(params string[] args) => Exec("bash", Path.Combine(Root, "updater"), args);

        public static (int Code, string Out) Exec(string file, string first, params string[] args)
        {
            var psi = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            var all = new StringBuilder(Quote(first));
            // Each argument goes through Quote, so spaces survive and a"b is passed as "a\"b".
            foreach (var a in args) all.Append(' ').Append(Quote(a));
            psi.Arguments = all.ToString();
            using (var p = Process.Start(psi))
            {
                // Stderr is drained asynchronously while stdout is read, so a full stderr pipe
                // cannot block the child; its text is appended after stdout, not interleaved.
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output + err.Result);
            }
        }

        private static string Quote(string a) => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        /// <summary>A new empty folder under the system temp folder.</summary>
        public static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "pcu-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Points the installation's PRESTACONNECT connection string at a new database of the SQL Server
        /// stand-in that test.sh started; returns that database's SQLite file.
        /// </summary>
        public static string UseDatabase(string inst)
        {
            string catalog = "PC" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string cfg = Path.Combine(inst, "PRESTACONNECT.exe.config");
            // Only the exact default connection string is replaced; any other text leaves the
            // config unchanged while a catalog path is still returned.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Data Source=(local);Initial Catalog=PRESTACONNECT;Integrated Security=True",
                "Data Source=127.0.0.1," + Environment.GetEnvironmentVariable("PC_SQLSERVER_PORT") + ";Initial Catalog=" + catalog + ";User ID=sa;Password=pc"));
            return Path.Combine(Environment.GetEnvironmentVariable("PC_SQLSERVER_DATA"), catalog + ".db");
        }

        /// <summary>A copy of a stand-in installation built by build.sh (build/host/&lt;name&gt;).</summary>
        public static string Install(string name, string dest = null)
        {
            dest = dest ?? Path.Combine(NewDir(), "inst");
            Directory.CreateDirectory(dest);
            // Only top-level files are copied, and File.Copy throws if a given dest already holds
            // one of them.
            foreach (var f in Directory.GetFiles(Path.Combine(Root, "build", "host", name)))
                File.Copy(f, Path.Combine(dest, Path.GetFileName(f)));
            return dest;
        }
    }
}
