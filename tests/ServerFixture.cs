/*
 * Starts the real server (ServerHost.RunAsync) once on a free port and a temporary SQLite file,
 * seeds it with `pelvero quickstart`, and runs the CLI as a user does: as its own process, with a
 * temporary HOME so that its config and PID file stay apart from the machine's.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using PelveRo.Server;

namespace PelveRo.Tests;

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>;

public sealed class ServerFixture : IAsyncLifetime
{
    private readonly CancellationTokenSource _stop = new();
    private Task? _server;

    public string Root { get; } = Directory.CreateTempSubdirectory("pelvero-tests").FullName;
    public int Port { get; } = FreePort();
    public string Database => Path.Combine(Root, "pelvero.db");
    public string BaseUrl => $"https://localhost:{Port}";
    public string Subdomain { get; private set; } = "";
    public Guid TenantId { get; private set; }
    public string ClientId { get; private set; } = "";
    public string ClientSecret { get; private set; } = "";
    public const string Email = "dev@localhost";
    public const string Password = "Password123!";

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("Jwt__KeyDirectory", Path.Combine(Root, "keys"));
        var quickstart = await Cli("quickstart", "--database", Database, "--port", Port.ToString(), "--name", "Test Co", "--email", Email);
        ClientSecret = Regex.Match(quickstart, "\"ClientSecret\": \"([^\"]+)\"").Groups[1].Value;
        ClientId = Regex.Match(quickstart, "\"ClientId\": \"([^\"]+)\"").Groups[1].Value;
        TenantId = Guid.Parse(await Scalar<string>("SELECT \"Id\" FROM \"Tenants\""));
        Subdomain = await Scalar<string>("SELECT \"Subdomain\" FROM \"Tenants\"");

        _server = ServerHost.RunAsync([], Port, Database, _stop.Token);
        await WaitFor(BaseUrl + "/health");
    }

    /// <summary>
    /// Waits until the URL answers (any status) and answers that response; throws when it never does.
    /// </summary>
    public async Task<HttpResponseMessage> WaitFor(string url, int seconds = 30)
    {
        using var http = Client();
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(200))
        {
            try
            {
                return await http.GetAsync(url);
            }
            catch (HttpRequestException)
            {
            }
        }
        throw new TimeoutException($"{url} did not answer");
    }

    public async Task DisposeAsync()
    {
        _stop.Cancel();
        try { await _server!; } catch (OperationCanceledException) { }
    }

    /// <summary>
    /// A client of the test server; cookies are kept when asked, redirects are not followed.
    /// </summary>
    public HttpClient Client(bool cookies = false, string? token = null)
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = cookies,
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        };
        var client = new HttpClient(handler) { BaseAddress = new Uri(BaseUrl) };
        if (token != null) client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return client;
    }

    public async Task<string> LoginTokenAsync(string subdomain, string email, string password)
    {
        using var http = Client();
        var response = await http.PostAsJsonAsync($"/api/auth/{subdomain}/login", new { email, password });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }

    public async Task<T> Scalar<T>(string sql, params (string name, object value)[] parameters)
    {
        await using var connection = new SqliteConnection($"Data Source={Database}");
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        await using var reader = await command.ExecuteReaderAsync();
        await reader.ReadAsync();
        return reader.IsDBNull(0) ? default! : (T)Convert.ChangeType(reader.GetValue(0), typeof(T));
    }

    /// <summary>
    /// Runs `pelvero` with the given arguments in this fixture's HOME and answers what it printed.
    /// </summary>
    public async Task<string> Cli(params string[] args) => await CliIn(Path.Combine(Root, "home"), args);

    public async Task<string> CliIn(string home, params string[] args)
    {
        using var process = Process.Start(CliStart(home, args))!;
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(60_000)) process.Kill(true);
        return await output + await error;
    }

    /// <summary>
    /// A fresh HOME for the CLI; it shares the machine's .dotnet folder, where the developer
    /// certificate that a server started by the CLI listens with is kept.
    /// </summary>
    public string NewHome()
    {
        var home = Directory.CreateTempSubdirectory("pelvero-home").FullName;
        Directory.CreateSymbolicLink(Path.Combine(home, ".dotnet"), Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".dotnet"));
        return home;
    }

    /// <summary>
    /// Runs `pelvero` in a terminal (through `script`), as its prompts need one: each answer is
    /// typed once its prompt has shown. Answers what it printed, without colours.
    /// </summary>
    public async Task<string> Tty(string home, string[] args, params (string prompt, string answer)[] answers)
    {
        var cli = CliStart(home, args);
        var start = new ProcessStartInfo("script") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
        foreach (var (name, value) in cli.Environment) start.Environment[name] = value;
        start.ArgumentList.Add("-qfec");
        start.ArgumentList.Add(string.Join(' ', new[] { cli.FileName }.Concat(cli.ArgumentList).Select(arg => $"'{arg}'")));
        start.ArgumentList.Add("/dev/null");
        using var process = Process.Start(start)!;
        var output = new System.Text.StringBuilder();
        var reading = Task.Run(async () =>
        {
            var buffer = new char[1024];
            int read;
            while ((read = await process.StandardOutput.ReadAsync(buffer)) > 0)
                lock (output) output.Append(buffer, 0, read);
        });
        string Text() { lock (output) return Regex.Replace(output.ToString(), @"\x1b\[[0-9;?]*[A-Za-z]", ""); }
        foreach (var (prompt, answer) in answers)
        {
            for (var i = 0; i < 300 && !Text().Contains(prompt); i++) await Task.Delay(100);
            await process.StandardInput.WriteAsync(answer + "\r");
        }
        if (!process.WaitForExit(60_000)) process.Kill(true);
        await reading;
        return Text();
    }

    public ProcessStartInfo CliStart(string home, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            WorkingDirectory = home
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "pelvero.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        var realHome = Environment.GetEnvironmentVariable("HOME") ?? "";
        Directory.CreateDirectory(home);
        start.Environment["SSL_CERT_DIR"] = $"{realHome}/.aspnet/dev-certs/trust:/usr/lib/ssl/certs:/etc/ssl/certs";
        start.Environment["HOME"] = home;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
        start.Environment["DOTNET_CLI_HOME"] = realHome;
        start.Environment["NUGET_PACKAGES"] = Environment.GetEnvironmentVariable("NUGET_PACKAGES") ?? $"{realHome}/.nuget/packages";
        start.Environment["Jwt__KeyDirectory"] = Path.Combine(Root, "keys");
        return start;
    }
}
