/*
 * Creates the SQLite tables on first start by running a SQL script embedded in the assembly, and
 * skips the work when the schema is already there. InitializeAsync opens its own connection from
 * the stored connection string and treats an existing Tenants table as proof that the schema
 * exists. Otherwise it runs the script and checks that at least one table now exists. The two
 * static helpers let startup code find the database file and create its folder before the first
 * connection opens.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Reflection;

namespace PelveRo.Server.Database;

/// <summary>
/// Initializes the SQLite database schema (creates tables if they don't exist)
/// </summary>
public class SqliteSchemaInitializer
{
    private readonly string _connectionString;
    private readonly ILogger<SqliteSchemaInitializer> _logger;

    public SqliteSchemaInitializer(string connectionString, ILogger<SqliteSchemaInitializer> logger)
    {
        _connectionString = connectionString;
        _logger = logger;
    }

    /// <summary>
    /// Initializes the database schema by executing the embedded SQL script
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing SQLite database at {Path}...", GetDatabasePath(_connectionString));

        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        // Check if tables already exist (idempotency)
        var tablesExist = await CheckTablesExistAsync(connection);
        // Only the Tenants table is checked, so a database that has it is left untouched even if
        // other tables are absent.
        if (tablesExist)
        {
            _logger.LogInformation("Database schema already exists, skipping initialization.");
            return;
        }

        // Load the embedded schema SQL
        var schemaSql = GetEmbeddedSchema();
        _logger.LogInformation("Loaded schema SQL ({Length} chars)", schemaSql.Length);

        await using var command = connection.CreateCommand();
        // The whole script goes in as one command text. A SQL error is logged and rethrown, so the
        // failure reaches the caller and initialization does not report success.
        command.CommandText = schemaSql;
        
        try
        {
            await command.ExecuteNonQueryAsync();
        }
        catch (SqliteException ex)
        {
            _logger.LogError(ex, "Failed to execute schema SQL");
            throw;
        }
        
        // Verify tables were created
        await using var verifyCommand = connection.CreateCommand();
        verifyCommand.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table'";
        // COUNT(*) counts every table in the file, not only those the script created.
        var tableCount = (long)(await verifyCommand.ExecuteScalarAsync() ?? 0);
        
        if (tableCount == 0)
        {
            throw new InvalidOperationException("Schema executed but no tables were created. Check the SQL syntax.");
        }
        
        _logger.LogInformation("Database schema initialized successfully ({TableCount} tables created).", tableCount);
    }

    /// <summary>
    /// Checks if the core tables already exist in the database
    /// </summary>
    private async Task<bool> CheckTablesExistAsync(SqliteConnection connection)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='Tenants'";
        var result = await command.ExecuteScalarAsync();
        // ExecuteScalarAsync yields null when the query returns no row, which means Tenants is
        // absent.
        return result != null;
    }

    /// <summary>
    /// Gets the embedded SQLite schema SQL
    /// </summary>
    private string GetEmbeddedSchema()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The script must be embedded under exactly this manifest name; if no such resource
        // exists, the next line throws.
        var resourceName = "PelveRo.Server.Database.sqlite-schema.sql";

        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{resourceName}' not found.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Gets the database file path from the connection string
    /// </summary>
    public static string GetDatabasePath(string connectionString)
    {
        var builder = new SqliteConnectionStringBuilder(connectionString);
        // For example, "Data Source=data/auth.db" yields "data/auth.db".
        return builder.DataSource;
    }

    /// <summary>
    /// Ensures the directory for the database file exists
    /// </summary>
    public static void EnsureDirectoryExists(string databasePath)
    {
        // Relative paths resolve against the process's current directory. GetDirectoryName returns
        // null for a filesystem root, and the empty check skips that case.
        var directory = Path.GetDirectoryName(Path.GetFullPath(databasePath));
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }
}
