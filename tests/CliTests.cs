/*
 * The CLI's jobs, run as a user runs `pelvero`: its own process with its own HOME, against the
 * fixture's server, a server it starts itself, the dashboard project and the cloud stand-in.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace PelveRo.Tests;

/// <summary>
/// Tests in the same xUnit collection never run in parallel, so these tests share the fixture's
/// database, tenant and credentials without racing each other.
/// </summary>
[Collection("server")]
public class CliTests(ServerFixture server)
{
    /// <summary>
    /// Tenant id as text, because every CLI argument is a string.
    /// </summary>
    private string Tenant => server.TenantId.ToString();

    /// <summary>
    /// Builds a fresh HOME that points at the fixture's server and stores the fixture's client id
    /// and secret, for tests that need an authorised CLI. Tests of the unconfigured CLI use NewHome
    /// directly instead.
    /// </summary>
    private async Task<string> AuthorizedHome()
    {
        var home = server.NewHome();
        await server.CliIn(home, "config", "set-api", server.BaseUrl);
        await server.CliIn(home, "config", "auth", server.ClientId, server.ClientSecret);
        return home;
    }

    [Fact]
    public async Task Quickstart_on_a_database_that_has_the_tenant_reports_it_and_adds_nothing()
    {
        // The fixture's database already holds the "Test Co" tenant, so quickstart must detect it
        // rather than create a second one.
        var output = await server.CliIn(server.NewHome(), "quickstart", "--database", server.Database,
            "--port", server.Port.ToString(), "--name", "Test Co", "--email", ServerFixture.Email);
        Assert.Contains("already exists", output);
        // A duplicate insert would make this count 2, so exactly 1 shows quickstart added nothing.
        Assert.Equal(1L, await server.Scalar<long>("SELECT COUNT(*) FROM \"Tenants\" WHERE \"Name\" = @name", ("@name", "Test Co")));
    }

    [Fact]
    public async Task Config_keeps_the_secret_encrypted_and_commands_need_the_credentials()
    {
        var home = await AuthorizedHome();
        // The raw config file on disk must not contain the secret in plain text, while the CLI can
        // still decrypt it well enough to list tenants.
        Assert.DoesNotContain(server.ClientSecret, await File.ReadAllTextAsync(Path.Combine(home, ".pelvero", "config.json")));
        Assert.Contains("Configured (encrypted)", await server.CliIn(home, "config", "show"));
        Assert.Contains("Test Co", await server.CliIn(home, "tenant", "list"));

        // clear-auth asks for confirmation, and the test answers "y" to the "[y/n]" prompt.
        Assert.Contains("cleared successfully", await server.Tty(home, ["config", "clear-auth"], ("[y/n]", "y")));
        var refused = await server.CliIn(home, "tenant", "list");
        Assert.Contains("Authentication required", refused);
        // ".NET stack-trace lines start with "   at ", so this checks the refusal is a message and
        // not an unhandled exception dump.
        Assert.DoesNotContain("   at ", refused);
    }

    [Fact]
    public async Task Config_show_and_cloud_config_show_print_the_default_urls_before_anything_is_saved()
    {
        var home = server.NewHome();
        // Nothing has been saved in this new home, so the URLs shown can only be built-in
        // defaults.
        Assert.Contains("https://api.cloud-auth.example", await server.CliIn(home, "config", "show"));
        Assert.Contains("https://auth.cloud-auth.example", await server.CliIn(home, "cloud", "config", "show"));
    }

    [Fact]
    public async Task Tenant_register_verify_show_and_list()
    {
        var home = await AuthorizedHome();
        // register prints a follow-up "tenant verify <id>" command, and the regex lifts the
        // 36-character GUID out of it.
        var registered = await server.CliIn(home, "tenant", "register", "owner@cli.test", "Cli Co");
        var tenantId = Regex.Match(registered, "tenant verify ([0-9a-f-]{36})").Groups[1].Value;
        // The token is read straight from the Tenants table, the only place the test can see it.
        var token = await server.Scalar<string>("SELECT \"VerificationToken\" FROM \"Tenants\" WHERE \"Id\" = @id", ("@id", tenantId));

        Assert.Contains("verified successfully", await server.CliIn(home, "tenant", "verify", tenantId, token));
        // The second verify with the same token fails, so a token is good for one use.
        Assert.Contains("Invalid verification token", await server.CliIn(home, "tenant", "verify", tenantId, token));
        Assert.Matches(@"Verified\s+│ Yes", await server.CliIn(home, "tenant", "show", tenantId));
        // The list must show the fixture's tenant and not the newly registered "Cli Co".
        var list = await server.CliIn(home, "tenant", "list");
        Assert.Contains("Test Co", list);
        Assert.DoesNotContain("Cli Co", list);
    }

    [Fact]
    public async Task Client_create_list_show_and_revoke()
    {
        var home = await AuthorizedHome();
        // Captures the id printed after "Client ID: ", which starts with "client_".
        var clientId = Regex.Match(await server.CliIn(home, "client", "create", Tenant), @"Client ID: (client_\w+)").Groups[1].Value;
        // Redirected, the table is 80 columns wide, so a long id may wrap within its cell.
        Assert.Contains(clientId[..20], await server.CliIn(home, "client", "list", Tenant));
        // Table rows put a "│" after the label's padding, so "\s+│" matches whatever width the
        // column gets.
        Assert.Matches(@"Status\s+│ Active", await server.CliIn(home, "client", "show", Tenant, clientId));
        // The commands above ran with the fixture's own client, so its Last Used cell holds a
        // timestamp starting with a four-digit year; a never-used client would not match.
        Assert.Matches(@"Last Used\s+│ \d{4}-", await server.CliIn(home, "client", "show", Tenant, server.ClientId));

        Assert.Contains("revoked successfully", await server.Tty(home, ["client", "revoke", Tenant, clientId], ("[y/n]", "y")));
        // After revoke the client is still shown but Inactive, so revoke deactivates it and does
        // not delete it.
        Assert.Matches(@"Status\s+│ Inactive", await server.CliIn(home, "client", "show", Tenant, clientId));
    }

    [Fact]
    public async Task User_create_list_show_update_password_and_delete()
    {
        var home = await AuthorizedHome();
        var created = await server.CliIn(home, "user", "create", Tenant, "cli.user@test", "Secret123!");
        var userId = Regex.Match(created, @"User ID\s+│ ([0-9a-f-]{36})").Groups[1].Value;
        // Creating the same email again in the same tenant must be refused.
        Assert.Contains("already exists", await server.CliIn(home, "user", "create", Tenant, "cli.user@test", "Secret123!"));
        // Only the first eight characters are matched, which is enough to find the row in the
        // table.
        Assert.Contains(userId[..8], await server.CliIn(home, "user", "list", Tenant));

        // update prompts for each field in turn, and every prompt text is paired with its reply.
        var updated = await server.Tty(home, ["user", "update", Tenant, userId],
            ("New email", "cli.renamed@test"), ("First name", "Una"), ("Last name", "Mayer"));
        Assert.Matches(@"First Name\s+│ Una", updated);
        await server.Tty(home, ["user", "password", Tenant, userId], ("Enter new password", "NewPass123!"), ("Confirm new password", "NewPass123!"));
        // Signing in with the new email and the new password shows both the update and the
        // password change reached the server.
        await server.LoginTokenAsync(server.Subdomain, "cli.renamed@test", "NewPass123!");

        Assert.Contains("deleted successfully", await server.Tty(home, ["user", "delete", Tenant, userId], ("[y/n]", "y")));
        // Once the user is deleted, show reports it as not found.
        Assert.Contains("was not found", await server.CliIn(home, "user", "show", Tenant, userId));
    }

    [Fact]
    public async Task Serve_runs_the_server_until_stop_is_run_from_another_shell()
    {
        var home = server.NewHome();
        // A separate free port keeps this server from clashing with the fixture's.
        var port = ServerFixture.FreePort();
        // serve runs as a long-lived child with its own database file inside this home.
        using var serve = Process.Start(server.CliStart(home, "serve", "--port", port.ToString(), "--database", Path.Combine(home, "served.db")))!;
        // Draining redirected stdout keeps the child from blocking on a full pipe, and the
        // returned task is deliberately discarded.
        _ = serve.StandardOutput.ReadToEndAsync();
        try
        {
            // The server has to answer /health before stop is tried, or stop could race its
            // startup.
            Assert.True((await server.WaitFor($"https://localhost:{port}/health")).IsSuccessStatusCode);
            // stop runs as a different process with the same HOME, which is how it finds the
            // running server; the serve process must then exit within 10 seconds.
            Assert.Contains("Server stopped", await server.CliIn(home, "stop"));
            Assert.True(serve.WaitForExit(10_000));

            // A PID file left by a server that is gone, whose id a later process has taken.
            using var later = Process.Start("sleep", "60");
            // PID file location inside this home's data directory.
            var pidFile = Path.Combine(home, "data", "PelveRo", "server.pid");
            await File.WriteAllTextAsync(pidFile, later.Id.ToString());
            // Backdating the file by an hour makes it older than the live process that now owns
            // the id, which is the case of a stale file whose id was reused.
            File.SetLastWriteTime(pidFile, DateTime.Now.AddHours(-1));
            Assert.Contains("belongs to another process", await server.CliIn(home, "stop"));
            // stop must report the mismatch and leave the unrelated process running; the test then
            // kills it itself.
            Assert.False(later.HasExited);
            later.Kill();
        }
        finally
        {
            // Kill(true) takes the whole process tree, and only runs if an assertion failed before
            // stop finished the job.
            if (!serve.HasExited) serve.Kill(true);
        }
    }

    [Fact]
    public async Task Dashboard_start_finds_its_project_and_serves_the_dashboard_login()
    {
        var home = server.NewHome();
        var port = ServerFixture.FreePort();
        using var dashboard = Process.Start(server.CliStart(home, "dashboard", "start", "--port", port.ToString(), "--open", "false"))!;
        _ = dashboard.StandardOutput.ReadToEndAsync();
        try
        {
            // A larger limit of 180 is passed than in the other waits, because dashboard start
            // must locate and launch its project before the login page answers.
            var login = await server.WaitFor($"https://localhost:{port}/Dashboard/Login", 180);
            Assert.Contains("Sign in", await login.Content.ReadAsStringAsync());
        }
        finally
        {
            // There is no stop command in this test, so the dashboard process tree is always
            // killed here.
            dashboard.Kill(true);
        }
    }

    [Fact]
    public async Task Cloud_commands_manage_a_developers_tenants_users_and_clients()
    {
        var port = ServerFixture.FreePort();
        // Climbs four directories from the test output folder to reach the built DLL of the
        // separate cloud service.
        var standInDll = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/PelveRo.CloudStandIn/bin/Debug/net10.0/PelveRo.CloudStandIn.dll");
        using var standIn = Process.Start(new ProcessStartInfo("dotnet", [standInDll, "--urls", $"http://localhost:{port}"]) { RedirectStandardOutput = true })!;
        try
        {
            var home = server.NewHome();
            // Every call goes through this local helper, which prefixes "cloud" and reuses one
            // home so the saved URL, login and active tenant carry over between calls.
            Task<string> Cloud(params string[] args) => server.CliIn(home, ["cloud", .. args]);
            // Waits until the service answers before any command is sent to it.
            await server.WaitFor($"http://localhost:{port}/api/developers/me");
            await Cloud("config", "url", $"http://localhost:{port}");
            // Before signup, the CLI must report that no one is logged in.
            Assert.Contains("Not logged in", await Cloud("tenant", "list"));

            // signup prints an API key starting with "aznc_", kept for the later login.
            var apiKey = Regex.Match(await Cloud("signup", "dev@cloud.test"), @"aznc_\w+").Value;
            Assert.Contains("dev@cloud.test", await Cloud("status"));
            var tenantId = Regex.Match(await Cloud("tenant", "create", "cli-app", "--name", "Cli App"), @"Tenant ID\s+│ (\w+)").Groups[1].Value;
            Assert.Contains("cli-app", await Cloud("tenant", "list"));
            // Sets the active tenant, so the later show, user and client commands are given no
            // tenant id.
            Assert.Contains("Active tenant set", await Cloud("tenant", "use", tenantId));
            Assert.Contains("/t/cli-app", await Cloud("tenant", "show"));

            var userId = Regex.Match(await Cloud("user", "create", "u@cloud.test", "Pass123!"), @"User ID\s+│ (\w+)").Groups[1].Value;
            Assert.Contains("u@cloud.test", await Cloud("user", "list"));
            // --force skips the confirmation prompt; deleting the same user a second time reports
            // not found.
            Assert.Contains("deleted", await Cloud("user", "delete", userId, "--force"));
            Assert.Contains("not found", await Cloud("user", "delete", userId, "--force"));

            var clientId = Regex.Match(await Cloud("client", "create", "web", "--redirect-uri", "https://app.test/cb"), @"client_\w+").Value;
            Assert.Contains(clientId, await Cloud("client", "list"));
            Assert.Contains("deleted", await Cloud("client", "delete", clientId, "--force"));

            Assert.Contains("deleted", await Cloud("tenant", "delete", tenantId, "--force"));
            Assert.Contains("not found", await Cloud("tenant", "show", tenantId));

            // After logout, a wrong key is refused and the saved key logs in again, while config
            // show still holds the service URL.
            await Cloud("logout");
            Assert.Contains("Invalid or missing API key", await Cloud("login", "aznc_wrong"));
            Assert.Contains("Logged in successfully", await Cloud("login", apiKey));
            Assert.Contains($"http://localhost:{port}", await Cloud("config", "show"));
        }
        finally
        {
            // Killed in finally so the service process never outlives the test.
            standIn.Kill(true);
        }
    }
}
