/*
 * Serves tenant dashboard data: per-tenant counts, a merged feed of recent registrations and
 * application creations, and summaries of active tenants. The tenant and user services give
 * tenant, user and credential data, and direct SQL through the injected connection covers refresh
 * tokens and recent rows. Access is decided by HasTenantAccess, which checks claims only, so the
 * stats and activity actions look up the tenant afterwards and return 404 when it is missing.
 * Failures are logged and returned as 500 with a short error object.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Lorvivio.Tuxedo;
using System.Data;
using PelveRo.Core.Services.Interfaces;
using PelveRo.Core.Models;
using Lorvivio.Guardian;

namespace PelveRo.Server.Controllers;

[ApiController]
[Route("api/dashboard")]
[Authorize]
public class DashboardController : ControllerBase
{
    /// <summary>
    /// The raw connection runs the queries that the services do not provide: refresh tokens, recent
    /// users and apps, and active tenants.
    /// </summary>
    private readonly IDbConnection _connection;
    private readonly IUserService _userService;
    private readonly IClientCredentialService _clientCredentialService;
    private readonly ITenantService _tenantService;
    private readonly ILogger<DashboardController> _logger;

    public DashboardController(
        IDbConnection connection,
        IUserService userService,
        IClientCredentialService clientCredentialService,
        ITenantService tenantService,
        ILogger<DashboardController> logger)
    {
        _connection = connection;
        _userService = userService;
        _clientCredentialService = clientCredentialService;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Get dashboard statistics for a tenant
    /// </summary>
    [HttpGet("{tenantId}/stats")]
    public async Task<IActionResult> GetStats(Guid tenantId)
    {
        try
        {
            Guard.Against.Default(tenantId, nameof(tenantId));

            // The access check runs before the tenant lookup. A caller without access gets 403
            // even when the tenant does not exist.
            if (!HasTenantAccess(tenantId))
                return Forbid();

            var tenant = await _tenantService.GetTenantByIdAsync(tenantId);
            if (tenant == null)
                return NotFound(new { error = "tenant_not_found", message = "Tenant not found" });

            var users = await _userService.GetUsersByTenantIdAsync(tenantId);
            var clients = await _clientCredentialService.ListClientCredentialsAsync(tenantId);

            // A session counts as active when its refresh token is not revoked and expires after
            // now. The timestamp is passed as a DateTime, which SQLite receives in the same text
            // form as the stored ExpiresAt, so the text comparison orders them by time.
            var activeSessions = await _connection.QueryAsync<RefreshToken>(
                "SELECT * FROM \"RefreshTokens\" WHERE \"TenantId\" = @TenantId AND \"IsRevoked\" = 0 AND \"ExpiresAt\" > @Now",
                new { TenantId = tenantId, Now = DateTime.UtcNow });

            // RecentAuthEvents counts refresh tokens created in the last 24 hours, compared the
            // same way.
            var since = DateTime.UtcNow.AddDays(-1);
            var authEvents = await _connection.QueryAsync<RefreshToken>(
                "SELECT * FROM \"RefreshTokens\" WHERE \"TenantId\" = @TenantId AND \"CreatedAt\" > @Since",
                new { TenantId = tenantId, Since = since });

            // Total and active counts each enumerate the same users and clients results.
            // LastUpdated is the time the response is built, not a stored value.
            var stats = new DashboardStats
            {
                TenantId = tenantId.ToString(),
                TenantName = tenant.Name,
                TotalUsers = users.Count(),
                ActiveUsers = users.Count(u => u.IsActive),
                TotalApplications = clients.Count(),
                ActiveApplications = clients.Count(c => c.IsActive),
                ActiveSessions = activeSessions.Count(),
                RecentAuthEvents = authEvents.Count(),
                LastUpdated = DateTime.UtcNow
            };

            return Ok(stats);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching dashboard stats for tenant {TenantId}", tenantId);
            return StatusCode(500, new { error = "server_error", message = "Failed to fetch statistics" });
        }
    }

    /// <summary>
    /// Get recent activity for a tenant
    /// </summary>
    [HttpGet("{tenantId}/activity")]
    public async Task<IActionResult> GetRecentActivity(Guid tenantId, [FromQuery] int limit = 10)
    {
        try
        {
            Guard.Against.Default(tenantId, nameof(tenantId));

            // The limit is clamped to 1–100, so 0 becomes 1 and 500 becomes 100.
            limit = Math.Min(Math.Max(limit, 1), 100);

            if (!HasTenantAccess(tenantId))
                return Forbid();

            var tenant = await _tenantService.GetTenantByIdAsync(tenantId);
            if (tenant == null)
                return NotFound(new { error = "tenant_not_found", message = "Tenant not found" });

            var activities = new List<ActivityItem>();

            // Recent user registrations
            var recentUsers = await _connection.QueryAsync<User>(
                "SELECT * FROM \"Users\" WHERE \"TenantId\" = @TenantId ORDER BY \"CreatedAt\" DESC LIMIT @Limit",
                new { TenantId = tenantId, Limit = limit });

            // Every user row becomes a "success" item with the user category, timestamped by
            // CreatedAt.
            foreach (var u in recentUsers)
            {
                activities.Add(new ActivityItem
                {
                    Description = $"User registered: {u.Email}",
                    Timestamp = u.CreatedAt,
                    Type = "success",
                    Category = "user"
                });
            }

            // Recent application creations
            var recentApps = await _connection.QueryAsync<ClientCredential>(
                "SELECT * FROM \"ClientCredentials\" WHERE \"TenantId\" = @TenantId ORDER BY \"CreatedAt\" DESC LIMIT @Limit",
                new { TenantId = tenantId, Limit = limit });

            // Application rows are mapped the same way, using the credential Name and the
            // application category.
            foreach (var c in recentApps)
            {
                activities.Add(new ActivityItem
                {
                    Description = $"Application created: {c.Name}",
                    Timestamp = c.CreatedAt,
                    Type = "success",
                    Category = "application"
                });
            }

            // Each query returns up to limit rows, so the merged list holds up to twice that. With
            // limit 10, 10 users and 4 apps, the 14 items are sorted newest first and the top 10
            // kept.
            return Ok(activities.OrderByDescending(a => a.Timestamp).Take(limit).ToList());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching activity for tenant {TenantId}", tenantId);
            return StatusCode(500, new { error = "server_error", message = "Failed to fetch activity" });
        }
    }

    /// <summary>
    /// Get list of all active tenants with summary stats
    /// </summary>
    [HttpGet("tenants")]
    public async Task<IActionResult> GetTenantSummaries()
    {
        try
        {
            // Only active tenants are loaded, ordered by name, and that order carries into the
            // summaries.
            var tenants = await _connection.QueryAsync<Tenant>(
                "SELECT * FROM \"Tenants\" WHERE \"IsActive\" = 1 ORDER BY \"Name\"");

            var summaries = new List<TenantSummary>();

            // A non-Admin sees at most their own tenant, and only if it is active. An Admin sees
            // all active tenants. No match gives an empty list.
            foreach (var tenant in tenants.Where(t => HasTenantAccess(t.Id)))
            {
                // Two service calls run one after another for each visible tenant.
                var users = await _userService.GetUsersByTenantIdAsync(tenant.Id);
                var clients = await _clientCredentialService.ListClientCredentialsAsync(tenant.Id);

                summaries.Add(new TenantSummary
                {
                    TenantId = tenant.Id.ToString(),
                    Name = tenant.Name,
                    Subdomain = tenant.Subdomain,
                    Email = tenant.Email,
                    UserCount = users.Count(),
                    ApplicationCount = clients.Count(),
                    IsVerified = tenant.IsVerified,
                    CreatedAt = tenant.CreatedAt
                });
            }

            return Ok(summaries);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching tenant summaries");
            return StatusCode(500, new { error = "server_error", message = "Failed to fetch tenant summaries" });
        }
    }

    /// <summary>
    /// This checks claims only and does not confirm the tenant exists. The claim must equal the
    /// lowercase hyphenated Guid string.
    /// </summary>
    private bool HasTenantAccess(Guid tenantId)
    {
        var tenantClaim = User.FindFirst("tenant_id")?.Value;
        return tenantClaim == tenantId.ToString() || User.IsInRole("Admin");
    }
}

/// <summary>
/// Response model for GetStats. The tenant id is serialized as a string, and each count is taken
/// from a single query result at request time.
/// </summary>
public class DashboardStats
{
    public string TenantId { get; set; } = string.Empty;
    public string TenantName { get; set; } = string.Empty;
    public int TotalUsers { get; set; }
    public int ActiveUsers { get; set; }
    public int TotalApplications { get; set; }
    public int ActiveApplications { get; set; }
    public int ActiveSessions { get; set; }
    public int RecentAuthEvents { get; set; }
    public DateTime LastUpdated { get; set; }
}

/// <summary>
/// One active tenant in GetTenantSummaries, with its user and application counts.
/// </summary>
public class TenantSummary
{
    public string TenantId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Subdomain { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public int UserCount { get; set; }
    public int ApplicationCount { get; set; }
    public bool IsVerified { get; set; }
    public DateTime CreatedAt { get; set; }
}
