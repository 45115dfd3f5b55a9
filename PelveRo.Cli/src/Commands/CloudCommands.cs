/*
 * Builds the "cloud" command tree with System.CommandLine and implements the handler behind each
 * subcommand. Each handler lambda forwards its parsed values to a private static method. Most of
 * these methods first check for a stored API key through EnsureLoggedIn, then resolve a tenant
 * from an explicit value or the configuration service's active tenant. They then call the API
 * client and render the reply with ConsoleUI, or show the response's error message or a fixed
 * fallback. The configuration service is the shared state: signup and login store the key and
 * email, tenant create and use set the active tenant, logout clears credentials, and tenant-scoped
 * user and client commands read the active tenant when no --tenant is given.
 */
using PelveRo.Cli.Services;
using PelveRo.Cli.UI;
using System.CommandLine;

namespace PelveRo.Cli.Commands;

/// <summary>
/// Commands for managing the cloud service.
/// </summary>
public static class CloudCommands
{
    /// <summary>
    /// Assembles the root "cloud" command from four direct subcommands and four built by the
    /// Create*Subcommand helpers. The same apiClient and configService instances are captured by
    /// every handler closure. Nothing here talks to the network or reads configuration; that
    /// happens only when the parser invokes a handler.
    /// </summary>
    public static Command CreateCloudCommand(MeldavanApiClient apiClient, ConfigurationService configService)
    {
        var cloudCommand = new Command("cloud", "Manage cloud service at auth.cloud-identity.example");

        // Signup
        var signupCommand = new Command("signup", "Create a new developer account");
        // Email is a required positional argument, while --name is optional and arrives as null
        // when omitted, which SignupAsync passes straight to the API client.
        var signupEmailArg = new Argument<string>("email", "Your email address");
        var signupNameOption = new Option<string?>(
            aliases: new[] { "--name", "-n" },
            description: "Your name (optional)");
        signupCommand.AddArgument(signupEmailArg);
        signupCommand.AddOption(signupNameOption);
        // SetHandler binds lambda parameters to symbols by the order of the trailing arguments, so
        // email comes from signupEmailArg and name from signupNameOption; swapping either list
        // would mismatch the values.
        signupCommand.SetHandler(async (string email, string? name) =>
        {
            await SignupAsync(apiClient, configService, email, name);
        }, signupEmailArg, signupNameOption);

        // Login
        var loginCommand = new Command("login", "Login with an existing API key");
        // The key is the only input to login; the email that gets stored comes from the server's
        // reply, not from the user.
        var apiKeyArg = new Argument<string>("apiKey", "Your API key (aznc_...)");
        loginCommand.AddArgument(apiKeyArg);
        // The lambda only awaits LoginAsync, which itself handles failures by printing an error
        // rather than throwing.
        loginCommand.SetHandler(async (string apiKey) =>
        {
            await LoginAsync(apiClient, configService, apiKey);
        }, apiKeyArg);

        // Logout
        var logoutCommand = new Command("logout", "Clear stored cloud credentials");
        // Logout and status are synchronous handlers because they touch only local configuration
        // and never call the API client.
        logoutCommand.SetHandler(() =>
        {
            Logout(configService);
        });

        // Status
        var statusCommand = new Command("status", "Show current cloud authentication status");
        statusCommand.SetHandler(() =>
        {
            ShowStatus(configService);
        });

        // Tenant subcommands
        var tenantCommand = CreateTenantSubcommand(apiClient, configService);

        // User subcommands
        var userCommand = CreateUserSubcommand(apiClient, configService);

        // Client subcommands
        var clientCommand = CreateClientSubcommand(apiClient, configService);

        // Config subcommand
        var configCommand = CreateConfigSubcommand(configService);

        // Subcommands become reachable only once attached here; a command built above but not
        // added would never be invoked.
        cloudCommand.AddCommand(signupCommand);
        cloudCommand.AddCommand(loginCommand);
        cloudCommand.AddCommand(logoutCommand);
        cloudCommand.AddCommand(statusCommand);
        cloudCommand.AddCommand(tenantCommand);
        cloudCommand.AddCommand(userCommand);
        cloudCommand.AddCommand(clientCommand);
        cloudCommand.AddCommand(configCommand);

        return cloudCommand;
    }

    /// <summary>
    /// Builds "tenant" with create, list, show, use and delete; all except delete pass the
    /// configuration service along because they read or write login state or the active tenant.
    /// </summary>
    private static Command CreateTenantSubcommand(MeldavanApiClient apiClient, ConfigurationService configService)
    {
        var tenantCommand = new Command("tenant", "Manage cloud tenants");

        // Create tenant
        var createCommand = new Command("create", "Create a new tenant");
        // The subdomain is required and is also the fallback display name when --name is omitted.
        var subdomainArg = new Argument<string>("subdomain", "Tenant subdomain (e.g., 'myapp' for auth.cloud-identity.example/t/myapp)");
        var nameOption = new Option<string?>(
            aliases: new[] { "--name", "-n" },
            description: "Tenant display name");
        createCommand.AddArgument(subdomainArg);
        createCommand.AddOption(nameOption);
        createCommand.SetHandler(async (string subdomain, string? name) =>
        {
            // The name falls back to the subdomain, so "tenant create myapp" with no --name sends
            // "myapp" as both subdomain and name.
            await CreateTenantAsync(apiClient, configService, subdomain, name ?? subdomain);
        }, subdomainArg, nameOption);

        // List tenants
        var listCommand = new Command("list", "List your tenants");
        listCommand.SetHandler(async () =>
        {
            await ListTenantsAsync(apiClient, configService);
        });

        // Show tenant
        var showCommand = new Command("show", "Show tenant details");
        // A default-value factory makes this positional argument optional; with no argument the
        // handler receives null, and ShowTenantAsync then substitutes the active tenant.
        var tenantIdArg = new Argument<string?>("tenantId", () => null, "Tenant ID (uses active tenant if not specified)");
        showCommand.AddArgument(tenantIdArg);
        showCommand.SetHandler(async (string? tenantId) =>
        {
            await ShowTenantAsync(apiClient, configService, tenantId);
        }, tenantIdArg);

        // Use tenant (set as active)
        var useCommand = new Command("use", "Set the active tenant for subsequent commands");
        // Unlike show, "use" requires an explicit ID, since its purpose is to change the active
        // tenant.
        var useTenantIdArg = new Argument<string>("tenantId", "Tenant ID to set as active");
        useCommand.AddArgument(useTenantIdArg);
        useCommand.SetHandler(async (string tenantId) =>
        {
            await UseTenantAsync(apiClient, configService, tenantId);
        }, useTenantIdArg);

        // Delete tenant
        var deleteCommand = new Command("delete", "Delete a tenant");
        var deleteTenantIdArg = new Argument<string>("tenantId", "Tenant ID to delete");
        // A bool option acts as a flag: present means true and skips the confirmation prompt,
        // absent means false.
        var forceOption = new Option<bool>(
            aliases: new[] { "--force", "-f" },
            description: "Skip confirmation prompt");
        deleteCommand.AddArgument(deleteTenantIdArg);
        deleteCommand.AddOption(forceOption);
        deleteCommand.SetHandler(async (string tenantId, bool force) =>
        {
            await DeleteTenantAsync(apiClient, configService, tenantId, force);
        }, deleteTenantIdArg, forceOption);

        tenantCommand.AddCommand(createCommand);
        tenantCommand.AddCommand(listCommand);
        tenantCommand.AddCommand(showCommand);
        tenantCommand.AddCommand(useCommand);
        tenantCommand.AddCommand(deleteCommand);

        return tenantCommand;
    }

    private static Command CreateUserSubcommand(MeldavanApiClient apiClient, ConfigurationService configService)
    {
        // Builds "user" with create, list and delete; each accepts --tenant, falling back to the
        // active tenant inside its handler method.
        var userCommand = new Command("user", "Manage test users in a tenant");

        // Create user
        var createCommand = new Command("create", "Create a test user");
        var emailArg = new Argument<string>("email", "User email address");
        var passwordArg = new Argument<string>("password", "User password");
        var nameOption = new Option<string?>(
            aliases: new[] { "--name", "-n" },
            description: "User display name");
        // Each subcommand declares its own --tenant option instance, and each handler receives
        // only the value of the one attached to it.
        var tenantIdOption = new Option<string?>(
            aliases: new[] { "--tenant", "-t" },
            description: "Tenant ID (uses active tenant if not specified)");
        createCommand.AddArgument(emailArg);
        createCommand.AddArgument(passwordArg);
        createCommand.AddOption(nameOption);
        createCommand.AddOption(tenantIdOption);
        // Four symbols bind in order to email, password, name and tenantId; name and tenantId are
        // null when their options are omitted.
        createCommand.SetHandler(async (string email, string password, string? name, string? tenantId) =>
        {
            await CreateUserAsync(apiClient, configService, email, password, name, tenantId);
        }, emailArg, passwordArg, nameOption, tenantIdOption);

        // List users
        var listCommand = new Command("list", "List users in a tenant");
        var listTenantIdOption = new Option<string?>(
            aliases: new[] { "--tenant", "-t" },
            description: "Tenant ID (uses active tenant if not specified)");
        listCommand.AddOption(listTenantIdOption);
        listCommand.SetHandler(async (string? tenantId) =>
        {
            await ListUsersAsync(apiClient, configService, tenantId);
        }, listTenantIdOption);

        // Delete user
        var deleteCommand = new Command("delete", "Delete a user");
        var userIdArg = new Argument<string>("userId", "User ID to delete");
        var deleteTenantIdOption = new Option<string?>(
            aliases: new[] { "--tenant", "-t" },
            description: "Tenant ID (uses active tenant if not specified)");
        var forceOption = new Option<bool>(
            aliases: new[] { "--force", "-f" },
            description: "Skip confirmation prompt");
        deleteCommand.AddArgument(userIdArg);
        deleteCommand.AddOption(deleteTenantIdOption);
        deleteCommand.AddOption(forceOption);
        // Binding order is userId, tenantId, force, matching the DeleteUserAsync parameters after
        // the two services.
        deleteCommand.SetHandler(async (string userId, string? tenantId, bool force) =>
        {
            await DeleteUserAsync(apiClient, configService, userId, tenantId, force);
        }, userIdArg, deleteTenantIdOption, forceOption);

        userCommand.AddCommand(createCommand);
        userCommand.AddCommand(listCommand);
        userCommand.AddCommand(deleteCommand);

        return userCommand;
    }

    /// <summary>
    /// Builds "client" with create, list and delete for OAuth clients, following the same --tenant
    /// fallback pattern as the user commands.
    /// </summary>
    private static Command CreateClientSubcommand(MeldavanApiClient apiClient, ConfigurationService configService)
    {
        var clientCommand = new Command("client", "Manage OAuth clients in a tenant");

        // Create client
        var createCommand = new Command("create", "Create an OAuth client");
        var nameArg = new Argument<string>("name", "Client name");
        // An array-typed option lets -r be repeated; each occurrence adds one URI, in command-line
        // order, to redirectUris.
        var redirectUriOption = new Option<string[]>(
            aliases: new[] { "--redirect-uri", "-r" },
            description: "Allowed redirect URIs (can specify multiple)");
        var createTenantIdOption = new Option<string?>(
            aliases: new[] { "--tenant", "-t" },
            description: "Tenant ID (uses active tenant if not specified)");
        createCommand.AddArgument(nameArg);
        createCommand.AddOption(redirectUriOption);
        createCommand.AddOption(createTenantIdOption);
        // The redirect URI array is forwarded unchanged to the API client together with the
        // resolved tenant.
        createCommand.SetHandler(async (string name, string[] redirectUris, string? tenantId) =>
        {
            await CreateClientAsync(apiClient, configService, name, redirectUris, tenantId);
        }, nameArg, redirectUriOption, createTenantIdOption);

        // List clients
        var listCommand = new Command("list", "List OAuth clients in a tenant");
        var listTenantIdOption = new Option<string?>(
            aliases: new[] { "--tenant", "-t" },
            description: "Tenant ID (uses active tenant if not specified)");
        listCommand.AddOption(listTenantIdOption);
        listCommand.SetHandler(async (string? tenantId) =>
        {
            await ListClientsAsync(apiClient, configService, tenantId);
        }, listTenantIdOption);

        // Delete client
        var deleteCommand = new Command("delete", "Delete an OAuth client");
        var clientIdArg = new Argument<string>("clientId", "Client ID to delete");
        var deleteTenantIdOption = new Option<string?>(
            aliases: new[] { "--tenant", "-t" },
            description: "Tenant ID (uses active tenant if not specified)");
        var forceOption = new Option<bool>(
            aliases: new[] { "--force", "-f" },
            description: "Skip confirmation prompt");
        deleteCommand.AddArgument(clientIdArg);
        deleteCommand.AddOption(deleteTenantIdOption);
        deleteCommand.AddOption(forceOption);
        // Binding order is clientId, tenantId, force, matching DeleteClientAsync.
        deleteCommand.SetHandler(async (string clientId, string? tenantId, bool force) =>
        {
            await DeleteClientAsync(apiClient, configService, clientId, tenantId, force);
        }, clientIdArg, deleteTenantIdOption, forceOption);

        clientCommand.AddCommand(createCommand);
        clientCommand.AddCommand(listCommand);
        clientCommand.AddCommand(deleteCommand);

        return clientCommand;
    }

    /// <summary>
    /// Builds "config" with url and show; it needs only the configuration service because neither
    /// subcommand calls the API.
    /// </summary>
    private static Command CreateConfigSubcommand(ConfigurationService configService)
    {
        var configCommand = new Command("config", "Configure cloud service settings");

        // Set URL
        var urlCommand = new Command("url", "Set the cloud service URL");
        var urlArg = new Argument<string>("url", "Cloud service base URL");
        urlCommand.AddArgument(urlArg);
        // The URL is stored as given and echoed back; no connection or login check is made here.
        urlCommand.SetHandler((string url) =>
        {
            configService.SetCloudApiUrl(url);
            ConsoleUI.DisplaySuccess($"Cloud API URL set to: {url}");
        }, urlArg);

        // Show config
        var showCommand = new Command("show", "Show current cloud configuration");
        showCommand.SetHandler(() =>
        {
            ShowCloudConfig(configService);
        });

        configCommand.AddCommand(urlCommand);
        configCommand.AddCommand(showCommand);

        return configCommand;
    }

    /// <summary>
    /// Calls the signup endpoint and treats the reply as usable only when IsSuccess is set and Data
    /// is non-null. On success it saves the returned key with the email the user typed, then prints
    /// the developer ID, email and key. Otherwise it prints the response's error message, or a
    /// fixed fallback when that is null.
    /// </summary>
    private static async Task SignupAsync(MeldavanApiClient apiClient, ConfigurationService configService, string email, string? name)
    {
        ConsoleUI.DisplayRule("Cloud Developer Signup");

        var response = await apiClient.CloudSignupAsync(email, name);

        if (response.IsSuccess && response.Data != null)
        {
            // Storing the key before printing means later commands pass EnsureLoggedIn
            // immediately, without a separate login step.
            configService.SetCloudApiKey(response.Data.ApiKey, email);

            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplaySuccess("Account created successfully!");
            ConsoleUI.WriteBlankLine();

            ConsoleUI.DisplayKeyValue(
                ("Developer ID", response.Data.DeveloperId),
                ("Email", email),
                ("API Key", response.Data.ApiKey));

            ConsoleUI.WriteBlankLine();
            // Square-bracket tags such as [bold yellow]...[/] are Spectre.Console markup, rendered
            // as styles inside the panel rather than shown literally.
            ConsoleUI.DisplayPanel("Important",
                $"[bold yellow]Save your API key![/] It won't be shown again.\n\n" +
                $"Your API key has been saved to the CLI config.\n\n" +
                $"Next step: Create a tenant:\n" +
                $"[bold]ndaz cloud tenant create my-app-name[/]",
                Spectre.Console.Color.Yellow);
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to create account");
        }
    }

    /// <summary>
    /// Sends the key to the login endpoint and stores it only if the server accepts it. The stored
    /// email is taken from response.Data.Email, so a rejected key leaves any existing credentials
    /// untouched.
    /// </summary>
    private static async Task LoginAsync(MeldavanApiClient apiClient, ConfigurationService configService, string apiKey)
    {
        ConsoleUI.DisplayRule("Cloud Login");

        var response = await apiClient.CloudLoginAsync(apiKey);

        if (response.IsSuccess && response.Data != null)
        {
            configService.SetCloudApiKey(apiKey, response.Data.Email);

            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplaySuccess("Logged in successfully!");
            ConsoleUI.WriteBlankLine();

            ConsoleUI.DisplayKeyValue(
                ("Developer ID", response.Data.DeveloperId),
                ("Email", response.Data.Email));
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Login failed");
        }
    }

    /// <summary>
    /// Clears stored credentials locally and prints a confirmation; no request is sent, so the
    /// server is not told about the logout.
    /// </summary>
    private static void Logout(ConfigurationService configService)
    {
        configService.ClearCloudCredentials();
        ConsoleUI.DisplaySuccess("Cloud credentials cleared.");
    }

    /// <summary>
    /// Reports status from local configuration alone: "logged in" here means a key is stored, not
    /// that the server still accepts it.
    /// </summary>
    private static void ShowStatus(ConfigurationService configService)
    {
        ConsoleUI.DisplayRule("Cloud Status");
        ConsoleUI.WriteBlankLine();

        if (configService.HasCloudApiKey)
        {
            ConsoleUI.DisplaySuccess("Logged in to cloud service");
            ConsoleUI.WriteBlankLine();
            // Email falls back to "Unknown" when a key exists without a recorded email; the URL is
            // shown as stored.
            var items = new List<(string, string)>
            {
                ("Email", configService.CloudDeveloperEmail ?? "Unknown"),
                ("Cloud URL", configService.CloudApiUrl)
            };
            // The active tenant row shows "subdomain (id)", for example "myapp (abc123)", when a
            // subdomain is stored, and "(none)" otherwise; the ID alone does not decide this
            // branch.
            if (!string.IsNullOrEmpty(configService.ActiveTenantSubdomain))
            {
                items.Add(("Active Tenant", $"{configService.ActiveTenantSubdomain} ({configService.ActiveTenantId})"));
            }
            else
            {
                items.Add(("Active Tenant", "(none)"));
            }
            ConsoleUI.DisplayKeyValue(items.ToArray());
        }
        else
        {
            ConsoleUI.DisplayWarning("Not logged in to cloud service");
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayInfo("Run 'ndaz cloud signup <email>' to create an account");
            ConsoleUI.DisplayInfo("Or 'ndaz cloud login <api-key>' to login with an existing key");
        }
    }

    /// <summary>
    /// Prints the raw stored configuration, including the full API key, with "(not set)"
    /// substituted for each null field except the URL.
    /// </summary>
    private static void ShowCloudConfig(ConfigurationService configService)
    {
        ConsoleUI.DisplayRule("Cloud Configuration");
        ConsoleUI.WriteBlankLine();

        var config = configService.GetConfig();
        ConsoleUI.DisplayKeyValue(
            ("Cloud API URL", config.CloudApiUrl),
            ("API Key", Spectre.Console.Markup.Escape(config.CloudApiKey ?? "(not set)")),
            ("Developer Email", config.CloudDeveloperEmail ?? "(not set)"),
            ("Active Tenant ID", config.ActiveTenantId ?? "(not set)"),
            ("Active Tenant Subdomain", config.ActiveTenantSubdomain ?? "(not set)"));
    }

    /// <summary>
    /// Requires a stored key, creates the tenant, and on success makes it the active tenant before
    /// printing its ID, subdomain and authority plus a panel showing how to use the authority URL.
    /// </summary>
    private static async Task CreateTenantAsync(MeldavanApiClient apiClient, ConfigurationService configService, string subdomain, string name)
    {
        if (!EnsureLoggedIn(configService)) return;

        ConsoleUI.DisplayRule("Create Tenant");

        var response = await apiClient.CloudCreateTenantAsync(subdomain, name);

        // The active tenant is recorded with the subdomain the user typed, while the printed
        // details use the subdomain returned by the server.
        if (response.IsSuccess && response.Data != null)
        {
            // Set as active tenant
            configService.SetActiveTenant(response.Data.TenantId, subdomain);

            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplaySuccess("Tenant created successfully!");
            ConsoleUI.WriteBlankLine();

            ConsoleUI.DisplayKeyValue(
                ("Tenant ID", response.Data.TenantId),
                ("Subdomain", response.Data.Subdomain),
                ("Authority", response.Data.Authority));

            ConsoleUI.WriteBlankLine();
            // The panel interpolates the authority URL inside markup tags, and the closing
            // sentence reflects the SetActiveTenant call just made.
            ConsoleUI.DisplayPanel("OIDC Configuration",
                $"Use this Authority URL in your application:\n\n" +
                $"[bold cyan]{response.Data.Authority}[/]\n\n" +
                $"Example (ASP.NET Core):\n" +
                $"[dim]options.Authority = \"{response.Data.Authority}\";[/]\n\n" +
                $"This tenant is now set as your active tenant.",
                Spectre.Console.Color.Green);
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to create tenant");
        }
    }

    /// <summary>
    /// Lists tenants for the stored key, with three outcomes: an error on failure, an empty-state
    /// hint when the list has no items, or a table followed by a total.
    /// </summary>
    private static async Task ListTenantsAsync(MeldavanApiClient apiClient, ConfigurationService configService)
    {
        if (!EnsureLoggedIn(configService)) return;

        ConsoleUI.DisplayRule("Your Tenants");

        var response = await apiClient.CloudListTenantsAsync();

        if (response.IsSuccess && response.Data != null)
        {
            ConsoleUI.WriteBlankLine();

            // An empty list returns early, so neither the total nor the active-tenant line is
            // printed.
            if (!response.Data.Any())
            {
                ConsoleUI.DisplayEmptyState("No tenants found. Create one with: ndaz cloud tenant create <subdomain>");
                return;
            }

            // IDs longer than 8 characters are cut to their first 8 plus "...", so "abcdef1234"
            // shows as "abcdef12..." and an 8-character ID shows in full.
            ConsoleUI.DisplayTable(
                response.Data,
                ("ID", t => t.Id.Length > 8 ? t.Id.Substring(0, 8) + "..." : t.Id),
                ("Subdomain", t => t.Subdomain),
                ("Name", t => t.Name),
                ("Authority", t => t.Authority),
                ("Created", t => t.CreatedAt.ToString("yyyy-MM-dd")));

            ConsoleUI.WriteBlankLine();
            // Count is taken from the same collection as the table, so it matches the rows shown.
            ConsoleUI.DisplayInfo($"Total: {response.Data.Count} tenant(s)");

            // The active-tenant hint is printed whenever an active tenant ID is stored, even if
            // that tenant is not in the returned list.
            if (!string.IsNullOrEmpty(configService.ActiveTenantId))
            {
                ConsoleUI.DisplayInfo($"Active tenant: {configService.ActiveTenantSubdomain}");
            }
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to list tenants");
        }
    }

    /// <summary>
    /// Shows one tenant, using the given ID or, when none was given, the active tenant.
    /// </summary>
    private static async Task ShowTenantAsync(MeldavanApiClient apiClient, ConfigurationService configService, string? tenantId)
    {
        if (!EnsureLoggedIn(configService)) return;

        // ??= replaces only null, so an explicit empty string survives here and is then rejected
        // by the IsNullOrEmpty check below.
        tenantId ??= configService.ActiveTenantId;
        if (string.IsNullOrEmpty(tenantId))
        {
            ConsoleUI.DisplayError("No tenant specified and no active tenant set. Use --tenant or run 'ndaz cloud tenant use <id>'");
            return;
        }

        // The rule header is drawn only after tenant resolution succeeds, so the missing-tenant
        // error appears without it.
        ConsoleUI.DisplayRule("Tenant Details");

        var response = await apiClient.CloudGetTenantAsync(tenantId);

        if (response.IsSuccess && response.Data != null)
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayKeyValue(
                ("Tenant ID", response.Data.Id),
                ("Subdomain", response.Data.Subdomain),
                ("Name", response.Data.Name),
                ("Authority", response.Data.Authority),
                ("Created", response.Data.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss")));
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to get tenant details");
        }
    }

    /// <summary>
    /// Fetches the tenant first, so an unknown ID fails at the server and leaves the active tenant
    /// unchanged.
    /// </summary>
    private static async Task UseTenantAsync(MeldavanApiClient apiClient, ConfigurationService configService, string tenantId)
    {
        if (!EnsureLoggedIn(configService)) return;

        // Fetch tenant to validate and get subdomain
        var response = await apiClient.CloudGetTenantAsync(tenantId);

        if (response.IsSuccess && response.Data != null)
        {
            // Both the ID and the subdomain come from the server's reply rather than the typed
            // argument, keeping the stored pair consistent.
            configService.SetActiveTenant(response.Data.Id, response.Data.Subdomain);
            ConsoleUI.DisplaySuccess($"Active tenant set to: {response.Data.Subdomain} ({response.Data.Id})");
            ConsoleUI.DisplayInfo($"Authority: {response.Data.Authority}");
        }
        else
        {
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to find tenant");
        }
    }

    /// <summary>
    /// Prompts unless force is set; a declined prompt prints "Cancelled." and returns before any
    /// request is made.
    /// </summary>
    private static async Task DeleteTenantAsync(MeldavanApiClient apiClient, ConfigurationService configService, string tenantId, bool force)
    {
        if (!force && !ConsoleUI.PromptConfirm($"Are you sure you want to delete tenant {tenantId}? This cannot be undone."))
        {
            ConsoleUI.DisplayInfo("Cancelled.");
            return;
        }

        var response = await apiClient.CloudDeleteTenantAsync(tenantId);

        // Only IsSuccess is checked because a delete reply carries no data to display.
        if (response.IsSuccess)
        {
            // A deleted active tenant is no longer the default of the tenant-scoped commands.
            if (configService.ActiveTenantId == tenantId) configService.SetActiveTenant(null, null);
            ConsoleUI.DisplaySuccess("Tenant deleted successfully.");
        }
        else
        {
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to delete tenant");
        }
    }

    /// <summary>
    /// Creates a test user in the resolved tenant. The sequence is login check, tenant resolution,
    /// header, API call, then either result display or an error.
    /// </summary>
    private static async Task CreateUserAsync(MeldavanApiClient apiClient, ConfigurationService configService, string email, string password, string? name, string? tenantId)
    {
        if (!EnsureLoggedIn(configService)) return;

        // The tenant resolves to the --tenant value if given, otherwise to the active tenant; with
        // neither, the method stops before any request.
        tenantId ??= configService.ActiveTenantId;
        if (string.IsNullOrEmpty(tenantId))
        {
            ConsoleUI.DisplayError("No tenant specified and no active tenant set. Use --tenant or run 'ndaz cloud tenant use <id>'");
            return;
        }

        ConsoleUI.DisplayRule("Create Test User");

        // The argument order is tenant, email, password, name, and name may be null.
        var response = await apiClient.CloudCreateUserAsync(tenantId, email, password, name);

        if (response.IsSuccess && response.Data != null)
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplaySuccess("User created successfully!");
            ConsoleUI.WriteBlankLine();

            ConsoleUI.DisplayKeyValue(
                ("User ID", response.Data.UserId),
                ("Email", Spectre.Console.Markup.Escape(response.Data.Email)));

            ConsoleUI.WriteBlankLine();
            // The panel shows the email and password as typed on the command line, not values
            // echoed by the server.
            ConsoleUI.DisplayPanel("Test Credentials",
                $"Email: [bold]{Spectre.Console.Markup.Escape(email)}[/]\nPassword: [bold]{Spectre.Console.Markup.Escape(password)}[/]\n\nUse these credentials to test authentication flows.",
                Spectre.Console.Color.Cyan);
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to create user");
        }
    }

    /// <summary>
    /// Lists users in the resolved tenant, printing an empty-state hint when there are none or a
    /// table with a total.
    /// </summary>
    private static async Task ListUsersAsync(MeldavanApiClient apiClient, ConfigurationService configService, string? tenantId)
    {
        if (!EnsureLoggedIn(configService)) return;

        tenantId ??= configService.ActiveTenantId;
        if (string.IsNullOrEmpty(tenantId))
        {
            ConsoleUI.DisplayError("No tenant specified and no active tenant set. Use --tenant or run 'ndaz cloud tenant use <id>'");
            return;
        }

        ConsoleUI.DisplayRule("Test Users");

        var response = await apiClient.CloudListUsersAsync(tenantId);

        if (response.IsSuccess && response.Data != null)
        {
            ConsoleUI.WriteBlankLine();

            if (!response.Data.Any())
            {
                ConsoleUI.DisplayEmptyState("No users found. Create one with: ndaz cloud user create <email> <password>");
                return;
            }

            // The ID column uses the same 8-character truncation as the tenant list, the Name
            // column shows "-" for a null name, and Active uses green or red markup.
            ConsoleUI.DisplayTable(
                response.Data,
                ("ID", u => u.Id.Length > 8 ? u.Id.Substring(0, 8) + "..." : u.Id),
                ("Email", u => u.Email),
                ("Name", u => u.Name ?? "-"),
                ("Active", u => u.IsActive ? "[green]Yes[/]" : "[red]No[/]"),
                ("Created", u => u.CreatedAt.ToString("yyyy-MM-dd")));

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
    /// Login and tenant checks run before the confirmation prompt, so a missing tenant produces an
    /// error without asking anything.
    /// </summary>
    private static async Task DeleteUserAsync(MeldavanApiClient apiClient, ConfigurationService configService, string userId, string? tenantId, bool force)
    {
        if (!EnsureLoggedIn(configService)) return;

        tenantId ??= configService.ActiveTenantId;
        if (string.IsNullOrEmpty(tenantId))
        {
            ConsoleUI.DisplayError("No tenant specified and no active tenant set.");
            return;
        }

        if (!force && !ConsoleUI.PromptConfirm($"Are you sure you want to delete user {userId}?"))
        {
            ConsoleUI.DisplayInfo("Cancelled.");
            return;
        }

        // The API client takes the tenant first and the user second, the reverse of this method's
        // parameter order.
        var response = await apiClient.CloudDeleteUserAsync(tenantId, userId);

        if (response.IsSuccess)
        {
            ConsoleUI.DisplaySuccess("User deleted successfully.");
        }
        else
        {
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to delete user");
        }
    }

    /// <summary>
    /// Creates an OAuth client in the resolved tenant and prints its ID and secret, both taken from
    /// the server's reply.
    /// </summary>
    private static async Task CreateClientAsync(MeldavanApiClient apiClient, ConfigurationService configService, string name, string[] redirectUris, string? tenantId)
    {
        if (!EnsureLoggedIn(configService)) return;

        tenantId ??= configService.ActiveTenantId;
        if (string.IsNullOrEmpty(tenantId))
        {
            ConsoleUI.DisplayError("No tenant specified and no active tenant set. Use --tenant or run 'ndaz cloud tenant use <id>'");
            return;
        }

        ConsoleUI.DisplayRule("Create OAuth Client");

        // The redirect URIs are passed exactly as collected from the repeated -r option.
        var response = await apiClient.CloudCreateClientAsync(tenantId, name, redirectUris);

        if (response.IsSuccess && response.Data != null)
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplaySuccess("OAuth client created successfully!");
            ConsoleUI.WriteBlankLine();

            ConsoleUI.DisplayKeyValue(
                ("Client ID", response.Data.ClientId),
                ("Client Secret", response.Data.ClientSecret));

            ConsoleUI.WriteBlankLine();
            // The panel repeats the ID and secret inside ready-to-paste option assignments wrapped
            // in dim markup.
            ConsoleUI.DisplayPanel("Important",
                $"[bold yellow]Save your client secret![/] It won't be shown again.\n\n" +
                $"Use these credentials in your application:\n\n" +
                $"[dim]options.ClientId = \"{response.Data.ClientId}\";[/]\n" +
                $"[dim]options.ClientSecret = \"{response.Data.ClientSecret}\";[/]",
                Spectre.Console.Color.Yellow);
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to create client");
        }
    }

    /// <summary>
    /// Lists OAuth clients in the resolved tenant; unlike the tenant and user tables, the Client ID
    /// column is shown untruncated.
    /// </summary>
    private static async Task ListClientsAsync(MeldavanApiClient apiClient, ConfigurationService configService, string? tenantId)
    {
        if (!EnsureLoggedIn(configService)) return;

        tenantId ??= configService.ActiveTenantId;
        if (string.IsNullOrEmpty(tenantId))
        {
            ConsoleUI.DisplayError("No tenant specified and no active tenant set. Use --tenant or run 'ndaz cloud tenant use <id>'");
            return;
        }

        ConsoleUI.DisplayRule("OAuth Clients");

        var response = await apiClient.CloudListClientsAsync(tenantId);

        if (response.IsSuccess && response.Data != null)
        {
            ConsoleUI.WriteBlankLine();

            if (!response.Data.Any())
            {
                ConsoleUI.DisplayEmptyState("No clients found. Create one with: ndaz cloud client create <name>");
                return;
            }

            // Active uses the same green and red markup as the user list, and the date is shown
            // without a time.
            ConsoleUI.DisplayTable(
                response.Data,
                ("Client ID", c => c.Id),
                ("Name", c => c.Name),
                ("Active", c => c.IsActive ? "[green]Yes[/]" : "[red]No[/]"),
                ("Created", c => c.CreatedAt.ToString("yyyy-MM-dd")));

            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayInfo($"Total: {response.Data.Count} client(s)");
        }
        else
        {
            ConsoleUI.WriteBlankLine();
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to list clients");
        }
    }

    /// <summary>
    /// Follows the same order as DeleteUserAsync: login check, tenant resolution, optional
    /// confirmation, then a delete keyed by tenant and client.
    /// </summary>
    private static async Task DeleteClientAsync(MeldavanApiClient apiClient, ConfigurationService configService, string clientId, string? tenantId, bool force)
    {
        if (!EnsureLoggedIn(configService)) return;

        tenantId ??= configService.ActiveTenantId;
        if (string.IsNullOrEmpty(tenantId))
        {
            ConsoleUI.DisplayError("No tenant specified and no active tenant set.");
            return;
        }

        if (!force && !ConsoleUI.PromptConfirm($"Are you sure you want to delete client {clientId}?"))
        {
            ConsoleUI.DisplayInfo("Cancelled.");
            return;
        }

        // The tenant comes first and the client ID second in the API call.
        var response = await apiClient.CloudDeleteClientAsync(tenantId, clientId);

        if (response.IsSuccess)
        {
            ConsoleUI.DisplaySuccess("Client deleted successfully.");
        }
        else
        {
            ConsoleUI.DisplayError(response.ErrorMessage ?? "Failed to delete client");
        }
    }

    /// <summary>
    /// Shared guard for the commands that require credentials. It checks only that a key is stored
    /// locally; when none is, it prints how to sign up or log in and returns false so the caller
    /// exits before any request.
    /// </summary>
    private static bool EnsureLoggedIn(ConfigurationService configService)
    {
        if (!configService.HasCloudApiKey)
        {
            ConsoleUI.DisplayError("Not logged in. Run 'ndaz cloud signup <email>' or 'ndaz cloud login <api-key>' first.");
            return false;
        }
        return true;
    }
}
