/*
 * Builds the `user` command tree for System.CommandLine and sends each subcommand to a private
 * handler that does the actual work. Every handler follows the same order: it stops unless stored
 * credentials exist, draws a titled rule, awaits one or two calls on the shared API client, and
 * then branches on the response to print a success view or an error. The handlers share no state
 * beyond the API client and configuration service captured by the lambdas. The update and password
 * handlers also prompt interactively before they call the API, and the delete handler asks for
 * confirmation first.
 */
using System.CommandLine;
using PelveRo.Cli.Services;
using PelveRo.Cli.UI;
using System.Text.Json;

namespace PelveRo.Cli.Commands;

/// <summary>
/// Commands for managing users in a tenant
/// </summary>
public static class UserCommands
{
    /// <summary>
    /// Each SetHandler call binds the lambda's parameters to the arguments listed after it, in that
    /// order. Keep the trailing list and the parameter order in step, or values land in the wrong
    /// parameters.
    /// </summary>
    public static Command CreateUserCommand(MeldavanApiClient apiClient, ConfigurationService configService)
    {
        var userCommand = new Command("user", "Manage users");

        // user create
        var createCommand = new Command("create", "Create a new user");
        var tenantIdArg = new Argument<string>("tenantId", "Tenant ID");
        var emailArg = new Argument<string>("email", "User email");
        var passwordArg = new Argument<string>("password", "User password");
        createCommand.AddArgument(tenantIdArg);
        createCommand.AddArgument(emailArg);
        createCommand.AddArgument(passwordArg);
        // The password comes straight from the command line and is passed to the API unchanged. It
        // is not prompted or confirmed as it is in ChangePasswordAsync.
        createCommand.SetHandler(async (string tenantId, string email, string password) =>
        {
            await CreateUserAsync(apiClient, configService, tenantId, email, password);
        }, tenantIdArg, emailArg, passwordArg);

        // user list
        var listCommand = new Command("list", "List all users for a tenant");
        var listTenantIdArg = new Argument<string>("tenantId", "Tenant ID");
        listCommand.AddArgument(listTenantIdArg);
        listCommand.SetHandler(async (string tenantId) =>
        {
            await ListUsersAsync(apiClient, configService, tenantId);
        }, listTenantIdArg);

        // user show
        var showCommand = new Command("show", "Show user details");
        var showTenantIdArg = new Argument<string>("tenantId", "Tenant ID");
        var showUserIdArg = new Argument<string>("userId", "User ID");
        showCommand.AddArgument(showTenantIdArg);
        showCommand.AddArgument(showUserIdArg);
        showCommand.SetHandler(async (string tenantId, string userId) =>
        {
            await ShowUserAsync(apiClient, configService, tenantId, userId);
        }, showTenantIdArg, showUserIdArg);

        // user update
        var updateCommand = new Command("update", "Update user details (interactive)");
        var updateTenantIdArg = new Argument<string>("tenantId", "Tenant ID");
        var updateUserIdArg = new Argument<string>("userId", "User ID");
        updateCommand.AddArgument(updateTenantIdArg);
        updateCommand.AddArgument(updateUserIdArg);
        updateCommand.SetHandler(async (string tenantId, string userId) =>
        {
            await UpdateUserAsync(apiClient, configService, tenantId, userId);
        }, updateTenantIdArg, updateUserIdArg);

        // user delete
        var deleteCommand = new Command("delete", "Delete a user");
        var deleteTenantIdArg = new Argument<string>("tenantId", "Tenant ID");
        var deleteUserIdArg = new Argument<string>("userId", "User ID");
        deleteCommand.AddArgument(deleteTenantIdArg);
        deleteCommand.AddArgument(deleteUserIdArg);
        deleteCommand.SetHandler(async (string tenantId, string userId) =>
        {
            await DeleteUserAsync(apiClient, configService, tenantId, userId);
        }, deleteTenantIdArg, deleteUserIdArg);

        // user password
        var passwordCommand = new Command("password", "Change user password");
        var passwordTenantIdArg = new Argument<string>("tenantId", "Tenant ID");
        var passwordUserIdArg = new Argument<string>("userId", "User ID");
        passwordCommand.AddArgument(passwordTenantIdArg);
        passwordCommand.AddArgument(passwordUserIdArg);
        passwordCommand.SetHandler(async (string tenantId, string userId) =>
        {
            await ChangePasswordAsync(apiClient, configService, tenantId, userId);
        }, passwordTenantIdArg, passwordUserIdArg);

        // Only the subcommands attached here can be reached under `user`.
        userCommand.AddCommand(createCommand);
        userCommand.AddCommand(listCommand);
        userCommand.AddCommand(showCommand);
        userCommand.AddCommand(updateCommand);
        userCommand.AddCommand(deleteCommand);
        userCommand.AddCommand(passwordCommand);

        return userCommand;
    }

    /// <summary>
    /// Creates a user and echoes back the record the API returns, not the values that were sent.
    /// </summary>
    private static async Task CreateUserAsync(MeldavanApiClient apiClient, ConfigurationService configService, string tenantId, string email, string password)
    {
        // This guard appears in every handler and returns before the rule or any API call. The
        // handlers only check that credentials exist; whether they are valid shows up later as a
        // failed response.
        if (!configService.HasCredentials)
        {
            ConsoleUI.DisplayError("Authentication required. Please run: pelvero config auth <clientId> <clientSecret>");
            return;
        }

        ConsoleUI.DisplayRule("Create User");

        // First and last name are always sent as the fixed values "User" and "Account". The
        // command has no arguments for them.
        var response = await apiClient.CreateUserAsync(tenantId, email, password, "User", "Account");

        // Success needs both IsSuccess and a non-null Data. A successful response with no body
        // falls to the else branch and shows the fallback text when ErrorMessage is null.
        if (response.IsSuccess && response.Data != null)
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplaySuccess("User created successfully!");
            ConsoleUI.WriteBlankLine();

            // Null names show a dimmed "Not set" placeholder. CreatedAt uses a 24-hour format with
            // seconds.
            ConsoleUI.DisplayKeyValue(
                ("User ID", response.Data.Id),
                ("Email", response.Data.Email),
                ("First Name", response.Data.FirstName ?? "[dim]Not set[/]"),
                ("Last Name", response.Data.LastName ?? "[dim]Not set[/]"),
                ("Status", response.Data.IsActive ? "Active" : "Inactive"),
                ("Created", response.Data.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"))
            );
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to create user");
        }
    }

    /// <summary>
    /// Lists every user in one tenant as a table followed by a count.
    /// </summary>
    private static async Task ListUsersAsync(MeldavanApiClient apiClient, ConfigurationService configService, string tenantId)
    {
        if (!configService.HasCredentials)
        {
            ConsoleUI.DisplayError("Authentication required. Please run: pelvero config auth <clientId> <clientSecret>");
            return;
        }

        ConsoleUI.DisplayRule($"Users for Tenant {tenantId}");

        var response = await apiClient.ListUsersAsync(tenantId);

        if (response.IsSuccess && response.Data != null)
        {
            ConsoleUI.WriteBlankLine();
            // An empty list returns early, so neither the table nor the total line is printed.
            if (!response.Data.Any())
            {
                ConsoleUI.DisplayEmptyState("No users found for this tenant.");
                return;
            }

            // Each tuple is a column header and a selector applied to every user to fill that
            // column's cells.
            ConsoleUI.DisplayTable(response.Data,
                ("User ID", u => u.Id),
                ("Email", u => u.Email),
                ("Name", u =>
                {
                    // Nulls become "" before joining. For example, FirstName "Ann" with a null
                    // LastName gives "Ann ", which trims to "Ann". If both are null the result is
                    // " ", which trims to empty and shows the placeholder.
                    var name = (u.FirstName ?? "") + " " + (u.LastName ?? "");
                    return string.IsNullOrWhiteSpace(name.Trim()) ? "[dim]Not set[/]" : name.Trim();
                }),
                ("Status", u => u.IsActive ? "[green]Active[/]" : "[red]Inactive[/]"),
                ("Last Login", u => u.LastLoginAt?.ToString("yyyy-MM-dd HH:mm") ?? "[dim]Never[/]")
            );

            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayInfo($"Total: {response.Data.Count} user(s)");
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to list users");
        }
    }

    /// <summary>
    /// Shows a single user. Unlike the create view, it adds the last-login time, which shows
    /// "Never" when it is null.
    /// </summary>
    private static async Task ShowUserAsync(MeldavanApiClient apiClient, ConfigurationService configService, string tenantId, string userId)
    {
        if (!configService.HasCredentials)
        {
            ConsoleUI.DisplayError("Authentication required. Please run: pelvero config auth <clientId> <clientSecret>");
            return;
        }

        ConsoleUI.DisplayRule("User Details");

        var response = await apiClient.GetUserAsync(tenantId, userId);

        if (response.IsSuccess && response.Data != null)
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayKeyValue(
                ("User ID", response.Data.Id),
                ("Email", response.Data.Email),
                ("First Name", response.Data.FirstName ?? "[dim]Not set[/]"),
                ("Last Name", response.Data.LastName ?? "[dim]Not set[/]"),
                ("Status", response.Data.IsActive ? "Active" : "Inactive"),
                ("Created", response.Data.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss")),
                ("Last Login", response.Data.LastLoginAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? "Never")
            );
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to get user details");
        }
    }

    /// <summary>
    /// Fetches the user first, so the prompts can show the current values and so unchanged input
    /// can be compared against them.
    /// </summary>
    private static async Task UpdateUserAsync(MeldavanApiClient apiClient, ConfigurationService configService, string tenantId, string userId)
    {
        if (!configService.HasCredentials)
        {
            ConsoleUI.DisplayError("Authentication required. Please run: pelvero config auth <clientId> <clientSecret>");
            return;
        }

        ConsoleUI.DisplayRule("Update User");

        // Get current user details first
        ConsoleUI.WriteBlankLine();
        var getResponse = await apiClient.GetUserAsync(tenantId, userId);
        // If the fetch fails, the method returns before any prompt, so nothing is updated.
        if (!getResponse.IsSuccess || getResponse.Data == null)
        {
            ConsoleUI.DisplayError(getResponse.ErrorMessage ?? "Failed to get user details");
            return;
        }

        var currentUser = getResponse.Data;
        ConsoleUI.DisplayInfo($"Current user details:");
        ConsoleUI.WriteBlankLine();
        ConsoleUI.DisplayKeyValue(
            ("Email", currentUser.Email),
            ("First Name", currentUser.FirstName ?? "[dim]Not set[/]"),
            ("Last Name", currentUser.LastName ?? "[dim]Not set[/]")
        );
        ConsoleUI.WriteBlankLine();

        // The current email is offered as the default answer.
        var newEmail = ConsoleUI.PromptText("New email (leave empty to keep current)", currentUser.Email);
        var firstName = ConsoleUI.PromptTextOptional("First name (current: " + (currentUser.FirstName ?? "not set") + ")");
        var lastName = ConsoleUI.PromptTextOptional("Last name (current: " + (currentUser.LastName ?? "not set") + ")");

        var updateData = new Dictionary<string, object?>();
        // Email is only sent when the answer is non-blank and differs from the stored value.
        // Accepting the default therefore adds no email key.
        if (!string.IsNullOrWhiteSpace(newEmail) && newEmail != currentUser.Email)
        {
            updateData["email"] = newEmail;
        }
        // A non-blank answer is sent as the new first name.
        if (!string.IsNullOrWhiteSpace(firstName))
        {
            updateData["firstName"] = firstName;
        }
        else if (string.IsNullOrEmpty(firstName) && firstName == "")
        {
            // The else-if test amounts to firstName == "". An empty answer re-sends the stored
            // first name, which may be null. A null or whitespace-only answer adds no key at all.
            updateData["firstName"] = currentUser.FirstName; // Keep current
        }
        // Last name follows the same three cases as first name: a non-blank answer is sent, ""
        // re-sends the current value, and null or whitespace adds nothing.
        if (!string.IsNullOrWhiteSpace(lastName))
        {
            updateData["lastName"] = lastName;
        }
        else if (string.IsNullOrEmpty(lastName) && lastName == "")
        {
            updateData["lastName"] = currentUser.LastName; // Keep current
        }

        // The dictionary is only empty when the email is unchanged or blank and both name answers
        // are null or whitespace-only. Any "" answer adds a key, so the request is still sent.
        if (updateData.Count == 0)
        {
            ConsoleUI.DisplayWarning("No changes to apply.");
            return;
        }

        // Only the keys collected above are sent, under the names "email", "firstName" and
        // "lastName".
        var response = await apiClient.UpdateUserAsync(tenantId, userId, updateData);

        if (response.IsSuccess && response.Data != null)
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplaySuccess("User updated successfully!");
            ConsoleUI.WriteBlankLine();

            ConsoleUI.DisplayKeyValue(
                ("User ID", response.Data.Id),
                ("Email", response.Data.Email),
                ("First Name", response.Data.FirstName ?? "[dim]Not set[/]"),
                ("Last Name", response.Data.LastName ?? "[dim]Not set[/]"),
                ("Status", response.Data.IsActive ? "Active" : "Inactive")
            );
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to update user");
        }
    }

    /// <summary>
    /// Deletes a user after an interactive confirmation.
    /// </summary>
    private static async Task DeleteUserAsync(MeldavanApiClient apiClient, ConfigurationService configService, string tenantId, string userId)
    {
        if (!configService.HasCredentials)
        {
            ConsoleUI.DisplayError("Authentication required. Please run: pelvero config auth <clientId> <clientSecret>");
            return;
        }

        ConsoleUI.DisplayRule("Delete User");

        ConsoleUI.WriteBlankLine();
        // The default answer is false, so declining or accepting the default cancels the deletion
        // before the API is called.
        if (!ConsoleUI.PromptConfirm($"Are you sure you want to delete user {userId}? This action cannot be undone.", false))
        {
            ConsoleUI.DisplayInfo("Operation cancelled.");
            return;
        }

        var response = await apiClient.DeleteUserAsync(tenantId, userId);

        // A delete carries no user body, so only IsSuccess is checked.
        if (response.IsSuccess)
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplaySuccess("User deleted successfully!");
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to delete user");
        }
    }

    /// <summary>
    /// The new password is read through two secret prompts rather than taken from the command line.
    /// </summary>
    private static async Task ChangePasswordAsync(MeldavanApiClient apiClient, ConfigurationService configService, string tenantId, string userId)
    {
        if (!configService.HasCredentials)
        {
            ConsoleUI.DisplayError("Authentication required. Please run: pelvero config auth <clientId> <clientSecret>");
            return;
        }

        ConsoleUI.DisplayRule("Change User Password");

        ConsoleUI.WriteBlankLine();
        var password = ConsoleUI.PromptSecret("Enter new password");
        var confirmPassword = ConsoleUI.PromptSecret("Confirm new password");

        // The match check runs before the length check. A mismatched pair reports "do not match"
        // even when both entries are too short.
        if (password != confirmPassword)
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError("Passwords do not match.");
            return;
        }

        // IsNullOrWhiteSpace short-circuits, so Length is never read on a null. Blank input such
        // as eight spaces is rejected. Otherwise 7 characters fail and 8 pass.
        if (string.IsNullOrWhiteSpace(password) || password.Length < 8)
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError("Password must be at least 8 characters long.");
            return;
        }

        // Only the first entry is sent; after the equality check it matches the confirmation.
        var response = await apiClient.ChangePasswordAsync(tenantId, userId, password);

        if (response.IsSuccess)
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplaySuccess("Password changed successfully!");
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to change password");
        }
    }
}
