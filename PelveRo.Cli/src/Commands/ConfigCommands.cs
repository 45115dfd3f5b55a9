/*
 * Builds the "config" command tree with four subcommands: show, set-api, auth and clear-auth. Each
 * subcommand is bound to a private handler that captures the ConfigurationService passed to the
 * factory, so every subcommand reads and writes the same configuration state. Handlers check their
 * input, call the service, and report the outcome through ConsoleUI. None of them returns a value.
 * A validation failure, or an exception thrown while saving, is printed as an error and the
 * handler then returns normally.
 */
using System.CommandLine;
using System.Net.Http.Headers;
using System.Text.Json;
using PelveRo.Cli.Services;
using PelveRo.Cli.UI;

namespace PelveRo.Cli.Commands;

public static class ConfigCommands
{
    /// <summary>
    /// Returns the parent command with all four subcommands attached. Nothing runs until
    /// System.CommandLine parses input and invokes one of the bound handlers.
    /// </summary>
    public static Command CreateConfigCommand(ConfigurationService configService)
    {
        var configCommand = new Command("config", "Manage CLI configuration");

        // Show configuration
        var showCommand = new Command("show", "Show current configuration");
        showCommand.SetHandler(() => ShowConfiguration(configService));

        // Set API URL
        var setApiCommand = new Command("set-api", "Set API base URL");
        var urlArgument = new Argument<string>("url", "API base URL");
        setApiCommand.AddArgument(urlArgument);
        // The argument is passed to SetHandler as well as added to the command, so the parser
        // binds its parsed value to the lambda's url parameter.
        setApiCommand.SetHandler((string url) => SetApiUrl(configService, url), urlArgument);

        // Configure authentication
        var authCommand = new Command("auth", "Store credentials for API access");
        var clientIdArg = new Argument<string>("clientId", "Client ID");
        var clientSecretArg = new Argument<string>("clientSecret", "Client Secret");
        authCommand.AddArgument(clientIdArg);
        authCommand.AddArgument(clientSecretArg);
        // Values bind in the order the symbols are listed, so the first positional token becomes
        // clientId and the second becomes clientSecret.
        authCommand.SetHandler(
            (string clientId, string clientSecret) => SetAuthentication(configService, clientId, clientSecret),
            clientIdArg, clientSecretArg);

        // Clear authentication
        var clearAuthCommand = new Command("clear-auth", "Clear stored credentials");
        clearAuthCommand.SetHandler(() => ClearAuthentication(configService));

        configCommand.AddCommand(showCommand);
        configCommand.AddCommand(setApiCommand);
        configCommand.AddCommand(authCommand);
        configCommand.AddCommand(clearAuthCommand);

        return configCommand;
    }

    private static void ShowConfiguration(ConfigurationService configService)
    {
        ConsoleUI.DisplayRule("Configuration");
        ConsoleUI.WriteBlankLine();

        var config = configService.GetConfig();
        var items = new List<(string key, string value)>
        {
            ("API Base URL", config.ApiBaseUrl)
        };

        // Only the client ID is read back and the secret is discarded, so a stored secret is never
        // written to the console. A null client ID still falls back to the dim "Not set" text.
        if (configService.HasCredentials)
        {
            var (clientId, _) = configService.GetCredentials();
            items.Add(("Client ID", clientId ?? "[dim]Not set[/]"));
            items.Add(("Client Secret", "[green]Configured (encrypted)[/]"));
            items.Add(("Authentication", "[green]Enabled[/]"));
        }
        else
        {
            items.Add(("Client ID", "[dim]Not set[/]"));
            items.Add(("Client Secret", "[dim]Not set[/]"));
            items.Add(("Authentication", "[yellow]Not configured[/]"));
        }

        ConsoleUI.DisplayKeyValue(items.ToArray());

        // The same HasCredentials check as above decides whether the setup hint is shown, so the
        // hint appears alongside the "Not configured" rows.
        if (!configService.HasCredentials)
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayPanel(
                "Setup Authentication",
                "To authenticate with the API, store your client credentials:\n\n" +
                "[bold]pelvero config auth <clientId> <clientSecret>[/]",
                Spectre.Console.Color.Yellow);
        }
    }

    private static void SetApiUrl(ConfigurationService configService, string url)
    {
        ConsoleUI.DisplayRule("Set API URL");
        ConsoleUI.WriteBlankLine();

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            ConsoleUI.DisplayError("Invalid URL format. Please provide a valid HTTP or HTTPS URL.");
            return;
        }

        // Exceptions from saving are reported with their message and not rethrown, so the command
        // completes even when the write fails.
        try
        {
            configService.SetApiBaseUrl(url);
            ConsoleUI.DisplaySuccess("API base URL set to: " + url);
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayInfo("The CLI will now connect to this API endpoint.");
        }
        catch (Exception ex)
        {
            ConsoleUI.DisplayError("Failed to save configuration: " + ex.Message);
        }
    }

    private static void SetAuthentication(ConfigurationService configService, string clientId, string clientSecret)
    {
        ConsoleUI.DisplayRule("Configure Authentication");
        ConsoleUI.WriteBlankLine();

        // Whitespace-only values such as "  " are rejected before the service is called, so
        // nothing is stored for them.
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
        {
            ConsoleUI.DisplayError("Client ID and Client Secret cannot be empty.");
            return;
        }

        try
        {
            configService.SetCredentials(clientId, clientSecret);
            ConsoleUI.DisplaySuccess("Authentication credentials saved successfully!");
            ConsoleUI.WriteBlankLine();
            // Echoes only the client ID and replaces the secret with a fixed label.
            ConsoleUI.DisplayKeyValue(
                ("Client ID", clientId),
                ("Client Secret", "[green]Encrypted and stored securely[/]"));
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayInfo("You can now use authenticated API commands.");
        }
        catch (Exception ex)
        {
            ConsoleUI.DisplayError("Failed to save credentials: " + ex.Message);
        }
    }

    private static void ClearAuthentication(ConfigurationService configService)
    {
        ConsoleUI.DisplayRule("Clear Authentication");
        ConsoleUI.WriteBlankLine();

        // With nothing stored, this warns and returns before prompting.
        if (!configService.HasCredentials)
        {
            ConsoleUI.DisplayWarning("No credentials are currently configured.");
            return;
        }

        var confirm = ConsoleUI.PromptConfirm(
            "Are you sure you want to clear stored credentials?",
            false);

        // Credentials are cleared only when the confirmation returns true. Any other answer prints
        // a cancellation and leaves them in place.
        if (!confirm)
        {
            ConsoleUI.DisplayInfo("Operation cancelled.");
            return;
        }

        try
        {
            configService.ClearCredentials();
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplaySuccess("Authentication credentials cleared successfully!");
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayInfo("You will need to reconfigure authentication to use API commands.");
        }
        catch (Exception ex)
        {
            ConsoleUI.DisplayError("Failed to clear credentials: " + ex.Message);
        }
    }
}
