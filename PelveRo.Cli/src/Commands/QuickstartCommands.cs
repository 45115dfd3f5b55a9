/*
 * Sets up a ready-to-use local sign-in database and prints the settings to connect to it. The
 * quickstart handler first creates the SQLite file and its schema if the Tenants table is missing.
 * It then generates ids, a client secret and bcrypt hashes, and inserts one tenant, one user and
 * one client credential over a single connection and command. Only the hashes are stored, while
 * the plain secret and password appear in the printed tables and JSON. A unique-constraint failure
 * is reported as an existing tenant and any other failure as a general error.
 */
using System.CommandLine;
using System.Security.Cryptography;
using PelveRo.Cli.UI;
using BCrypt.Net;
using Microsoft.Data.Sqlite;
using Spectre.Console;

namespace PelveRo.Cli.Commands;

public static class QuickstartCommands
{
    /// <summary>
    /// Every option has a default, so the command runs with no arguments at all and then writes to
    /// ./pelvero.db.
    /// </summary>
    public static Command CreateQuickstartCommand()
    {
        var nameOption = new Option<string>(
            name: "--name",
            getDefaultValue: () => "Local Dev",
            description: "Name for the tenant/app");
        nameOption.AddAlias("-n");

        var emailOption = new Option<string>(
            name: "--email",
            getDefaultValue: () => "dev@localhost",
            description: "Email for the test user");
        emailOption.AddAlias("-e");

        var passwordOption = new Option<string>(
            name: "--password",
            getDefaultValue: () => "Password123!",
            description: "Password for the test user");
        passwordOption.AddAlias("-p");

        var databaseOption = new Option<string>(
            name: "--database",
            getDefaultValue: () => "./pelvero.db",
            description: "Path to SQLite database");
        databaseOption.AddAlias("-d");

        // The port is used only to build the printed URLs, so they are right only when serve later
        // runs on the same port.
        var portOption = new Option<int>(
            name: "--port",
            getDefaultValue: () => 5000,
            description: "Port the server will run on (for output URLs)");

        var command = new Command("quickstart", "Create a tenant, client, and user in one command - ready to use immediately")
        {
            nameOption,
            emailOption,
            passwordOption,
            databaseOption,
            portOption
        };

        // Option objects are passed in the same order as the lambda parameters, and
        // System.CommandLine binds values by that position, so reordering one list without the
        // other swaps values.
        command.SetHandler(async (name, email, password, database, port) =>
        {
            await RunQuickstartAsync(name, email, password, database, port);
        }, nameOption, emailOption, passwordOption, databaseOption, portOption);

        return command;
    }

    private static async Task RunQuickstartAsync(
        string name,
        string email,
        string password,
        string databasePath,
        int port)
    {
        ConsoleUI.DisplayRule("PelveRo Quickstart");
        ConsoleUI.WriteBlankLine();

        // A relative path is resolved against the current working directory, so the same default
        // points at different files from different folders.
        var dbFullPath = Path.GetFullPath(databasePath);
        ConsoleUI.DisplayInfo($"Database: {dbFullPath}");

        // Schema setup, inserts and printing all sit in this try, so a failure at any step skips
        // the remaining steps and falls to one of the two handlers below.
        try
        {
            // Ensure database exists by running a simple query
            await EnsureDatabaseAsync(dbFullPath);

            // Generate IDs
            var tenantId = Guid.NewGuid();
            var userId = Guid.NewGuid();
            var clientId = GenerateClientId();
            var clientSecret = GenerateClientSecret();
            // Each bcrypt call makes a fresh salt, so the same password gives a different stored
            // hash on every run.
            var clientSecretHash = HashPassword(clientSecret);
            var passwordHash = HashPassword(password);
            // The random suffix makes subdomain clashes between runs unlikely, while a repeated
            // email still collides on the Tenants email index.
            var subdomain = GenerateSubdomain(name);

            // Create tenant
            await using var connection = new SqliteConnection($"Data Source={dbFullPath}");
            // The three inserts share one connection but no explicit transaction, so if a later
            // insert fails, the rows already written stay in the database.
            await connection.OpenAsync();

            // Insert tenant
            await using var cmd = connection.CreateCommand();
            // The tenant goes in first because the user and client rows carry its Id as TenantId,
            // a foreign key to Tenants. Ids are stored as text to match the TEXT key columns. The
            // verified and active flags are set to 1 so the tenant is usable at once.
            cmd.CommandText = @"
                INSERT INTO ""Tenants"" (""Id"", ""Name"", ""Email"", ""Subdomain"", ""IsVerified"", ""IsActive"", ""CreatedAt"", ""UpdatedAt"")
                VALUES (@Id, @Name, @Email, @Subdomain, 1, 1, datetime('now'), datetime('now'))";
            cmd.Parameters.AddWithValue("@Id", tenantId.ToString());
            cmd.Parameters.AddWithValue("@Name", name);
            cmd.Parameters.AddWithValue("@Email", email);
            cmd.Parameters.AddWithValue("@Subdomain", subdomain);
            // With the default email, a second run fails here on the email index, before any user
            // or client row exists.
            await cmd.ExecuteNonQueryAsync();

            // Insert user
            cmd.CommandText = @"
                INSERT INTO ""Users"" (""Id"", ""TenantId"", ""Email"", ""PasswordHash"", ""FirstName"", ""LastName"", ""EmailVerified"", ""IsActive"", ""CreatedAt"", ""UpdatedAt"")
                VALUES (@Id, @TenantId, @Email, @PasswordHash, @FirstName, @LastName, 1, 1, datetime('now'), datetime('now'))";
            // The command object is reused, so the previous statement's parameters are cleared
            // first; otherwise the old @Id and @Email would remain in the collection next to the
            // new ones.
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@Id", userId.ToString());
            cmd.Parameters.AddWithValue("@TenantId", tenantId.ToString());
            cmd.Parameters.AddWithValue("@Email", email);
            cmd.Parameters.AddWithValue("@PasswordHash", passwordHash);
            cmd.Parameters.AddWithValue("@FirstName", "Dev");
            cmd.Parameters.AddWithValue("@LastName", "User");
            await cmd.ExecuteNonQueryAsync();

            // Insert client credentials
            cmd.CommandText = @"
                INSERT INTO ""ClientCredentials"" (""Id"", ""TenantId"", ""ClientId"", ""ClientSecretHash"", ""Name"", ""Description"", ""IsActive"", ""CreatedAt"")
                VALUES (@Id, @TenantId, @ClientId, @ClientSecretHash, @Name, @Description, 1, datetime('now'))";
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@Id", Guid.NewGuid().ToString());
            cmd.Parameters.AddWithValue("@TenantId", tenantId.ToString());
            cmd.Parameters.AddWithValue("@ClientId", clientId);
            cmd.Parameters.AddWithValue("@ClientSecretHash", clientSecretHash);
            cmd.Parameters.AddWithValue("@Name", $"{name} Client");
            cmd.Parameters.AddWithValue("@Description", "Auto-generated client for local development");
            await cmd.ExecuteNonQueryAsync();

            ConsoleUI.DisplaySuccess("Quickstart complete! Your local OAuth server is ready.");
            ConsoleUI.WriteBlankLine();

            // Display configuration
            var authority = $"https://localhost:{port}";

            var table = new Table()
                .Border(TableBorder.Rounded)
                .BorderColor(Color.Green)
                .AddColumn(new TableColumn("[bold]Setting[/]").LeftAligned())
                .AddColumn(new TableColumn("[bold]Value[/]").LeftAligned());

            table.AddRow("Authority", $"[cyan]{authority}[/]");
            table.AddRow("Client ID", $"[yellow]{clientId}[/]");
            // This is the only place the plain client secret appears, because the database keeps
            // just its bcrypt hash.
            table.AddRow("Client Secret", $"[yellow]{clientSecret}[/]");
            table.AddRow("Tenant ID", $"[dim]{tenantId}[/]");
            table.AddRow("Login URL", $"[cyan]{authority}/login/{subdomain}[/]");

            AnsiConsole.Write(
                new Panel(table)
                    .Header("[bold green]OAuth Configuration[/]")
                    .BorderColor(Color.Green));

            ConsoleUI.WriteBlankLine();

            // Display test user
            var testUserTable = new Table()
                .Border(TableBorder.Rounded)
                .BorderColor(Color.Blue)
                .AddColumn(new TableColumn("[bold]Setting[/]").LeftAligned())
                .AddColumn(new TableColumn("[bold]Value[/]").LeftAligned());

            testUserTable.AddRow("Email", $"[yellow]{email.EscapeMarkup()}[/]");
            testUserTable.AddRow("Password", $"[yellow]{password.EscapeMarkup()}[/]");

            AnsiConsole.Write(
                new Panel(testUserTable)
                    .Header("[bold blue]Test User Credentials[/]")
                    .BorderColor(Color.Blue));

            ConsoleUI.WriteBlankLine();

            ConsoleUI.DisplayPanel("Next Steps",
                $"""
                1. Start the server:
                   [yellow]ndaz serve[/]

                2. Configure your app with the settings above

                3. Test login at:
                   [cyan]{authority}/login/{subdomain}[/]
                """,
                Color.White);

            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayInfo("Copy-paste for appsettings.json:");

            // Also show the raw JSON for easy copy-paste
            var jsonConfig = $$"""
                "Authentication": {
                  "Authority": "{{authority}}",
                  "ClientId": "{{clientId}}",
                  "ClientSecret": "{{clientSecret}}"
                }
                """;

            // The $$ raw string keeps single braces literal and fills in only the {{...}} holes.
            // The result is a fragment to paste inside an existing JSON object, not a whole file.
            AnsiConsole.Write(
                new Panel(jsonConfig)
                    .BorderColor(Color.Grey));
        }
        catch (SqliteException ex) when (ex.Message.Contains("UNIQUE constraint failed"))
        {
            ConsoleUI.WriteBlankLine();
            // This branch is reached only when the exception filter matches a unique-constraint
            // message from SQLite.
            ConsoleUI.DisplayWarning("A tenant with this email or subdomain already exists.");
            ConsoleUI.DisplayInfo("Try a different name: ndaz quickstart --name \"My Other App\"");
        }
        catch (Exception ex)
        {
            ConsoleUI.WriteBlankLine();
            // Any other error, such as an unwritable path or an existing Tenants table lacking
            // these columns, is shown as a message, and the handler returns normally.
            ConsoleUI.DisplayError($"Quickstart failed: {ex.Message}");
        }
    }

    /// <summary>
    /// SQLite creates the file on open but not missing folders, hence the directory step. Only the
    /// Tenants table is checked, so an existing file that has Tenants is left as it is, even if
    /// other tables are absent.
    /// </summary>
    private static async Task EnsureDatabaseAsync(string dbPath)
    {
        // Ensure directory exists
        var directory = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Check if database has tables
        await using var connection = new SqliteConnection($"Data Source={dbPath}");
        await connection.OpenAsync();

        await using var checkCmd = connection.CreateCommand();
        checkCmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='Tenants'";
        var result = await checkCmd.ExecuteScalarAsync();

        if (result == null)
        {
            // Database needs initialization - create the tables directly
            ConsoleUI.DisplayInfo("Initializing database...");
            await using var schemaCmd = connection.CreateCommand();
            schemaCmd.CommandText = GetMinimalSchema();
            // Microsoft.Data.Sqlite runs the multi-statement script one statement at a time in
            // this single call, and IF NOT EXISTS lets it pass over tables and indexes that
            // already exist.
            await schemaCmd.ExecuteNonQueryAsync();
            ConsoleUI.DisplaySuccess("Database initialized.");
        }
    }

    /// <summary>
    /// Besides the three tables the quickstart fills, the script creates tables for authorization
    /// codes and refresh tokens. Its unique indexes on tenant email, subdomain, client id and
    /// per-tenant user email are what raise the constraint errors handled above.
    /// </summary>
    private static string GetMinimalSchema()
    {
        return """
            CREATE TABLE IF NOT EXISTS "Tenants" (
                "Id" TEXT PRIMARY KEY,
                "Name" TEXT NOT NULL,
                "Email" TEXT NOT NULL,
                "Subdomain" TEXT NOT NULL,
                "IsVerified" INTEGER NOT NULL DEFAULT 0,
                "IsActive" INTEGER NOT NULL DEFAULT 0,
                "VerificationToken" TEXT,
                "VerificationTokenExpiry" TEXT,
                "CreatedAt" TEXT NOT NULL DEFAULT (datetime('now')),
                "UpdatedAt" TEXT NOT NULL DEFAULT (datetime('now'))
            );
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_Tenants_Email" ON "Tenants" ("Email");
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_Tenants_Subdomain" ON "Tenants" ("Subdomain");

            CREATE TABLE IF NOT EXISTS "Users" (
                "Id" TEXT PRIMARY KEY,
                "TenantId" TEXT NOT NULL,
                "Email" TEXT NOT NULL,
                "PasswordHash" TEXT NOT NULL,
                "FirstName" TEXT NOT NULL,
                "LastName" TEXT NOT NULL,
                "ProfilePicture" TEXT,
                "EmailVerified" INTEGER NOT NULL DEFAULT 0,
                "IsActive" INTEGER NOT NULL DEFAULT 1,
                "CreatedAt" TEXT NOT NULL DEFAULT (datetime('now')),
                "UpdatedAt" TEXT NOT NULL DEFAULT (datetime('now')),
                FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id") ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS "IX_Users_TenantId" ON "Users" ("TenantId");
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_Users_TenantId_Email" ON "Users" ("TenantId", "Email");

            CREATE TABLE IF NOT EXISTS "ClientCredentials" (
                "Id" TEXT PRIMARY KEY,
                "TenantId" TEXT NOT NULL,
                "ClientId" TEXT NOT NULL,
                "ClientSecretHash" TEXT NOT NULL,
                "Name" TEXT NOT NULL,
                "Description" TEXT,
                "IsActive" INTEGER NOT NULL DEFAULT 1,
                "CreatedAt" TEXT NOT NULL DEFAULT (datetime('now')),
                "LastUsedAt" TEXT,
                "RevokedAt" TEXT,
                FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id") ON DELETE CASCADE
            );
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_ClientCredentials_ClientId" ON "ClientCredentials" ("ClientId");
            CREATE INDEX IF NOT EXISTS "IX_ClientCredentials_TenantId" ON "ClientCredentials" ("TenantId");

            CREATE TABLE IF NOT EXISTS "AuthorizationCodes" (
                "Id" TEXT PRIMARY KEY,
                "Code" TEXT NOT NULL,
                "TenantId" TEXT NOT NULL,
                "ClientId" TEXT NOT NULL,
                "UserId" TEXT,
                "RedirectUri" TEXT NOT NULL,
                "Scope" TEXT,
                "State" TEXT,
                "CodeChallenge" TEXT,
                "CodeChallengeMethod" TEXT,
                "Nonce" TEXT,
                "ExpiresAt" TEXT NOT NULL,
                "IsUsed" INTEGER NOT NULL DEFAULT 0,
                "CreatedAt" TEXT NOT NULL DEFAULT (datetime('now')),
                FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id") ON DELETE CASCADE,
                FOREIGN KEY ("UserId") REFERENCES "Users" ("Id") ON DELETE SET NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_AuthorizationCodes_Code" ON "AuthorizationCodes" ("Code");

            CREATE TABLE IF NOT EXISTS "RefreshTokens" (
                "Id" TEXT PRIMARY KEY,
                "TenantId" TEXT NOT NULL,
                "UserId" TEXT NOT NULL,
                "ClientId" TEXT,
                "Token" TEXT NOT NULL,
                "ExpiresAt" TEXT NOT NULL,
                "CreatedAt" TEXT NOT NULL DEFAULT (datetime('now')),
                "IsRevoked" INTEGER NOT NULL DEFAULT 0,
                FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id") ON DELETE CASCADE,
                FOREIGN KEY ("UserId") REFERENCES "Users" ("Id") ON DELETE CASCADE
            );
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_RefreshTokens_Token" ON "RefreshTokens" ("Token");
            """;
    }

    /// <summary>
    /// The 7-character client_ prefix is followed by a GUID's 32 hex digits, and the result is cut
    /// to 24 characters. That leaves 17 random hex digits, as in client_3f9a0c1b2d4e5f607.
    /// </summary>
    private static string GenerateClientId()
    {
        return $"client_{Guid.NewGuid():N}"[..24];
    }

    /// <summary>
    /// The 32 random bytes from the system cryptographic generator Base64-encode to 44 characters
    /// with one trailing =. Swapping + and / for - and _ makes them URL-safe, trimming leaves 43,
    /// and the slice keeps 32 characters, about 192 bits of randomness.
    /// </summary>
    private static string GenerateClientSecret()
    {
        var bytes = new byte[32];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return Convert.ToBase64String(bytes).Replace("+", "-").Replace("/", "_").TrimEnd('=')[..32];
    }

    /// <summary>
    /// Spaces and underscores become hyphens, and any other character that is not a letter or digit
    /// is dropped; non-ASCII letters are kept. A hyphen and 4 random hex digits are then appended,
    /// so Local Dev becomes local-dev-3f9a. An empty or all-symbol name yields only the hyphen and
    /// suffix, such as -3f9a.
    /// </summary>
    private static string GenerateSubdomain(string name)
    {
        var cleaned = new string(name.ToLowerInvariant()
            .Replace(" ", "-")
            .Replace("_", "-")
            .Where(c => char.IsLetterOrDigit(c) || c == '-')
            .ToArray());

        var suffix = Guid.NewGuid().ToString("N")[..4];
        return $"{cleaned}-{suffix}";
    }

    /// <summary>
    /// Serves both the user password and the client secret, using bcrypt work factor 10 (2^10
    /// rounds) and the 2a revision, so every hash starts with $2a$10$.
    /// </summary>
    private static string HashPassword(string password)
    {
        return BCrypt.Net.BCrypt.HashPassword(password, BCrypt.Net.BCrypt.GenerateSalt(10, 'a'));
    }
}
