using System.Collections.Generic;
using System.Data.SqlClient;

namespace PrestaConnect.Updater.Detection
{
    /// <summary>
    /// Table d'audit posee par l'Updater lui-meme sur la base (1ere execution). Aucun
    /// script de paquet n'a besoin de la creer : ils doivent *** TOUS *** etre
    /// idempotents, meme sur la premiere execution.
    /// </summary>
    public static class SchemaVersionStore
    {
        public const string TableName = "UpdaterSchemaVersion";

        /// <summary>
        /// The OBJECT_ID guard makes this safe to run on every execution. ScriptName is the primary
        /// key, so recording the same script twice fails.
        /// </summary>
        public const string CreateTableSql =
@"IF OBJECT_ID(N'dbo.UpdaterSchemaVersion', N'U') IS NULL
CREATE TABLE dbo.UpdaterSchemaVersion (
  ScriptName  nvarchar(260) NOT NULL CONSTRAINT PK_UpdaterSchemaVersion PRIMARY KEY,
  Checksum    char(64)      NOT NULL,
  AppliedOn   datetime      NOT NULL CONSTRAINT DF_UpdaterSchemaVersion_AppliedOn DEFAULT (GETDATE()),
  AppliedBy   nvarchar(128) NULL,
  DurationMs  int           NULL,
  Baseline    bit           NOT NULL CONSTRAINT DF_UpdaterSchemaVersion_Baseline DEFAULT (0)
);";

        public static bool TableExists(SqlConnection cn)
        {
            // The CASE returns an int, which matches the cast below.
            using (var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.UpdaterSchemaVersion', N'U') IS NULL THEN 0 ELSE 1 END", cn))
                return (int)cmd.ExecuteScalar() == 1;
        }

        public static void EnsureTable(SqlConnection cn, SqlTransaction tx = null)
        {
            using (var cmd = new SqlCommand(CreateTableSql, cn, tx)) cmd.ExecuteNonQuery();
        }

        /// <summary>Scripts deja rejoues, tels qu'enregistres (apply ET baseline).</summary>
        public static List<string> ReadApplied(SqlConnection cn)
        {
            var applied = new List<string>();
            // With no table there is nothing applied, and an empty list is returned instead of a
            // query error.
            if (!TableExists(cn)) return applied;
            // Rows are ordered by application time, with ScriptName breaking ties between rows
            // that have the same AppliedOn.
            using (var cmd = new SqlCommand("SELECT ScriptName FROM dbo.UpdaterSchemaVersion ORDER BY AppliedOn, ScriptName", cn))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) applied.Add(r.GetString(0));
            return applied;
        }
    }
}
