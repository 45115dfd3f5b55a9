/*
 * The server's HTTP jobs, through its real pipeline: API login and session check, client
 * credentials, the dashboard API, tenant registration, users, and the rules they rest on.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace PelveRo.Tests;

/// <summary>
/// In the serialised "server" collection, so the dashboard counters below are not disturbed by
/// tests running at the same time.
/// </summary>
[Collection("server")]
public class ServerApiTests(ServerFixture server)
{
    /// <summary>
    /// Parses any body, error responses included, into a JsonElement.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response) => await response.Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public async Task Login_gives_a_token_that_validates_and_a_wrong_password_is_refused()
    {
        var token = await server.LoginTokenAsync(server.Subdomain, ServerFixture.Email, ServerFixture.Password);
        var validate = await server.Client(token: token).GetAsync($"/api/auth/{server.Subdomain}/validate");
        // validate must report the tenant the token was issued for.
        Assert.Equal(server.TenantId.ToString(), (await Json(validate)).GetProperty("tenantId").GetString());

        var wrong = await server.Client().PostAsJsonAsync($"/api/auth/{server.Subdomain}/login", new { email = ServerFixture.Email, password = "nope" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        // A wrong password gives 401 with the machine-readable error "invalid_credentials".
        Assert.Equal("invalid_credentials", (await Json(wrong)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Client_credentials_are_created_read_updated_and_revoked_only_for_the_callers_tenant()
    {
        var http = server.Client(token: await server.LoginTokenAsync(server.Subdomain, ServerFixture.Email, ServerFixture.Password));
        var baseUrl = $"/api/tenants/{server.TenantId}/clients";
        var created = await Json(await http.PostAsJsonAsync(baseUrl, new { name = "Crud App" }));
        var id = created.GetProperty("id").GetString();
        // The secret is returned in the creation response and starts with "secret_".
        Assert.StartsWith("secret_", created.GetProperty("clientSecret").GetString());

        var updated = await http.PutAsJsonAsync($"{baseUrl}/{id}", new { name = "Renamed" });
        Assert.Equal("Renamed", (await Json(updated)).GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"{baseUrl}/{id}")).StatusCode);
        // DELETE answers 204, yet GET still finds the client with isActive false, so delete
        // revokes rather than removes.
        Assert.False((await Json(await http.GetAsync($"{baseUrl}/{id}"))).GetProperty("isActive").GetBoolean());

        // Another tenant's id gets 403 even when signed in, and no token at all gets 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync($"/api/tenants/{Guid.NewGuid()}/clients")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client().GetAsync(baseUrl)).StatusCode);
    }

    [Fact]
    public async Task Dashboard_api_reports_the_tenant_and_refuses_another()
    {
        var http = server.Client(token: await server.LoginTokenAsync(server.Subdomain, ServerFixture.Email, ServerFixture.Password));
        var stats = await Json(await http.GetAsync($"/api/dashboard/{server.TenantId}/stats"));
        // At least 1, not exactly 1, because other tests add users to this tenant.
        Assert.True(stats.GetProperty("totalUsers").GetInt32() >= 1);

        // Takes a user id of this tenant for the refresh-token row.
        var userId = await server.Scalar<string>("SELECT \"Id\" FROM \"Users\" WHERE \"TenantId\" = @t", ("@t", server.TenantId.ToString()));
        // Inserts a refresh token created 20 hours ago and still valid for 2 more, with its id
        // also used as the token value; SELECT 1 gives Scalar a result.
        await server.Scalar<long>("INSERT INTO \"RefreshTokens\" (\"Id\", \"TenantId\", \"UserId\", \"Token\", \"ExpiresAt\", \"CreatedAt\") " +
            "VALUES (@id, @t, @u, @id, @expires, @created); SELECT 1", ("@id", Guid.NewGuid().ToString()), ("@t", server.TenantId.ToString()),
            ("@u", userId), ("@expires", DateTime.UtcNow.AddHours(2)), ("@created", DateTime.UtcNow.AddHours(-20)));
        var after = await Json(await http.GetAsync($"/api/dashboard/{server.TenantId}/stats"));
        // The test expects one such row to raise both recentAuthEvents and activeSessions by
        // exactly one.
        Assert.Equal(stats.GetProperty("recentAuthEvents").GetInt32() + 1, after.GetProperty("recentAuthEvents").GetInt32());
        Assert.Equal(stats.GetProperty("activeSessions").GetInt32() + 1, after.GetProperty("activeSessions").GetInt32());
        var activity = await Json(await http.GetAsync($"/api/dashboard/{server.TenantId}/activity"));
        // The fixture user's registration must appear in the activity feed.
        Assert.Contains(activity.EnumerateArray(), a => a.GetProperty("description").GetString() == $"User registered: {ServerFixture.Email}");
        var tenants = await Json(await http.GetAsync("/api/dashboard/tenants"));
        // Exactly one tenant is listed, the caller's, even though other tests register more
        // tenants.
        Assert.Equal(server.Subdomain, Assert.Single(tenants.EnumerateArray()).GetProperty("subdomain").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync($"/api/dashboard/{Guid.NewGuid()}/stats")).StatusCode);
    }

    [Fact]
    public async Task A_registered_tenant_is_inactive_until_verified_with_its_token_once()
    {
        var http = server.Client();
        // Registration needs no token.
        var registered = await Json(await http.PostAsJsonAsync("/api/tenants/register", new { email = "owner@register.test", name = "Reg Co" }));
        var tenantId = registered.GetProperty("tenantId").GetString();
        var token = await server.Scalar<string>("SELECT \"VerificationToken\" FROM \"Tenants\" WHERE \"Id\" = @id", ("@id", tenantId!));
        // The returned verification URL must end with the stored token.
        Assert.EndsWith($"/api/tenants/verify?token={token}", registered.GetProperty("verificationUrl").GetString());

        var subdomain = await server.Scalar<string>("SELECT \"Subdomain\" FROM \"Tenants\" WHERE \"Id\" = @id", ("@id", tenantId!));
        var login = await http.PostAsJsonAsync($"/api/auth/{subdomain}/login", new { email = "owner@register.test", password = "whatever1" });
        // Login on the unverified tenant reports tenant_inactive, whatever the password.
        Assert.Equal("tenant_inactive", (await Json(login)).GetProperty("error").GetString());

        Assert.True((await Json(await http.GetAsync($"/api/tenants/verify?token={token}"))).GetProperty("isVerified").GetBoolean());
        Assert.True((await Json(await http.GetAsync($"/api/tenants/{tenantId}"))).GetProperty("isVerified").GetBoolean());
        // A second verify with the same token gets 400, and so does a registration with an empty
        // email.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync($"/api/tenants/verify?token={token}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/tenants/register", new { email = "", name = "X" })).StatusCode);
    }

    [Fact]
    public async Task Users_are_managed_per_tenant_with_unique_emails_and_changed_passwords()
    {
        var http = server.Client(token: await server.LoginTokenAsync(server.Subdomain, ServerFixture.Email, ServerFixture.Password));
        var users = $"/api/tenants/{server.TenantId}/users";
        var user = await Json(await http.PostAsJsonAsync(users, new { email = "ann@test.dev", password = "FirstPass1", firstName = "Ann" }));
        var id = user.GetProperty("id").GetString();
        // The user response must not expose passwordHash.
        Assert.False(user.TryGetProperty("passwordHash", out _));

        var duplicate = await http.PostAsJsonAsync(users, new { email = "ann@test.dev", password = "x" });
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);
        // The duplicate is refused on email alone, even though its password differs.
        Assert.Contains("already exists", (await Json(duplicate)).GetProperty("detail").GetString());

        // A body with only lastName updates that field.
        var updated = await Json(await http.PutAsJsonAsync($"{users}/{id}", new { lastName = "Lee" }));
        Assert.Equal("Lee", updated.GetProperty("lastName").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await http.PutAsJsonAsync($"{users}/{id}/password", new { password = "SecondPass2" })).StatusCode);
        // Signing in with the new password checks that the change took effect.
        var annToken = await server.LoginTokenAsync(server.Subdomain, "ann@test.dev", "SecondPass2");
        await http.PutAsJsonAsync($"{users}/{id}", new { isActive = false });
        // Ann's token was issued while she was active; after deactivation, validate must refuse
        // it.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client(token: annToken).GetAsync($"/api/auth/{server.Subdomain}/validate")).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"{users}/{id}")).StatusCode);
        // Unlike clients, a deleted user is gone: GET gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"{users}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync($"/api/tenants/{Guid.NewGuid()}/users")).StatusCode);
    }

    [Fact]
    public async Task Health_and_api_docs_answer()
    {
        var http = server.Client();
        // Checks the health text, the OpenAPI document's title, and that the Scalar page loads.
        Assert.Equal("Healthy", await http.GetStringAsync("/health"));
        Assert.Contains("PelveRo Local Server", await http.GetStringAsync("/openapi/v1.json"));
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/scalar/v1")).StatusCode);
    }
}
