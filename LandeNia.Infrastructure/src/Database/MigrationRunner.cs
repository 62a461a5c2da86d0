/*
 * Brings the SQLite schema up to date from SQL scripts embedded in this assembly. Migrate first
 * ensures the version table exists and reads the highest applied number. It then runs each newer
 * script in its own transaction, together with the row that records it. Script numbers are parsed
 * from the resource file names, taking the digits before the first underscore after the prefix.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace LandeNia.Infrastructure.Database;

/// <summary>
/// Applies embedded SQL migrations in ascending version order. Idempotent: each migration
/// runs once and its version number is recorded in the schema_version table.
/// </summary>
public sealed class MigrationRunner
{
    private const string ResourcePrefix = "LandeNia.Infrastructure.Database.Migrations.";
    private readonly ISqliteConnectionFactory _factory;
    private readonly ILogger<MigrationRunner> _logger;

    public MigrationRunner(ISqliteConnectionFactory factory, ILogger<MigrationRunner> logger)
    {
        _factory = factory;
        _logger = logger;
    }

    public void Migrate()
    {
        using var connection = _factory.Create();

        using (var bootstrap = connection.CreateCommand())
        {
            // Creating the version table first lets the MAX query below work on a brand-new
            // database.
            bootstrap.CommandText = "CREATE TABLE IF NOT EXISTS schema_version (version INTEGER NOT NULL PRIMARY KEY);";
            bootstrap.ExecuteNonQuery();
        }

        int current;
        using (var read = connection.CreateCommand())
        {
            // An empty table gives 0, so every discovered script runs on a first start.
            read.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_version;";
            current = Convert.ToInt32(read.ExecuteScalar());
        }

        foreach (var (version, resourceName) in DiscoverMigrations())
        {
            // Only the highest recorded version is compared, so a script numbered below it is
            // skipped even if it was never recorded.
            if (version <= current) continue;
            _logger.LogInformation("Applying migration {Version} ({Resource})", version, resourceName);
            var sql = ReadResource(resourceName);

            // The script and its version row commit together; if the script throws, neither is
            // kept, and the next Migrate retries it.
            using var tx = connection.BeginTransaction();
            using (var apply = connection.CreateCommand())
            {
                apply.Transaction = tx;
                apply.CommandText = sql;
                // The whole script, which may hold several statements, is sent as one command
                // text.
                apply.ExecuteNonQuery();
            }
            using (var record = connection.CreateCommand())
            {
                record.Transaction = tx;
                record.CommandText = "INSERT INTO schema_version(version) VALUES ($v);";
                record.Parameters.AddWithValue("$v", version);
                record.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    private static IEnumerable<(int Version, string ResourceName)> DiscoverMigrations()
    {
        // Names that parse to 0 are dropped, which covers non-numeric prefixes and a literal 0;
        // ToList fixes the sorted order before Migrate iterates.
        return typeof(MigrationRunner).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal) && n.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
            .Select(n => (Version: ParseVersion(n), ResourceName: n))
            .Where(x => x.Version > 0)
            .OrderBy(x => x.Version)
            .ToList();
    }

    private static int ParseVersion(string resourceName)
    {
        var file = resourceName[ResourcePrefix.Length..];
        var separator = file.IndexOf('_');
        // For "…Migrations.003_init.sql" the part before the underscore, "003", parses to 3; a
        // name with no underscore tries the whole remainder, such as "003.sql", which fails and
        // gives 0.
        return int.TryParse(separator > 0 ? file[..separator] : file, out var version) ? version : 0;
    }

    private static string ReadResource(string resourceName)
    {
        // A missing resource throws instead of applying an empty script.
        using var stream = typeof(MigrationRunner).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Migration resource not found: {resourceName}");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
