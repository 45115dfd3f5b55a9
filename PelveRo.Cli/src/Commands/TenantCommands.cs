/*
 * Builds the "tenant" command tree with four subcommands (register, verify, list, show) and wires
 * each one to a private async handler. Every handler follows the same path: it prints a heading
 * rule, calls the matching MeldavanApiClient method, then renders either the returned data or an
 * error through ConsoleUI. The handlers share no state beyond the API client and configuration
 * service passed in. Only list consults the configuration service, so it alone refuses to run
 * without stored credentials.
 */
using System.CommandLine;
using PelveRo.Cli.Services;
using PelveRo.Cli.UI;

namespace PelveRo.Cli.Commands;

public static class TenantCommands
{
    /// <summary>
    /// Returns the parent command with its subcommands attached; the caller must add it to a root
    /// command for it to be reachable.
    /// </summary>
    public static Command CreateTenantCommand(MeldavanApiClient apiClient, ConfigurationService configService)
    {
        var tenantCommand = new Command("tenant", "Manage tenants");

        // Register command
        var registerCommand = new Command("register", "Register a new tenant");
        var emailArg = new Argument<string>("email", "Tenant email address");
        var nameArg = new Argument<string>("name", "Tenant name");
        registerCommand.AddArgument(emailArg);
        registerCommand.AddArgument(nameArg);
        // SetHandler passes the bound arguments in the order given, so email fills the first
        // lambda parameter and name the second.
        registerCommand.SetHandler(async (string email, string name) => await RegisterTenantAsync(apiClient, email, name), emailArg, nameArg);

        // Verify command
        var verifyCommand = new Command("verify", "Verify tenant email");
        var tenantIdArg = new Argument<string>("tenantId", "Tenant ID");
        var tokenArg = new Argument<string>("token", "Verification token");
        verifyCommand.AddArgument(tenantIdArg);
        verifyCommand.AddArgument(tokenArg);
        verifyCommand.SetHandler(async (string tenantId, string token) => await VerifyTenantAsync(apiClient, tenantId, token), tenantIdArg, tokenArg);

        // List command
        var listCommand = new Command("list", "List all tenants (requires admin credentials)");
        // List declares no arguments, so the credential check happens inside the handler at run
        // time, not during parsing.
        listCommand.SetHandler(async () => await ListTenantsAsync(apiClient, configService));

        // Show command
        var showCommand = new Command("show", "Show tenant details");
        // Show declares its own tenantId argument and binds it only to showCommand.
        var showTenantIdArg = new Argument<string>("tenantId", "Tenant ID");
        showCommand.AddArgument(showTenantIdArg);
        showCommand.SetHandler(async (string tenantId) => await ShowTenantAsync(apiClient, tenantId), showTenantIdArg);

        tenantCommand.AddCommand(registerCommand);
        tenantCommand.AddCommand(verifyCommand);
        tenantCommand.AddCommand(listCommand);
        tenantCommand.AddCommand(showCommand);

        return tenantCommand;
    }

    private static async Task RegisterTenantAsync(MeldavanApiClient apiClient, string email, string name)
    {
        ConsoleUI.DisplayRule("Tenant Registration");

        var result = await apiClient.RegisterTenantAsync(email, name);

        // Both the success flag and non-null data are required, so a success with no data takes
        // the error branch, which falls back to fixed text when ErrorMessage is null.
        if (result.IsSuccess && result.Data != null)
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplaySuccess("Tenant registered successfully!");
            ConsoleUI.WriteBlankLine();
            // Name and Email echo the user's input rather than server data, and the status is
            // fixed text, not read from the response.
            ConsoleUI.DisplayKeyValue(
                ("Tenant ID", result.Data.TenantId),
                ("Name", name),
                ("Email", email),
                ("Status", "Pending Verification")
            );

            ConsoleUI.WriteBlankLine();
            // The panel body holds Spectre markup, so the bold tag renders as styling and the
            // returned tenant ID is inserted into the suggested verify command.
            ConsoleUI.DisplayPanel(
                "Verification Required",
                $"Please check your email and use the verification link.\n\n" +
                $"Or run:\n[bold]pelvero tenant verify {result.Data.TenantId} <token>[/]",
                Spectre.Console.Color.Yellow
            );

            // The URL line appears only when the server returns a non-empty verification URL.
            if (!string.IsNullOrEmpty(result.Data.VerificationUrl))
            {
                ConsoleUI.WriteBlankLine();
                ConsoleUI.DisplayInfo($"Verification URL: {result.Data.VerificationUrl}");
            }
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(result.ErrorMessage ?? "Failed to register tenant");
        }
    }

    private static async Task VerifyTenantAsync(MeldavanApiClient apiClient, string tenantId, string token)
    {
        ConsoleUI.DisplayRule("Tenant Verification");

        var result = await apiClient.VerifyTenantAsync(tenantId, token);

        if (result.IsSuccess && result.Data != null)
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplaySuccess("Tenant verified successfully!");
            ConsoleUI.WriteBlankLine();
            // Status is derived from IsVerified, so a successful call can still show "Pending".
            ConsoleUI.DisplayKeyValue(
                ("Tenant ID", result.Data.TenantId),
                ("Status", result.Data.IsVerified ? "Verified" : "Pending"),
                ("Message", result.Data.Message)
            );

            ConsoleUI.WriteBlankLine();
            // The suggested client command uses the tenantId the user typed, not the ID in the
            // response.
            ConsoleUI.DisplayPanel(
                "Next Steps",
                $"Your tenant is now active. Create client credentials to start using the API:\n\n" +
                $"[bold]pelvero client create {tenantId}[/]",
                Spectre.Console.Color.Green
            );
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(result.ErrorMessage ?? "Failed to verify tenant");
        }
    }

    private static async Task ListTenantsAsync(MeldavanApiClient apiClient, ConfigurationService configService)
    {
        // Only locally stored credentials are checked; without them the method returns before
        // printing a rule or sending any request.
        if (!configService.HasCredentials)
        {
            ConsoleUI.DisplayError("Authentication required. Please run: pelvero config auth <clientId> <clientSecret>");
            return;
        }

        ConsoleUI.DisplayRule("Tenants");

        var result = await apiClient.ListTenantsAsync();

        if (result.IsSuccess && result.Data != null)
        {
            ConsoleUI.WriteBlankLine();
            // An empty list shows the empty-state message and returns early, skipping both the
            // table and the total line.
            if (!result.Data.Any())
            {
                ConsoleUI.DisplayEmptyState("No tenants found.");
                return;
            }

            ConsoleUI.DisplayTable(result.Data,
                ("Tenant ID", t => t.Id),
                ("Name", t => t.Name),
                ("Email", t => t.Email),
                ("Verified", t => t.IsVerified ? "[green]Yes[/]" : "[red]No[/]"),
                ("Created", t => t.CreatedAt.ToString("yyyy-MM-dd HH:mm"))
            );

            ConsoleUI.WriteBlankLine();
            // The total counts the same collection the table rendered, so for three tenants it
            // prints "Total: 3 tenant(s)".
            ConsoleUI.DisplayInfo($"Total: {result.Data.Count} tenant(s)");
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(result.ErrorMessage ?? "Failed to list tenants");
        }
    }

    private static async Task ShowTenantAsync(MeldavanApiClient apiClient, string tenantId)
    {
        ConsoleUI.DisplayRule("Tenant Details");

        var result = await apiClient.GetTenantAsync(tenantId);

        if (result.IsSuccess && result.Data != null)
        {
            ConsoleUI.WriteBlankLine();
            // Unlike the list table, Verified here is plain Yes or No with no colour markup.
            ConsoleUI.DisplayKeyValue(
                ("Tenant ID", result.Data.Id),
                ("Name", result.Data.Name),
                ("Email", result.Data.Email),
                ("Verified", result.Data.IsVerified ? "Yes" : "No"),
                ("Created", result.Data.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"))
            );
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(result.ErrorMessage ?? "Failed to get tenant details");
        }
    }
}
