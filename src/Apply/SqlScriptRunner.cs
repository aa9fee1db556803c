/*
 * Begin returns a session that holds one connection and one open transaction. Each manifest script
 * not yet in dbo.UpdaterSchemaVersion runs inside that transaction as GO-separated batches, and a
 * journal row is written for it. Nothing is committed until the caller calls Commit. Rollback or
 * Dispose undoes every script and journal row and closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using PrestaConnect.Updater.Detection;
using PrestaConnect.Updater.Manifest;

namespace PrestaConnect.Updater.Apply
{
    /// <summary>Execution DIFFEREE des scripts SQL : ils restent dans une transaction ouverte jusqu'a la fin
    /// de la mise a jour, puis sont valides ou annules.</summary>
    public static class SqlScriptRunner
    {
        /// <summary>
        /// Runs the manifest scripts in one open transaction, recording progress in UpdaterSchemaVersion; the caller commits or rolls back.
        /// </summary>
        public static SqlUpdateSession Begin(string connectionString, string scriptsDir, IList<ManifestScript> scripts, Action<string> log)
        {
            var session = new SqlUpdateSession();
            // With no scripts, no connection is opened, so Pending is false and Commit or Rollback
            // do nothing.
            if (scripts == null || scripts.Count == 0) return session;
            try { session.Run(connectionString, scriptsDir, scripts, log); }
            catch { session.Dispose(); throw; }
            return session;
        }

        internal static Dictionary<string, string> ReadJournal(SqlConnection cn, SqlTransaction tx)
        {
            // Script names are matched case-insensitively, so "A.sql" and "a.sql" count as the
            // same journal entry.
            var journal = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SqlCommand("SELECT ScriptName, Checksum FROM dbo.UpdaterSchemaVersion", cn, tx))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) journal[r.GetString(0)] = r.GetString(1).Trim();
            return journal;
        }

        /// <summary>
        /// GO is a client-side separator, so each piece is sent alone: "CREATE ...\nGO\nINSERT ..."
        /// gives two batches.
        /// </summary>
        internal static string[] Batches(string sql) => GoLine.Split(sql);

        /// <summary>
        /// Multiline makes ^ and $ match per line: only a line holding GO, optionally followed by a
        /// -- comment, splits.
        /// </summary>
        private static readonly Regex GoLine = new Regex("^\\s*GO\\s*(?:--.*)?$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
    }

    /// <summary>Transaction de mises a jour SQL ouverte : validee a la fin, ou annulee sur echec.</summary>
    public sealed class SqlUpdateSession : IDisposable
    {
        private SqlConnection _cn;
        private SqlTransaction _tx;

        public bool Pending { get { return _tx != null; } }
        public List<string> Applied { get; } = new List<string>();

        internal void Run(string connectionString, string scriptsDir, IList<ManifestScript> scripts, Action<string> log)
        {
            // Only the connect timeout is forced to 15 seconds; the rest of the connection string
            // is kept.
            var b = new SqlConnectionStringBuilder(connectionString) { ConnectTimeout = 15 };
            _cn = new SqlConnection(b.ConnectionString);
            _cn.Open();
            _tx = _cn.BeginTransaction();
            // The journal table is ensured inside the transaction, so its creation is rolled back
            // too.
            SchemaVersionStore.EnsureTable(_cn, _tx);
            var journal = SqlScriptRunner.ReadJournal(_cn, _tx);
            foreach (var s in scripts)
            {
                string applied;
                if (journal.TryGetValue(s.Name, out applied))
                {
                    // The same name with a different hash stops the whole update; Begin then rolls
                    // everything back.
                    if (!string.Equals(applied, s.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Script " + s.Name + " deja applique avec un contenu different (checksum journal " + applied + ").");
                    log("  SQL " + s.Name + " : deja applique, ignore."); continue;
                }
                var sql = File.ReadAllText(Path.Combine(scriptsDir, s.Name));
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    foreach (var raw in SqlScriptRunner.Batches(sql))
                    {
                        var t = raw.Trim();
                        // Empty pieces, such as text after a final GO, are skipped.
                        if (t.Length == 0) continue;
                        // CommandTimeout 0 lets long migrations run without a time limit.
                        using (var c = new SqlCommand(t, _cn, _tx) { CommandTimeout = 0 }) c.ExecuteNonQuery();
                    }
                    // The journal row shares the transaction, so after a rollback the script runs
                    // again next time.
                    using (var c = new SqlCommand("INSERT INTO dbo.UpdaterSchemaVersion (ScriptName, Checksum, AppliedBy, DurationMs) VALUES (@n, @c, @u, @d)", _cn, _tx))
                    {
                        c.Parameters.AddWithValue("@n", s.Name);
                        c.Parameters.AddWithValue("@c", s.Sha256);
                        c.Parameters.AddWithValue("@u", Environment.UserName);
                        c.Parameters.AddWithValue("@d", (int)sw.ElapsedMilliseconds);
                        c.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    // Any batch or journal failure is rethrown with the script name.
                    throw new InvalidOperationException("Echec du script " + s.Name + " (toute la mise a jour de la base est annulee) : " + ex.Message, ex);
                }
                log("  SQL " + s.Name + " : execute dans la transaction (" + sw.ElapsedMilliseconds + " ms), valide a la fin de la mise a jour.");
                Applied.Add(s.Name);
            }
        }

        /// <summary>Valide les scripts executes.</summary>
        public void Commit()
        {
            if (_tx == null) return;
            // _tx is cleared so a later Rollback or Dispose no longer touches the committed
            // transaction.
            _tx.Commit(); _tx.Dispose(); _tx = null;
            Close();
        }
        /// <summary>Annule les scripts (avant le flip ou apres echec) — un retour a l'etat initial doit etre sans trace.</summary>
        public void Rollback()
        {
            // Rollback errors are swallowed so the connection is still closed, for example when it
            // has already dropped.
            if (_tx != null) { try { _tx.Rollback(); } catch { } _tx.Dispose(); _tx = null; }
            Close();
        }
        private void Close() { if (_cn != null) { _cn.Dispose(); _cn = null; } }
        /// <summary>
        /// Disposing without Commit rolls back.
        /// </summary>
        public void Dispose() { Rollback(); }
    }
}
