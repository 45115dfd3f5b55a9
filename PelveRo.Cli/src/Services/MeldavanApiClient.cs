/*
 * HTTP client of the CLI. Tenant, client and user calls go to the local server at ApiBaseUrl; where
 * the server needs a token, one is got once per run from /oauth/token with the client id and
 * secret stored by `pelvero config auth` (client_credentials grant). Cloud calls go to CloudApiUrl
 * with the stored cloud API key in the X-Api-Key header. Every call answers ApiResponse: the parsed
 * body on success, else the server's own message (or the connection error).
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace PelveRo.Cli.Services;

/// <summary>
/// Paths without a scheme, such as "api/tenants", resolve against the HttpClient's BaseAddress;
/// cloud calls build absolute URIs instead.
/// </summary>
public class MeldavanApiClient(HttpClient httpClient, ConfigurationService config)
{
    /// <summary>
    /// Web defaults: property names are written in camelCase and read case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Once set, this token is reused for every later call of this instance and is never cleared
    /// here.
    /// </summary>
    private string? _accessToken;

    /// <summary>
    /// Registration and verification go without a bearer token (auth: false), even when credentials
    /// are stored.
    /// </summary>
    public Task<ApiResponse<TenantRegistrationResponse>> RegisterTenantAsync(string email, string name) =>
        SendAsync<TenantRegistrationResponse>(HttpMethod.Post, "api/tenants/register", new { email, name }, auth: false);

    /// <summary>
    /// Both values are escaped, so a token containing '+' or '&amp;' stays one query value.
    /// </summary>
    public Task<ApiResponse<TenantVerificationResponse>> VerifyTenantAsync(string tenantId, string token) =>
        SendAsync<TenantVerificationResponse>(HttpMethod.Get,
            $"api/tenants/verify?token={Uri.EscapeDataString(token)}&tenantId={Uri.EscapeDataString(tenantId)}", auth: false);

    public Task<ApiResponse<List<TenantInfo>>> ListTenantsAsync() => SendAsync<List<TenantInfo>>(HttpMethod.Get, "api/tenants");

    /// <summary>
    /// Fetched without a token, unlike the tenant list above.
    /// </summary>
    public Task<ApiResponse<TenantInfo>> GetTenantAsync(string tenantId) =>
        SendAsync<TenantInfo>(HttpMethod.Get, $"api/tenants/{Uri.EscapeDataString(tenantId)}", auth: false);

    public Task<ApiResponse<ClientInfo>> CreateClientAsync(string tenantId, string name, string? description) =>
        SendAsync<ClientInfo>(HttpMethod.Post, $"{Tenant(tenantId)}/clients", new { name, description });

    public Task<ApiResponse<List<ClientInfo>>> ListClientsAsync(string tenantId) =>
        SendAsync<List<ClientInfo>>(HttpMethod.Get, $"{Tenant(tenantId)}/clients");

    /// <summary>
    /// The client id is resolved first, which may cost one extra list call before the GET.
    /// </summary>
    public async Task<ApiResponse<ClientInfo>> GetClientAsync(string tenantId, string clientId) =>
        await SendAsync<ClientInfo>(HttpMethod.Get, $"{Tenant(tenantId)}/clients/{await ResolveClientAsync(tenantId, clientId)}");

    /// <summary>
    /// A successful DELETE answers true without reading the body.
    /// </summary>
    public async Task<ApiResponse<bool>> RevokeClientAsync(string tenantId, string clientId) =>
        await SendAsync<bool>(HttpMethod.Delete, $"{Tenant(tenantId)}/clients/{await ResolveClientAsync(tenantId, clientId)}");

    public Task<ApiResponse<UserInfo>> CreateUserAsync(string tenantId, string email, string password, string? firstName, string? lastName) =>
        SendAsync<UserInfo>(HttpMethod.Post, $"{Tenant(tenantId)}/users", new { email, password, firstName, lastName });

    public Task<ApiResponse<List<UserInfo>>> ListUsersAsync(string tenantId) =>
        SendAsync<List<UserInfo>>(HttpMethod.Get, $"{Tenant(tenantId)}/users");

    public Task<ApiResponse<UserInfo>> GetUserAsync(string tenantId, string userId) =>
        SendAsync<UserInfo>(HttpMethod.Get, $"{Tenant(tenantId)}/users/{Uri.EscapeDataString(userId)}");

    /// <summary>
    /// Dictionary keys are not renamed by the camelCase policy and null values are still written,
    /// so { "firstName": null } reaches the server as given.
    /// </summary>
    public Task<ApiResponse<UserInfo>> UpdateUserAsync(string tenantId, string userId, Dictionary<string, object?> updates) =>
        SendAsync<UserInfo>(HttpMethod.Put, $"{Tenant(tenantId)}/users/{Uri.EscapeDataString(userId)}", updates);

    public Task<ApiResponse<bool>> DeleteUserAsync(string tenantId, string userId) =>
        SendAsync<bool>(HttpMethod.Delete, $"{Tenant(tenantId)}/users/{Uri.EscapeDataString(userId)}");

    public Task<ApiResponse<bool>> ChangePasswordAsync(string tenantId, string userId, string password) =>
        SendAsync<bool>(HttpMethod.Put, $"{Tenant(tenantId)}/users/{Uri.EscapeDataString(userId)}/password", new { password });

    /// <summary>
    /// apiKey: null sends no X-Api-Key header at all, since signup happens before there is a key.
    /// </summary>
    public Task<ApiResponse<CloudDeveloperInfo>> CloudSignupAsync(string email, string? name) =>
        CloudAsync<CloudDeveloperInfo>(HttpMethod.Post, "api/developers/signup", new { email, name }, apiKey: null);

    /// <summary>
    /// Checks the key passed in rather than the stored one.
    /// </summary>
    public Task<ApiResponse<CloudDeveloperInfo>> CloudLoginAsync(string apiKey) =>
        CloudAsync<CloudDeveloperInfo>(HttpMethod.Get, "api/developers/me", null, apiKey);

    /// <summary>
    /// The omitted apiKey defaults to "", which means the stored cloud key is used.
    /// </summary>
    public Task<ApiResponse<CloudTenantInfo>> CloudCreateTenantAsync(string subdomain, string? name) =>
        CloudAsync<CloudTenantInfo>(HttpMethod.Post, "api/tenants", new { subdomain, name });

    public Task<ApiResponse<List<CloudTenantInfo>>> CloudListTenantsAsync() => CloudAsync<List<CloudTenantInfo>>(HttpMethod.Get, "api/tenants");

    public Task<ApiResponse<CloudTenantInfo>> CloudGetTenantAsync(string tenantId) =>
        CloudAsync<CloudTenantInfo>(HttpMethod.Get, $"api/tenants/{Uri.EscapeDataString(tenantId)}");

    public Task<ApiResponse<bool>> CloudDeleteTenantAsync(string tenantId) =>
        CloudAsync<bool>(HttpMethod.Delete, $"api/tenants/{Uri.EscapeDataString(tenantId)}");

    public Task<ApiResponse<CloudUserInfo>> CloudCreateUserAsync(string tenantId, string email, string password, string? name) =>
        CloudAsync<CloudUserInfo>(HttpMethod.Post, $"api/tenants/{Uri.EscapeDataString(tenantId)}/users", new { email, password, name });

    public Task<ApiResponse<List<CloudUserInfo>>> CloudListUsersAsync(string tenantId) =>
        CloudAsync<List<CloudUserInfo>>(HttpMethod.Get, $"api/tenants/{Uri.EscapeDataString(tenantId)}/users");

    public Task<ApiResponse<bool>> CloudDeleteUserAsync(string tenantId, string userId) =>
        CloudAsync<bool>(HttpMethod.Delete, $"api/tenants/{Uri.EscapeDataString(tenantId)}/users/{Uri.EscapeDataString(userId)}");

    public Task<ApiResponse<CloudClientInfo>> CloudCreateClientAsync(string tenantId, string name, string[]? redirectUris) =>
        CloudAsync<CloudClientInfo>(HttpMethod.Post, $"api/tenants/{Uri.EscapeDataString(tenantId)}/clients", new { name, redirectUris });

    public Task<ApiResponse<List<CloudClientInfo>>> CloudListClientsAsync(string tenantId) =>
        CloudAsync<List<CloudClientInfo>>(HttpMethod.Get, $"api/tenants/{Uri.EscapeDataString(tenantId)}/clients");

    public Task<ApiResponse<bool>> CloudDeleteClientAsync(string tenantId, string clientId) =>
        CloudAsync<bool>(HttpMethod.Delete, $"api/tenants/{Uri.EscapeDataString(tenantId)}/clients/{Uri.EscapeDataString(clientId)}");

    /// <summary>
    /// Common prefix of the local server's tenant-scoped routes, with the id escaped.
    /// </summary>
    private static string Tenant(string tenantId) => $"api/tenants/{Uri.EscapeDataString(tenantId)}";

    /// <summary>
    /// The server's routes take the credential's Guid id; the CLI also accepts the client_… id
    /// shown by `client list`, and finds its Guid in the tenant's list.
    /// </summary>
    private async Task<string> ResolveClientAsync(string tenantId, string clientId)
    {
        // A Guid is already the route id and goes through unchanged.
        if (Guid.TryParse(clientId, out _)) return clientId;
        // If the list call fails or has no matching row, the escaped input is used as is, e.g.
        // ".../clients/client_ab12", and the server answers with its own error.
        var clients = await ListClientsAsync(tenantId);
        return clients.Data?.FirstOrDefault(c => c.ClientId == clientId)?.Id ?? Uri.EscapeDataString(clientId);
    }

    /// <summary>
    /// apiKey is a three-way switch: "" (the default) means the stored key, null means no header,
    /// and any other value is sent as given.
    /// </summary>
    private Task<ApiResponse<T>> CloudAsync<T>(HttpMethod method, string path, object? body = null, string? apiKey = "")
    {
        var request = new HttpRequestMessage(method, new Uri(new Uri(config.CloudApiUrl.TrimEnd('/') + "/"), path));
        var key = apiKey == "" ? config.GetCloudApiKey() : apiKey;
        // Cloud calls never carry a bearer token; the key header is their only credential.
        if (!string.IsNullOrEmpty(key)) request.Headers.Add("X-Api-Key", key);
        return SendAsync<T>(request, body);
    }

    /// <summary>
    /// A token is fetched only when auth is true and credentials are stored; otherwise the request
    /// goes out without an Authorization header.
    /// </summary>
    private async Task<ApiResponse<T>> SendAsync<T>(HttpMethod method, string path, object? body = null, bool auth = true)
    {
        var request = new HttpRequestMessage(method, path);
        if (auth && config.HasCredentials)
        {
            var token = await GetAccessTokenAsync();
            // If getting the token fails, the request itself is never sent.
            if (!token.IsSuccess) return ApiResponse<T>.Error(token.ErrorMessage!);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Data);
        }
        return await SendAsync<T>(request, body);
    }

    private async Task<ApiResponse<string>> GetAccessTokenAsync()
    {
        // Only the first call of a run reaches /oauth/token.
        if (_accessToken is not null) return ApiResponse<string>.Success(_accessToken);
        // Missing parts are sent as empty strings, so the server, not the CLI, rejects them.
        var (clientId, clientSecret) = config.GetCredentials();
        var request = new HttpRequestMessage(HttpMethod.Post, "oauth/token")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = clientId ?? string.Empty,
                ["client_secret"] = clientSecret ?? string.Empty
            })
        };
        // Goes through the shared sender, so a connection failure surfaces as "Authentication
        // failed: Could not reach …".
        var response = await SendAsync<JsonElement>(request, null);
        if (!response.IsSuccess) return ApiResponse<string>.Error($"Authentication failed: {response.ErrorMessage}");
        _accessToken = response.Data.GetProperty("access_token").GetString();
        return ApiResponse<string>.Success(_accessToken!);
    }

    private async Task<ApiResponse<T>> SendAsync<T>(HttpRequestMessage request, object? body)
    {
        // The body is serialized with the camelCase options, e.g. new { firstName } becomes
        // "firstName".
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        try
        {
            using var response = await httpClient.SendAsync(request);
            // The body is read before the status check, so that a failure can report the server's
            // own message.
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // Falls back to the status line, e.g. "404 Not Found", when the body gives no
                // message.
                return ApiResponse<T>.Error(ErrorMessage(text) ?? $"{(int)response.StatusCode} {response.ReasonPhrase}");
            }
            // For bool results the body is ignored, and any success status counts as true.
            if (typeof(T) == typeof(bool)) return ApiResponse<T>.Success((T)(object)true);
            return ApiResponse<T>.Success(JsonSerializer.Deserialize<T>(text, Json)!);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Connection failures, timeouts (TaskCanceledException) and bodies that don't parse
            // come back as an error answer rather than an exception.
            return ApiResponse<T>.Error($"Could not reach {request.RequestUri}: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the first string field found among the names in the given order, e.g.
    /// {"error":"invalid_client","error_description":"Bad secret"} gives "Bad secret", because
    /// error_description is checked before error.
    /// </summary>
    private static string? ErrorMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            foreach (var name in new[] { "detail", "message", "error_description", "title", "error" })
            {
                // A root that is not an object, such as an array, matches none of the names.
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                {
                    return value.GetString();
                }
            }
        }
        catch (JsonException)
        {
        }
        // A body that isn't JSON or has no matching field is returned raw; an empty or whitespace
        // body gives null, so the caller falls back to the status line.
        return string.IsNullOrWhiteSpace(body) ? null : body;
    }
}
