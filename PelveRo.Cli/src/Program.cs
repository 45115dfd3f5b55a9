/*
 * Starts the tool by registering a configuration singleton and an HTTP API client, resolving both
 * once, and handing the same two instances to the command groups that talk to the service. The
 * root command then parses the arguments and runs the chosen handler, and the handler's result
 * becomes the process exit code. Any exception thrown during setup or execution goes to one
 * handler that prints the message and returns 1.
 */
using System;
using System.Threading.Tasks;
using System.Reflection;
using System.CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;
using PelveRo.Cli.Services;
using PelveRo.Cli.Commands;

namespace PelveRo.Cli;

class Program
{
    public static string Version => Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion 
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
        ?? "1.0.0";
    
    static async Task<int> Main(string[] args)
    {
        try
        {

            // Setup service collection
            var services = new ServiceCollection();
            ConfigureServices(services);
            
            // Built after every registration, so ConfigurationService is one shared instance for
            // the commands below and for the HTTP client setup.
            var serviceProvider = services.BuildServiceProvider();

            // Get configuration
            var config = serviceProvider.GetRequiredService<ConfigurationService>();

            // Create API client for commands
            var apiClient = serviceProvider.GetRequiredService<MeldavanApiClient>();

            // Create root command
            var rootCommand = new RootCommand("PelveRo CLI - Manage authentication and authorization")
            {
                Name = "pelvero"
            };

            // Add commands
            rootCommand.AddCommand(ServeCommands.CreateServeCommand());
            rootCommand.AddCommand(ServeCommands.CreateStopCommand());
            rootCommand.AddCommand(QuickstartCommands.CreateQuickstartCommand());
            // These groups receive the instances resolved above, so their handlers share one
            // configuration and one API client.
            rootCommand.AddCommand(TenantCommands.CreateTenantCommand(apiClient, config));
            rootCommand.AddCommand(ClientCommands.CreateClientCommand(apiClient, config));
            rootCommand.AddCommand(UserCommands.CreateUserCommand(apiClient, config));
            rootCommand.AddCommand(ConfigCommands.CreateConfigCommand(config));
            rootCommand.AddCommand(DashboardCommands.CreateDashboardCommand(apiClient, config));
            rootCommand.AddCommand(CloudCommands.CreateCloudCommand(apiClient, config));

            // Parse and execute
            return await rootCommand.InvokeAsync(args);
        }
        catch (Exception ex)
        {
            // The message is escaped so that square brackets in it print literally instead of
            // being read as Spectre markup.
            AnsiConsole.MarkupLine($"[red]:cross_mark: Fatal error: {ex.Message.EscapeMarkup()}[/]");
            // Raw args are checked because the failure may happen before the parser runs. The
            // stack trace is shown only when --debug or -d appears anywhere in the arguments.
            if (args.Contains("--debug") || args.Contains("-d"))
            {
                AnsiConsole.WriteException(ex);
            }
            return 1;
        }
    }

    static void ConfigureServices(IServiceCollection services)
    {
        // Configuration services
        services.AddSingleton<ConfigurationService>();

        // HTTP client for API communication
        services.AddHttpClient<MeldavanApiClient>((serviceProvider, client) =>
        {
            var config = serviceProvider.GetRequiredService<ConfigurationService>();
            client.BaseAddress = new Uri(config.ApiBaseUrl);
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.Add("User-Agent", $"PelveRo-CLI/{Version}");
        });

    }



    static void ShowVersion()
    {
        AnsiConsole.Write(new Panel(
            "[bold]PelveRo CLI[/]\n" +
            "Version: [cyan]1.0.0[/]\n" +
            "Description: Command-line tool for managing PelveRo authentication and authorization platform\n" +
            "GitHub: [link]https://github.com/lorvivio/pelvero[/]")
        {
            Header = new PanelHeader("Version Information"),
            Border = BoxBorder.Rounded,
            BorderStyle = new Style(Color.Blue)
        });
    }
}
