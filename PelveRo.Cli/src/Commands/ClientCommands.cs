/*
 * Builds the "client" command with four subcommands: create, list, show and revoke. Each takes a
 * tenant ID, and show and revoke also take a client ID, all as positional arguments. Each handler
 * passes its parsed arguments to a private async method. That method checks for locally stored
 * credentials, draws a heading rule and calls the matching API client method. It then renders the
 * returned data, or the response's error message with a fixed fallback. Revoke also asks for
 * confirmation before calling the API, and create is the only path that prints a client secret.
 */
using System.CommandLine;
using PelveRo.Cli.Services;
using PelveRo.Cli.UI;

namespace PelveRo.Cli.Commands;

/// <summary>
/// Commands for managing client credentials
/// </summary>
public static class ClientCommands
{
    public static Command CreateClientCommand(MeldavanApiClient apiClient, ConfigurationService configService)
    {
        var command = new Command("client", "Manage client credentials");

        // create command
        var createCommand = new Command("create", "Create new client credentials");
        // Each subcommand gets its own Argument instance, because SetHandler binds to that exact
        // symbol.
        var tenantIdArg = new Argument<string>("tenantId", "Tenant ID");
        createCommand.AddArgument(tenantIdArg);
        // The argument objects listed after the lambda feed its parameters in order, so the
        // lambda's tenantId is the value parsed for tenantIdArg.
        createCommand.SetHandler(async (tenantId) =>
        {
            await CreateClientAsync(apiClient, configService, tenantId);
        }, tenantIdArg);

        // list command
        var listCommand = new Command("list", "List all client credentials for a tenant");
        var listTenantArg = new Argument<string>("tenantId", "Tenant ID");
        listCommand.AddArgument(listTenantArg);
        listCommand.SetHandler(async (tenantId) =>
        {
            await ListClientsAsync(apiClient, configService, tenantId);
        }, listTenantArg);

        // show command
        var showCommand = new Command("show", "Show client details");
        var showTenantArg = new Argument<string>("tenantId", "Tenant ID");
        var showClientArg = new Argument<string>("clientId", "Client ID");
        // The order of AddArgument calls sets the positional order on the command line: tenant ID
        // first, then client ID, as in "client show t1 c1".
        showCommand.AddArgument(showTenantArg);
        showCommand.AddArgument(showClientArg);
        showCommand.SetHandler(async (tenantId, clientId) =>
        {
            await ShowClientAsync(apiClient, configService, tenantId, clientId);
        }, showTenantArg, showClientArg);

        // revoke command
        var revokeCommand = new Command("revoke", "Revoke client credentials");
        var revokeTenantArg = new Argument<string>("tenantId", "Tenant ID");
        var revokeClientArg = new Argument<string>("clientId", "Client ID");
        revokeCommand.AddArgument(revokeTenantArg);
        revokeCommand.AddArgument(revokeClientArg);
        revokeCommand.SetHandler(async (tenantId, clientId) =>
        {
            await RevokeClientAsync(apiClient, configService, tenantId, clientId);
        }, revokeTenantArg, revokeClientArg);

        // Registering under one parent makes the subcommands invocable as "client create", "client
        // list" and so on.
        command.AddCommand(createCommand);
        command.AddCommand(listCommand);
        command.AddCommand(showCommand);
        command.AddCommand(revokeCommand);

        return command;
    }

    private static async Task CreateClientAsync(MeldavanApiClient apiClient, ConfigurationService configService, string tenantId)
    {
        // This checks only that an ID and an encrypted secret are stored; the server call below
        // decides whether they are valid.
        if (!configService.HasCredentials)
        {
            ConsoleUI.DisplayError("Authentication required. Please run: pelvero config auth <clientId> <clientSecret>");
            return;
        }

        ConsoleUI.DisplayRule("Create Client Credentials");

        // The display name is fixed, so every client created from this command carries the same
        // name.
        var response = await apiClient.CreateClientAsync(tenantId, "API Client", null);

        // Both conditions are required: a success without data falls through to the error branch,
        // where a null ErrorMessage shows the fallback text.
        if (response.IsSuccess && response.Data != null)
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplaySuccess("Client credentials created successfully!");
            ConsoleUI.WriteBlankLine();
            
            // The ID and secret are placed into Spectre markup inside a green double-bordered
            // panel, and the timestamp keeps seconds.
            Spectre.Console.AnsiConsole.Write(
                new Spectre.Console.Panel($"[bold yellow]Client ID:[/] {response.Data.ClientId}\n" +
                                        $"[bold yellow]Client Secret:[/] {response.Data.ClientSecret}\n\n" +
                                        $"[dim]Created: {response.Data.CreatedAt:yyyy-MM-dd HH:mm:ss}[/]")
                {
                    Header = new Spectre.Console.PanelHeader("Client Credentials"),
                    Border = Spectre.Console.BoxBorder.Double,
                    BorderStyle = new Spectre.Console.Style(Spectre.Console.Color.Green)
                });

            ConsoleUI.WriteBlankLine();
            // The warning stresses that this output is the only chance to copy the secret.
            ConsoleUI.DisplayWarning("IMPORTANT: Save these credentials now! The client secret cannot be retrieved later.");
            ConsoleUI.WriteBlankLine();
            // The suggested command contains the secret in plain text, so it can be pasted to
            // store the new client as this tool's own credentials.
            ConsoleUI.DisplayPanel("Next Steps",
                $"To use these credentials for API access:\n\n" +
                $"[bold]pelvero config auth {response.Data.ClientId} {response.Data.ClientSecret}[/]",
                Spectre.Console.Color.Blue);
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to create client credentials");
        }
    }

    private static async Task ListClientsAsync(MeldavanApiClient apiClient, ConfigurationService configService, string tenantId)
    {
        if (!configService.HasCredentials)
        {
            ConsoleUI.DisplayError("Authentication required. Please run: pelvero config auth <clientId> <clientSecret>");
            return;
        }

        ConsoleUI.DisplayRule($"Client Credentials for Tenant {tenantId}");

        var response = await apiClient.ListClientsAsync(tenantId);

        if (response.IsSuccess && response.Data != null)
        {
            ConsoleUI.WriteBlankLine();
            // An empty list returns early, so the total line is printed only when at least one
            // client exists.
            if (!response.Data.Any())
            {
                ConsoleUI.DisplayEmptyState("No client credentials found for this tenant.");
                return;
            }

            // Each column pairs a header with a selector; status carries colour markup, and a
            // missing last-used time shows a dimmed "Never".
            ConsoleUI.DisplayTable(response.Data, 
                ("Client ID", c => c.ClientId),
                ("Status", c => c.IsActive ? "[green]Active[/]" : "[red]Inactive[/]"),
                ("Created", c => c.CreatedAt.ToString("yyyy-MM-dd HH:mm")),
                ("Last Used", c => c.LastUsedAt?.ToString("yyyy-MM-dd HH:mm") ?? "[dim]Never[/]"));

            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayInfo($"Total: {response.Data.Count} client credential(s)");
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to list client credentials");
        }
    }

    private static async Task ShowClientAsync(MeldavanApiClient apiClient, ConfigurationService configService, string tenantId, string clientId)
    {
        if (!configService.HasCredentials)
        {
            ConsoleUI.DisplayError("Authentication required. Please run: pelvero config auth <clientId> <clientSecret>");
            return;
        }

        ConsoleUI.DisplayRule("Client Details");

        var response = await apiClient.GetClientAsync(tenantId, clientId);

        if (response.IsSuccess && response.Data != null)
        {
            ConsoleUI.WriteBlankLine();
            // Shows the same fields as a list row, but as plain text without markup and with
            // seconds in the timestamps.
            ConsoleUI.DisplayKeyValue(
                ("Client ID", response.Data.ClientId),
                ("Status", response.Data.IsActive ? "Active" : "Inactive"),
                ("Created", response.Data.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss")),
                ("Last Used", response.Data.LastUsedAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? "Never"));
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to get client details");
        }
    }

    private static async Task RevokeClientAsync(MeldavanApiClient apiClient, ConfigurationService configService, string tenantId, string clientId)
    {
        if (!configService.HasCredentials)
        {
            ConsoleUI.DisplayError("Authentication required. Please run: pelvero config auth <clientId> <clientSecret>");
            return;
        }

        ConsoleUI.DisplayRule("Revoke Client Credentials");
        
        ConsoleUI.WriteBlankLine();
        // The default answer is no, so pressing Enter cancels and no API call is made.
        if (!ConsoleUI.PromptConfirm($"Are you sure you want to revoke client {clientId}?", false))
        {
            ConsoleUI.DisplayInfo("Operation cancelled.");
            return;
        }

        var response = await apiClient.RevokeClientAsync(tenantId, clientId);

        // Revocation needs only the success flag; no data is read from the response.
        if (response.IsSuccess)
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplaySuccess("Client credentials revoked successfully!");
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayWarning("This client can no longer access the API.");
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to revoke client credentials");
        }
    }
}
