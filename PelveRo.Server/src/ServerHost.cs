/*
 * Builds and runs the whole web host in one awaited call. It registers a Guid type handler with
 * the SQL mapper, resolves an absolute SQLite file path, wires services and three authentication
 * schemes behind a path-based policy scheme, builds the app, creates the database schema, sets up
 * the middleware pipeline, and then waits until the cancellation token stops the host. API calls
 * are checked against signed bearer tokens, while login and dashboard pages use two separate
 * cookies. The signing key service is created before the container is built, so token validation
 * and the registered singleton share one instance.
 */
using PelveRo.Server.Database;
using PelveRo.Server.Services;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi;
using Lorvivio.Tuxedo;
using Lorvivio.Tuxedo.Contrib;
using Scalar.AspNetCore;
using OpenApiInfo = Microsoft.OpenApi.OpenApiInfo;

namespace PelveRo.Server;

/// <summary>
/// Embeddable PelveRo server host that can be used in tests or programmatically.
/// </summary>
public static class ServerHost
{
    /// <summary>
    /// This is a process-wide flag, so the Guid handler is added to the static SqlMapper only once,
    /// even when RunAsync is called several times in one process (for example, from tests).
    /// </summary>
    private static bool _typeHandlerRegistered;

    /// <summary>
    /// Runs the PelveRo server with the specified configuration.
    /// </summary>
    /// <param name="args">Command line arguments to pass to the web application.</param>
    /// <param name="port">Optional port override. Defaults to 5000.</param>
    /// <param name="databasePath">Optional database file path override.</param>
    /// <param name="cancellationToken">Cancellation token for graceful shutdown.</param>
    public static async Task RunAsync(string[] args, int port = 5000, string? databasePath = null, CancellationToken cancellationToken = default)
    {
        // Register Guid type handler for SQLite (SQLite doesn't support native GUID type)
        if (!_typeHandlerRegistered)
        {
            SqlMapper.AddTypeHandler(new GuidTypeHandler());
            _typeHandlerRegistered = true;
        }

        // The content root is the folder of the server assembly, not the current working
        // directory, so appsettings and wwwroot are found next to the binaries wherever the host
        // is started. If no folder comes back, the web root falls back to ./wwwroot.
        var contentRoot = Path.GetDirectoryName(typeof(ServerHost).Assembly.Location);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = contentRoot,
            WebRootPath = Path.Combine(contentRoot ?? ".", "wwwroot")
        });

        // Configure Kestrel endpoint with explicit URL (overrides appsettings.json)
        builder.WebHost.UseUrls($"https://localhost:{port}");

        // Add services to the container
        // The sign-in links that quickstart and `dashboard start` print open the dashboard sign-in.
        builder.Services.AddRazorPages(options => options.Conventions.AddAreaPageRoute("Dashboard", "/Login", "login/{subdomain?}"))
            .AddApplicationPart(typeof(ServerHost).Assembly);
        builder.Services.AddControllers();
        builder.Services.AddOpenApi("v1", options =>
        {
            // The transformer runs each time the v1 document is generated. It replaces the info
            // block and declares an HTTP bearer scheme so the docs UI can send a JWT.
            options.AddDocumentTransformer((document, context, ct) =>
            {
                document.Info = new OpenApiInfo
                {
                    Title = "PelveRo Local Server",
                    Version = "v1",
            Description = """
                ## Local OAuth 2.0 Development Server

                PelveRo provides a complete, self-hosted authentication solution for local development.
                Use this during development, then switch to your production IdP by changing the Authority URL.

                ### Quick Start

                ```bash
                ndaz serve                    # Start server on port 5000
                ndaz tenant register dev@test.com "My Tenant"
                ndaz client create <tenant-id>
                ```

                Then configure your app with Authority: https://localhost:5000
                """
        };

                // Configure Bearer token auth
                document.Components ??= new OpenApiComponents();
                // Assigning a new dictionary replaces any security schemes already on the document
                // rather than adding to them.
                document.Components.SecuritySchemes = new Dictionary<string, IOpenApiSecurityScheme>
                {
                    ["Bearer"] = new OpenApiSecurityScheme
                    {
                        Type = SecuritySchemeType.Http,
                        Scheme = "bearer",
                        BearerFormat = "JWT",
                        Description = "Enter your JWT access token"
                    }
                };

                return Task.CompletedTask;
            });
        });

        // Configure SQLite database
        var connectionString = builder.Configuration.GetConnectionString("DefaultConnection") ?? "Data Source=./pelvero.db";

        // Override database path if provided (for testing)
        string dbPath;
        // A non-empty databasePath wins over the configured connection string. Either way the path
        // is made absolute against the current working directory, so "test.db" run from /tmp
        // becomes /tmp/test.db.
        if (!string.IsNullOrEmpty(databasePath))
        {
            // Convert to absolute path - 'Data Source=filename' is relative to app directory, not current working directory
            dbPath = Path.GetFullPath(databasePath);
        }
        else
        {
            dbPath = Path.GetFullPath(SqliteSchemaInitializer.GetDatabasePath(connectionString));
        }

        // Build connection string with absolute path
        var absoluteConnectionString = $"Data Source={dbPath}";

        // Ensure the data directory exists
        SqliteSchemaInitializer.EnsureDirectoryExists(dbPath);

        // Each request scope gets its own new SqliteConnection, shared by all services resolved in
        // that request. The rebuilt string holds only the absolute Data Source, so any other
        // keywords in the configured connection string are dropped.
        builder.Services.AddScoped<System.Data.IDbConnection>(_ =>
            new Microsoft.Data.Sqlite.SqliteConnection(absoluteConnectionString));

        var jwtConfig = builder.Configuration.GetSection("Jwt");
        var jwtIssuer = jwtConfig["Issuer"] ?? $"https://localhost:{port}";
        var jwtAudience = jwtConfig["Audience"] ?? $"https://localhost:{port}";
        // TokenService signs with the same issuer and audience the bearer handler checks.
        builder.Configuration["Jwt:Issuer"] = jwtIssuer;
        builder.Configuration["Jwt:Audience"] = jwtAudience;
        // EmailService builds the verification link from the server's own URL.
        builder.Configuration["ApiBaseUrl"] ??= $"https://localhost:{port}";

        // Configure signing key service with PelveRo.Core
        // The provider that supplies its logger is disposed when RunAsync returns.
        using var startupServices = builder.Services.BuildServiceProvider();
        var signingKeyService = new SigningKeyService(builder.Configuration,
            startupServices.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SigningKeyService>>());
        // Anything that resolves ISigningKeyService gets this very instance, whose key is also the
        // IssuerSigningKey the bearer handler checks tokens against below.
        builder.Services.AddSingleton<Core.Services.Interfaces.ISigningKeyService>(signingKeyService);

        // Configure multi-scheme authentication (API Bearer + Dashboard Cookie)
        builder.Services.AddAuthentication(options =>
        {
            // Both authentication and challenge go through the policy scheme, so an
            // unauthenticated request is challenged by whatever scheme its path selects: a 401 for
            // bearer, or a redirect to the matching login page for the cookie schemes.
            options.DefaultScheme = "MultiScheme";
            options.DefaultChallengeScheme = "MultiScheme";
        })
        .AddJwtBearer("Bearer", options =>
        {
            // HTTPS metadata is waived only in the Development environment. SaveToken keeps the
            // raw token in the authentication properties after validation.
            options.RequireHttpsMetadata = !builder.Environment.IsDevelopment();
            options.SaveToken = true;
            // With a 30-second clock skew, a token that expired 20 seconds ago still passes, while
            // one that expired 40 seconds ago fails.
            options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = signingKeyService.GetSigningKey(),
                ValidateIssuer = true,
                ValidIssuer = jwtIssuer,
                ValidateAudience = true,
                ValidAudience = jwtAudience,
                ValidateLifetime = true,
                ClockSkew = TimeSpan.FromSeconds(30)
            };
        })
        .AddCookie("LoginCookies", options =>
        {
            // This cookie lives 60 minutes, and sliding expiration reissues it on a request once
            // more than half of that has elapsed. Lax still sends it on top-level navigations
            // arriving from other sites.
            options.LoginPath = "/Login/Account/Login";
            options.ExpireTimeSpan = TimeSpan.FromMinutes(60);
            options.SlidingExpiration = true;
            options.Cookie.Name = "PelveRo.Login";
            options.Cookie.HttpOnly = true;
            options.Cookie.SameSite = SameSiteMode.Lax;
        })
        .AddCookie("DashboardCookies", options =>
        {
            // The dashboard uses a separate cookie name and a 24-hour lifetime, so signing in to
            // one area does not authenticate the other.
            options.LoginPath = "/Dashboard/Login";
            options.ExpireTimeSpan = TimeSpan.FromHours(24);
            options.SlidingExpiration = true;
            options.Cookie.Name = "PelveRo.Dashboard";
            options.Cookie.HttpOnly = true;
            options.Cookie.SameSite = SameSiteMode.Lax;
        })
        .AddPolicyScheme("MultiScheme", "Route-based Authentication", options =>
        {
            // The selector returns a scheme name for each request. GET /api/tenants with
            // "Authorization: Bearer abc" yields Bearer, /Login/Account/Login yields LoginCookies,
            // /Dashboard/Clients yields DashboardCookies, and anything else falls through to
            // Bearer.
            options.ForwardDefaultSelector = context =>
            {
                // API routes, OAuth endpoints, and OpenID Connect endpoints use JWT Bearer
                if (context.Request.Path.StartsWithSegments("/api") ||
                    context.Request.Path.StartsWithSegments("/oauth") ||
                    context.Request.Path.StartsWithSegments("/.well-known"))
                {
                    // If bearer token is present, use Bearer auth
                    var authHeader = context.Request.Headers.Authorization.FirstOrDefault();
                    // The header test is case-sensitive on "Bearer ". Paths that reach this branch
                    // resolve to Bearer with or without the header, since none of them also starts
                    // with /login or /dashboard.
                    if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                    {
                        return "Bearer";
                    }
                }

                // Login routes use LoginCookies scheme
                if (context.Request.Path.StartsWithSegments("/login", StringComparison.OrdinalIgnoreCase))
                {
                    // The /login test runs before /dashboard, and both compare paths ignoring
                    // case.
                    return "LoginCookies";
                }

                // Dashboard routes use Cookie auth
                if (context.Request.Path.StartsWithSegments("/dashboard", StringComparison.OrdinalIgnoreCase))
                {
                    return "DashboardCookies";
                }

                // All other routes use Bearer (will 401)
                return "Bearer";
            };
        });

        // Configure authorization policies
        builder.Services.AddAuthorization(options =>
        {
            // Each policy names its scheme explicitly, so endpoints using ApiAccess authenticate
            // with Bearer and DashboardAccess with DashboardCookies, whatever the path selector
            // would pick.
            options.AddPolicy("ApiAccess", policy =>
            {
                policy.AddAuthenticationSchemes("Bearer");
                policy.RequireAuthenticatedUser();
            });

            options.AddPolicy("DashboardAccess", policy =>
            {
                policy.AddAuthenticationSchemes("DashboardCookies");
                policy.RequireAuthenticatedUser();
            });
        });

        // Add distributed cache for sessions (MemoryDistributedCache for dev/testing)
        builder.Services.AddDistributedMemoryCache();

        // Configure session for Dashboard
        builder.Services.AddSession(options =>
        {
            // Session data lives in the in-process memory cache and is lost on restart.
            // IsEssential lets the session cookie be written even where a consent policy would
            // block non-essential cookies.
            options.IdleTimeout = TimeSpan.FromMinutes(30);
            options.Cookie.HttpOnly = true;
            options.Cookie.IsEssential = true;
            options.Cookie.Name = "PelveRo.Session";
        });

        // Configure CORS for development
        builder.Services.AddCors(options =>
        {
            options.AddPolicy("AllowAll", policy =>
            {
                // Responses carry a wildcard origin and no credentials flag, so browsers will not
                // expose cross-origin responses to requests sent with cookies.
                policy.AllowAnyOrigin()
                    .AllowAnyMethod()
                    .AllowAnyHeader();
            });
        });

        // Register application services
        builder.Services.AddScoped<Core.Services.Interfaces.ITenantService, TenantService>();
        // Scoped lifetimes give one instance per request, all sharing that request's scoped
        // connection.
        builder.Services.AddScoped<Core.Services.Interfaces.IClientCredentialService, ClientCredentialService>();
        builder.Services.AddScoped<Core.Services.Interfaces.IUserService, UserService>();
        builder.Services.AddScoped<Core.Services.Interfaces.IOAuthService, OAuthService>();
        builder.Services.AddScoped<Core.Services.Interfaces.ITokenService, TokenService>();
        builder.Services.AddScoped<Core.Services.Interfaces.IEmailService, EmailService>();

        // Health checks
        builder.Services.AddHealthChecks();

        // Build freezes the container. Schema setup comes afterwards because it takes its logger
        // from app.Services.
        var app = builder.Build();

        // Initialize database schema
        try
        {
            var logger = app.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SqliteSchemaInitializer>>();
            // The initializer uses the same absolute connection string as request connections, so
            // the schema lands in the file that requests use. A failure is only printed and does
            // not stop startup.
            var schemaInitializer = new SqliteSchemaInitializer(absoluteConnectionString, logger);
            await schemaInitializer.InitializeAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Warning: Database initialization failed: {ex.Message}");
            Console.WriteLine("The application will continue, but some features may not work correctly.");
        }

        // Configure the HTTP request pipeline
        app.MapOpenApi();
        // The Scalar UI is served at /scalar/v1 and reads the OpenAPI document mapped just above,
        // showing C# HttpClient snippets by default.
        app.MapScalarApiReference(options =>
        {
            options
                .WithTitle("PelveRo Local Server")
                .WithTheme(Scalar.AspNetCore.ScalarTheme.Saturn)
                .WithDefaultHttpClient(Scalar.AspNetCore.ScalarTarget.CSharp, Scalar.AspNetCore.ScalarClient.HttpClient);
        });

        // Order matters here. Routing comes before CORS, session and authentication so endpoint
        // metadata is known, and authentication runs before authorization so the user is set when
        // policies are evaluated.
        app.UseHttpsRedirection();
        app.UseStaticFiles();
        app.UseRouting();

        app.UseCors("AllowAll");
        app.UseSession();

        app.UseAuthentication();
        app.UseAuthorization();

        // Map controllers and Razor Pages
        app.MapControllers();
        app.MapRazorPages();

        // Health check endpoint
        app.MapHealthChecks("/health");

        // Redirect root to dashboard
        app.MapGet("/", () => Results.Redirect("/dashboard"));

        Console.WriteLine($"PelveRo Server started on https://localhost:{port}");
        // This prints the resolved absolute path, which is where the file actually lives
        // regardless of how it was given.
        Console.WriteLine($"Database: {dbPath}");
        Console.WriteLine();
        Console.WriteLine($"Dashboard:       https://localhost:{port}/dashboard");
        Console.WriteLine($"API Docs:        https://localhost:{port}/scalar/v1");
        Console.WriteLine($"OIDC Discovery:  https://localhost:{port}/.well-known/openid-configuration");
        Console.WriteLine();

        // The returned task completes once the token is cancelled and the host has shut down, so
        // callers can await a clean stop.
        await app.RunAsync(cancellationToken);
    }
}
