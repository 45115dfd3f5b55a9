/*
 * Stand-in for the hosted cloud identity service that `pelvero cloud ...` calls, which can't be had
 * here. It keeps developers, API keys, tenants, users and clients in memory while it runs, makes
 * the keys, ids and secrets itself, refuses a missing or wrong X-Api-Key and answers 404 for ids
 * that the caller doesn't own. Start it with
 *   dotnet run --project stubs/PelveRo.CloudStandIn --urls http://localhost:5080
 * and point the CLI at it with `pelvero cloud config url http://localhost:5080`.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

var app = WebApplication.CreateBuilder(args).Build();
var developers = new List<Developer>();
var tenants = new List<CloudTenant>();

static string Random(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

app.MapPost("/api/developers/signup", (SignupRequest request) =>
{
    lock (developers)
    {
        if (string.IsNullOrWhiteSpace(request.Email)) return Error(400, "Email is required");
        if (developers.Any(d => d.Email.Equals(request.Email, StringComparison.OrdinalIgnoreCase)))
            return Error(409, "A developer with this email already exists");
        var developer = new Developer(Random("dev_"), request.Email, request.Name, Random("aznc_"));
        developers.Add(developer);
        return Results.Ok(developer);
    }
});

var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
{
    var key = context.HttpContext.Request.Headers["X-Api-Key"].ToString();
    lock (developers) context.HttpContext.Items["developer"] = developers.FirstOrDefault(d => d.ApiKey == key);
    return context.HttpContext.Items["developer"] is null ? Error(401, "Invalid or missing API key") : await next(context);
});

static Developer Caller(HttpContext http) => (Developer)http.Items["developer"]!;
CloudTenant? Owned(HttpContext http, string tenantId) =>
    tenants.FirstOrDefault(t => t.Id == tenantId && t.DeveloperId == Caller(http).DeveloperId);

api.MapGet("/developers/me", (HttpContext http) => Results.Ok(Caller(http)));

api.MapPost("/tenants", (HttpContext http, TenantRequest request) =>
{
    lock (tenants)
    {
        if (string.IsNullOrWhiteSpace(request.Subdomain)) return Error(400, "Subdomain is required");
        if (tenants.Any(t => t.Subdomain == request.Subdomain)) return Error(409, $"Subdomain '{request.Subdomain}' is taken");
        var tenant = new CloudTenant(Random(""), Caller(http).DeveloperId, request.Subdomain, request.Name ?? request.Subdomain,
            $"{http.Request.Scheme}://{http.Request.Host}/t/{request.Subdomain}", DateTime.UtcNow);
        tenants.Add(tenant);
        return Results.Ok(tenant);
    }
});
api.MapGet("/tenants", (HttpContext http) => { lock (tenants) return Results.Ok(tenants.Where(t => t.DeveloperId == Caller(http).DeveloperId).ToList()); });
api.MapGet("/tenants/{tenantId}", (HttpContext http, string tenantId) =>
{
    lock (tenants) return Owned(http, tenantId) is { } tenant ? Results.Ok(tenant) : Error(404, $"Tenant {tenantId} not found");
});
api.MapDelete("/tenants/{tenantId}", (HttpContext http, string tenantId) =>
{
    lock (tenants) return Owned(http, tenantId) is { } tenant && tenants.Remove(tenant) ? Results.NoContent() : Error(404, $"Tenant {tenantId} not found");
});

api.MapPost("/tenants/{tenantId}/users", (HttpContext http, string tenantId, UserRequest request) =>
{
    lock (tenants)
    {
        if (Owned(http, tenantId) is not { } tenant) return Error(404, $"Tenant {tenantId} not found");
        if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrEmpty(request.Password)) return Error(400, "Email and password are required");
        if (tenant.Users.Any(u => u.Email.Equals(request.Email, StringComparison.OrdinalIgnoreCase)))
            return Error(409, "A user with this email already exists");
        var user = new CloudUser(Random(""), request.Email, request.Name, true, DateTime.UtcNow);
        tenant.Users.Add(user);
        return Results.Ok(user);
    }
});
api.MapGet("/tenants/{tenantId}/users", (HttpContext http, string tenantId) =>
{
    lock (tenants) return Owned(http, tenantId) is { } tenant ? Results.Ok(tenant.Users) : Error(404, $"Tenant {tenantId} not found");
});
api.MapDelete("/tenants/{tenantId}/users/{userId}", (HttpContext http, string tenantId, string userId) =>
{
    lock (tenants)
        return Owned(http, tenantId)?.Users.RemoveAll(u => u.Id == userId) > 0 ? Results.NoContent() : Error(404, $"User {userId} not found");
});

api.MapPost("/tenants/{tenantId}/clients", (HttpContext http, string tenantId, ClientRequest request) =>
{
    lock (tenants)
    {
        if (Owned(http, tenantId) is not { } tenant) return Error(404, $"Tenant {tenantId} not found");
        if (string.IsNullOrWhiteSpace(request.Name)) return Error(400, "Name is required");
        var client = new CloudClient(Random("client_"), request.Name, request.RedirectUris ?? [], true, DateTime.UtcNow);
        tenant.Clients.Add(client);
        return Results.Ok(client with { ClientSecret = Random("secret_") });
    }
});
api.MapGet("/tenants/{tenantId}/clients", (HttpContext http, string tenantId) =>
{
    lock (tenants) return Owned(http, tenantId) is { } tenant ? Results.Ok(tenant.Clients) : Error(404, $"Tenant {tenantId} not found");
});
api.MapDelete("/tenants/{tenantId}/clients/{clientId}", (HttpContext http, string tenantId, string clientId) =>
{
    lock (tenants)
        return Owned(http, tenantId)?.Clients.RemoveAll(c => c.Id == clientId) > 0 ? Results.NoContent() : Error(404, $"Client {clientId} not found");
});

app.Run();

record SignupRequest(string Email, string? Name);
record TenantRequest(string Subdomain, string? Name);
record UserRequest(string Email, string Password, string? Name);
record ClientRequest(string Name, string[]? RedirectUris);
record Developer(string DeveloperId, string Email, string? Name, string ApiKey);
record CloudUser(string Id, string Email, string? Name, bool IsActive, DateTime CreatedAt);
record CloudClient(string Id, string Name, string[] RedirectUris, bool IsActive, DateTime CreatedAt, string? ClientSecret = null);
record CloudTenant(string Id, [property: JsonIgnore] string DeveloperId, string Subdomain, string Name,
    string Authority, DateTime CreatedAt)
{
    [JsonIgnore] public List<CloudUser> Users { get; } = [];
    [JsonIgnore] public List<CloudClient> Clients { get; } = [];
}
