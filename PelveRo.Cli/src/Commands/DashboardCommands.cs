/*
 * Adds a "dashboard start" command that finds the dashboard project on disk and launches it with
 * "dotnet run" as a child process on a localhost HTTPS port. It can optionally open a browser at
 * that address, then waits for the process to exit. System.CommandLine parses the tenant argument,
 * the port and the --open flag and hands them to StartDashboardAsync. The project path is tried
 * first relative to the working directory and then relative to the CLI assembly's location.
 * Because the handler awaits the child process, the command returns only after the dashboard
 * stops.
 */
using System.CommandLine;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using PelveRo.Cli.Services;
using PelveRo.Cli.UI;

namespace PelveRo.Cli.Commands;

public static class DashboardCommands
{
    public static Command CreateDashboardCommand(MeldavanApiClient apiClient, ConfigurationService configService)
    {
        var dashboardCommand = new Command("dashboard", "Launch the tenant dashboard");
        
        var startCommand = new Command("start", "Start the dashboard web application");
        
        // The default factory returns null, so leaving out the tenant makes tenantId null and no
        // token query string is added.
        var tenantArgument = new Argument<string>(
            "tenant",
            getDefaultValue: () => null,
            description: "Tenant ID (optional)");
        
        // Defaults are port 5003 and browser opening on. Because --open defaults to true, turning
        // it off requires an explicit value such as "--open false".
        var portOption = new Option<int>(
            "--port",
            getDefaultValue: () => 5003,
            description: "Port to run the dashboard on");
        portOption.AddAlias("-p");
        
        var openBrowserOption = new Option<bool>(
            "--open",
            getDefaultValue: () => true,
            description: "Automatically open browser");
        openBrowserOption.AddAlias("-o");
        
        startCommand.AddArgument(tenantArgument);
        startCommand.AddOption(portOption);
        startCommand.AddOption(openBrowserOption);
        
        // The lambda awaits StartDashboardAsync, so the command's invocation stays pending until
        // the dashboard process ends.
        startCommand.SetHandler(
            async (tenant, port, autoOpen) => await StartDashboardAsync(apiClient, configService, tenant, port, autoOpen),
            tenantArgument, portOption, openBrowserOption);

        dashboardCommand.AddCommand(startCommand);

        return dashboardCommand;
    }

    private static async Task StartDashboardAsync(
        MeldavanApiClient apiClient, 
        ConfigurationService configService,
        string? tenantId, 
        int port, 
        bool autoOpen)
    {
        ConsoleUI.DisplayRule("Dashboard");
        
        // Get the dashboard project path
        var currentDir = Directory.GetCurrentDirectory();
        // The first candidate goes two levels up from the working directory, then into src. For
        // example, a working directory of /repo/a/b gives /repo/src/PelveRo.Dashboard once
        // Directory.Exists resolves the ".." segments.
        var dashboardPath = Path.Combine(currentDir, "..", "..", "src", "PelveRo.Dashboard");
        
        // The fallback climbs from the assembly file's directory four more levels. For example,
        // /repo/src/PelveRo.Cli/bin/Debug/net8.0/PelveRo.Cli.dll climbs to /repo/src, giving
        // /repo/src/PelveRo.Dashboard. If any parent is null, the empty string makes the result
        // relative to the working directory.
        if (!Directory.Exists(dashboardPath))
        {
            // Try alternative path
            dashboardPath = Path.Combine(Directory.GetParent(typeof(DashboardCommands).Assembly.Location)?.Parent?.Parent?.Parent?.Parent?.FullName ?? "", "PelveRo.Dashboard");
        }

        if (!Directory.Exists(dashboardPath))
        {
            ConsoleUI.DisplayError("Could not find PelveRo.Dashboard project. Please ensure you're running this command from the correct directory.");
            return;
        }

        ConsoleUI.WriteBlankLine();
        ConsoleUI.DisplayInfo($"Starting dashboard on port {port}...");

        // Use the tenant ID as login token if a tenant was provided
        string? authToken = null;
        if (!string.IsNullOrEmpty(tenantId))
        {
            ConsoleUI.DisplayInfo($"Generating authentication token for tenant: {tenantId}");
            
            authToken = tenantId;
        }

        // Start the dashboard process
        try
        {
            // The path and URL are quoted so that a project path containing spaces stays a single
            // argument. With UseShellExecute false, dotnet is run directly as a child of this
            // process.
            var processInfo = new ProcessStartInfo
            {
                FileName = "dotnet",
                Arguments = $"run --project \"{dashboardPath}\" --urls \"https://localhost:{port}\"",
                UseShellExecute = false,
                CreateNoWindow = false
            };

            // Process.Start can return null, which is checked here, or it can throw, which the
            // outer catch reports.
            var process = Process.Start(processInfo);
            if (process == null)
            {
                ConsoleUI.DisplayError("Failed to start the dashboard application.");
                return;
            }

            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplaySuccess("Dashboard is starting...");
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayPanel(
                "Dashboard Information",
                $"[bold]URL:[/] https://localhost:{port}\n" +
                $"[bold]Status:[/] Running (PID: {process.Id})\n\n" +
                "[dim]Press Ctrl+C to stop the dashboard[/]",
                Spectre.Console.Color.Blue);

            // Wait a moment for the server to start
            await Task.Delay(3000);

            // Open browser if requested
            if (autoOpen)
            {
                // This runs only after the fixed three-second delay above. The server's readiness
                // is not checked before the URL is opened.
                var url = $"https://localhost:{port}";
                if (!string.IsNullOrEmpty(authToken))
                {
                    url += $"/Login?token={authToken}";
                }

                ConsoleUI.WriteBlankLine();
                ConsoleUI.DisplayInfo($"Opening browser at: {url}");

                // A browser failure is caught separately, so the dashboard keeps running and the
                // URL is printed for manual navigation.
                try
                {
                    OpenBrowser(url);
                }
                catch (Exception ex)
                {
                    ConsoleUI.DisplayWarning($"Could not open browser automatically: {ex.Message}");
                    ConsoleUI.DisplayInfo($"Please navigate to: {url}");
                }
            }

            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayInfo("Dashboard is running. Press Ctrl+C to stop...");

            // Wait for process to exit
            await process.WaitForExitAsync();

            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayInfo("Dashboard stopped.");
        }
        catch (Exception ex)
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError($"Failed to start dashboard: {ex.Message}");
        }
    }

    /// <summary>
    /// Picks a launcher per platform: the shell's URL association on Windows, xdg-open on Linux and
    /// open on macOS. On any other platform nothing is started and nothing is thrown, so the
    /// caller's fallback message is not shown.
    /// </summary>
    private static void OpenBrowser(string url)
    {
        if (OperatingSystem.IsWindows())
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        else if (OperatingSystem.IsLinux())
        {
            Process.Start("xdg-open", new[] { url });
        }
        else if (OperatingSystem.IsMacOS())
        {
            Process.Start("open", new[] { url });
        }
    }
}
