/*
 * Runs the sign-in server inside this CLI process and lets a separate invocation stop it. serve
 * prints the URLs, writes the current process id to a PID file in the user's local application
 * data folder, and awaits the server host, removing the file when the host returns. stop reads
 * that file, kills the recorded process together with its children unless it started after the
 * file was written, and deletes the file whatever the outcome of the kill.
 */
using System.CommandLine;
using System.Diagnostics;
using PelveRo.Cli.UI;
using PelveRo.Server;
using Spectre.Console;

namespace PelveRo.Cli.Commands;

public static class ServeCommands
{
    /// <summary>
    /// There is one fixed path per user, shared by serve and stop, and a second serve overwrites
    /// it, so stop then reaches only the latest one.
    /// </summary>
    private static readonly string PidFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "PelveRo", "server.pid");

    public static Command CreateServeCommand()
    {
        var portOption = new Option<int>(
            name: "--port",
            getDefaultValue: () => 5000,
            description: "Port to run the server on");
        portOption.AddAlias("-p");

        var databaseOption = new Option<string>(
            name: "--database",
            getDefaultValue: () => "./pelvero.db",
            description: "Path to SQLite database file");
        databaseOption.AddAlias("-d");

        var command = new Command("serve", "Start the PelveRo local OAuth server")
        {
            portOption,
            databaseOption
        };
        command.AddAlias("start");

        command.SetHandler(async (port, database) =>
        {
            await StartServerAsync(port, database);
        }, portOption, databaseOption);

        return command;
    }

    public static Command CreateStopCommand()
    {
        var command = new Command("stop", "Stop the running PelveRo server");

        command.SetHandler(() =>
        {
            StopServer();
        });

        return command;
    }

    private static void StopServer()
    {
        ConsoleUI.DisplayRule($"PelveRo Server v{Program.Version}");
        ConsoleUI.WriteBlankLine();

        if (!File.Exists(PidFilePath))
        {
            ConsoleUI.DisplayWarning("No running server found (PID file not found).");
            return;
        }

        try
        {
            var pidText = File.ReadAllText(PidFilePath).Trim();
            // Unparsable contents are deleted so the next stop does not fail the same way.
            if (!int.TryParse(pidText, out var pid))
            {
                ConsoleUI.DisplayError("Invalid PID file.");
                File.Delete(PidFilePath);
                return;
            }

            try
            {
                // GetProcessById throws ArgumentException when no process has this id, for example
                // after the server exited without removing the file. A process that started after
                // the file was written has reused the id of such a server and is left alone.
                // Killing the tree ends the CLI process that hosts the server.
                var process = Process.GetProcessById(pid);
                if (process.StartTime > File.GetLastWriteTime(PidFilePath))
                {
                    ConsoleUI.DisplayWarning($"Server was not running (PID {pid} now belongs to another process).");
                }
                else
                {
                    process.Kill(entireProcessTree: true);
                    ConsoleUI.DisplaySuccess($"Server stopped (PID: {pid})");
                }
            }
            catch (ArgumentException)
            {
                ConsoleUI.DisplayWarning("Server was not running (process not found).");
            }
            catch (Exception ex)
            {
                ConsoleUI.DisplayError($"Failed to stop server: {ex.Message}");
            }

            // This runs after either inner outcome, so a stale or unkillable entry is not tried
            // again.
            File.Delete(PidFilePath);
        }
        catch (Exception ex)
        {
            ConsoleUI.DisplayError($"Error reading PID file: {ex.Message}");
        }
    }

    /// <summary>
    /// The CLI's own id is written because the server runs in this process. Errors are swallowed,
    /// which leaves the server running but out of reach of stop.
    /// </summary>
    private static void WritePidFile()
    {
        try
        {
            var dir = Path.GetDirectoryName(PidFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(PidFilePath, Environment.ProcessId.ToString());
        }
        catch
        {
            // Ignore errors writing PID file
        }
    }

    private static void DeletePidFile()
    {
        try
        {
            if (File.Exists(PidFilePath))
            {
                File.Delete(PidFilePath);
            }
        }
        catch
        {
            // Ignore errors
        }
    }

    private static async Task StartServerAsync(int port, string databasePath)
    {
        ConsoleUI.DisplayRule($"PelveRo Server v{Program.Version}");
        ConsoleUI.WriteBlankLine();

        var fullDatabasePath = Path.GetFullPath(databasePath);
        var databaseDir = Path.GetDirectoryName(fullDatabasePath);

        // Ensure database directory exists
        if (!string.IsNullOrEmpty(databaseDir) && !Directory.Exists(databaseDir))
        {
            Directory.CreateDirectory(databaseDir);
            ConsoleUI.DisplayInfo($"Created database directory: {databaseDir}");
        }

        ConsoleUI.DisplayInfo($"Database: {fullDatabasePath}");
        ConsoleUI.DisplayInfo($"Starting server on port {port}...");
        ConsoleUI.WriteBlankLine();

        // Show server info
        var baseUrl = $"https://localhost:{port}";
        ConsoleUI.DisplayPanel("Server Information",
            $"""
            [bold]Version:[/] {Program.Version}
            [bold]OAuth Server:[/] {baseUrl}
            [bold]OIDC Discovery:[/] {baseUrl}/.well-known/openid-configuration
            [bold]API Docs:[/] {baseUrl}/scalar/v1
            [bold]Dashboard:[/] {baseUrl}/dashboard
            [bold]Database:[/] {fullDatabasePath.EscapeMarkup()}

            [dim]Press Ctrl+C to stop the server[/]
            """,
            Color.Green);

        ConsoleUI.WriteBlankLine();
        ConsoleUI.DisplayInfo("Configure your app with:");
        AnsiConsole.MarkupLine($"  [yellow]Authority:[/] {baseUrl}");
        ConsoleUI.WriteBlankLine();

        // The file is removed in finally whether RunAsync ends normally, by cancellation or by
        // error. A kill from stop skips that finally, which is why stop deletes the file itself.
        WritePidFile();

        try
        {
            // No command-line arguments are passed to the host; the port and the absolute database
            // path are given directly.
            await ServerHost.RunAsync([], port, fullDatabasePath);
        }
        catch (OperationCanceledException)
        {
            // A cancellation is reported as a normal stop rather than as an error.
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayInfo("Server stopped.");
        }
        catch (Exception ex)
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError($"Server error: {ex.Message}");
        }
        finally
        {
            DeletePidFile();
        }
    }
}
