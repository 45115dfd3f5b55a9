/*
 * Exposes the per-tenant sign-in endpoints under api/auth/{tenant}, where the route segment is a
 * tenant subdomain. Login resolves that tenant and checks it is active, then verifies the email
 * and password through the user service and returns a token from the token service along with
 * basic user and tenant details. ValidateSession reads a bearer token and asks the token service
 * whether it is valid and which user and tenant it names. It reloads both and rejects the token
 * unless both are active and its tenant's subdomain matches the route. Failures come back as 401
 * bodies carrying a short error code and message.
 */
using PelveRo.Core.Models;
using PelveRo.Core.Services.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Lorvivio.Guardian;

namespace PelveRo.Server.Controllers;

/// <summary>
/// Authentication controller for login and logout operations
/// </summary>
[ApiController]
[Route("api/auth")]
public class AuthController : ControllerBase
{
    private readonly IUserService _userService;
    private readonly ITenantService _tenantService;
    private readonly ITokenService _tokenService;
    private readonly ILogger<AuthController> _logger;

    public AuthController(
        IUserService userService,
        ITenantService tenantService,
        ITokenService tokenService,
        ILogger<AuthController> logger)
    {
        _userService = userService;
        _tenantService = tenantService;
        _tokenService = tokenService;
        _logger = logger;
    }

    /// <summary>
    /// Logs in a user for a specific tenant using email and password
    /// POST /api/auth/{tenant}/login
    /// </summary>
    [HttpPost("{tenant}/login")]
    public async Task<IActionResult> Login(
        string tenant,
        [FromBody] LoginRequest request)
    {
        try
        {
            // The catch below turns any ArgumentException into a 400 invalid_request response; any
            // other exception type is not caught in this action.
            Guard.Against.NullOrWhiteSpace(tenant);
            Guard.Against.Null(request);
            Guard.Against.NullOrWhiteSpace(request.Email);
            Guard.Against.NullOrWhiteSpace(request.Password);

            // Resolve tenant
            var tenantEntity = await _tenantService.GetTenantBySubdomainAsync(tenant);
            // Unknown and inactive tenants get distinct error codes, unlike user failures.
            if (tenantEntity is null)
            {
                _logger.LogWarning("Login attempt for non-existent tenant: {Tenant}", tenant);
                return Unauthorized(new { error = "invalid_tenant", message = "Tenant not found" });
            }

            if (!tenantEntity.IsActive)
            {
                return Unauthorized(new { error = "tenant_inactive", message = "Tenant is not active" });
            }

            // Validate user credentials
            var user = await _userService.ValidateUserCredentialsAndGetUserAsync(
                tenantEntity.Id, request.Email, request.Password);

            // Null covers an unknown email, an inactive user and a wrong password alike, so all
            // three answer invalid_credentials.
            if (user is null)
            {
                _logger.LogWarning("Failed login attempt for {Email} in tenant {Tenant}", request.Email, tenant);
                return Unauthorized(new { error = "invalid_credentials", message = "Invalid email or password" });
            }

            // Generate access token
            var accessToken = await _tokenService.GenerateAccessTokenAsync(user, tenantEntity);

            _logger.LogInformation("Successful login for {Email} in tenant {Tenant}", request.Email, tenant);

            // The token is the only credential returned; the user's password hash is not copied
            // into the response.
            return Ok(new LoginResponse
            {
                UserId = user.Id.ToString(),
                Token = accessToken,
                Email = user.Email,
                FirstName = user.FirstName,
                LastName = user.LastName,
                TenantId = tenantEntity.Id.ToString(),
                TenantName = tenantEntity.Name
            });
        }
        catch (ArgumentException ex)
        {
            _logger.LogWarning(ex, "Invalid login request");
            return BadRequest(new { error = "invalid_request", message = ex.Message });
        }
    }

    /// <summary>
    /// Gets OAuth/SSO providers configured for this tenant
    /// GET /api/auth/{tenant}/oauth-providers
    /// </summary>
    [HttpGet("{tenant}/oauth-providers")]
    public async Task<IActionResult> GetOAuthProviders(string tenant)
    {
        // Look up tenant
        _ = await _tenantService.GetTenantBySubdomainAsync(tenant);

        // Return empty list
        return Ok(new List<string>());
    }

    /// <summary>
    /// Validates that the current session is valid and still authorized
    /// GET /api/auth/{tenant}/validate
    /// </summary>
    [HttpGet("{tenant}/validate")]
    public async Task<IActionResult> ValidateSession(string tenant)
    {
        try
        {
            // Get token from Authorization header
            var authHeader = Request.Headers.Authorization.FirstOrDefault();
            // The header must begin with exactly "Bearer " including the space, and the token is
            // everything after it, so "Bearer abc" yields "abc".
            if (string.IsNullOrWhiteSpace(authHeader) || !authHeader.StartsWith("Bearer "))
            {
                return Unauthorized(new { error = "missing_token", message = "Authorization header required" });
            }

            var token = authHeader["Bearer ".Length..];

            // Validate token
            var isValid = await _tokenService.ValidateTokenAsync(token);
            if (!isValid)
            {
                return Unauthorized(new { error = "invalid_token", message = "Token is invalid or expired" });
            }

            // Get user info from token
            var userId = await _tokenService.GetUserIdFromTokenAsync(token);
            var tenantId = await _tokenService.GetTenantIdFromTokenAsync(token);

            // A token can pass validation yet lack a readable user or tenant id; both are needed
            // to reload the accounts below.
            if (!userId.HasValue || !tenantId.HasValue)
            {
                return Unauthorized(new { error = "invalid_token", message = "Token is malformed" });
            }

            // Get full user and tenant info
            var user = await _userService.GetUserByIdAsync(userId.Value);
            var tenantEntity = await _tenantService.GetTenantByIdAsync(tenantId.Value);

            // Reloading from the database catches a user or tenant removed or deactivated after
            // the token was issued; login refuses inactive ones too.
            if (user == null || tenantEntity == null || !user.IsActive || !tenantEntity.IsActive)
            {
                return Unauthorized(new { error = "not_found", message = "User or tenant not found or not active" });
            }

            // Verify tenant matches the route tenant
            if (!tenantEntity.Subdomain.Equals(tenant, StringComparison.OrdinalIgnoreCase))
            {
                return Unauthorized(new { error = "tenant_mismatch", message = "Token does not belong to this tenant" });
            }

            return Ok(new ValidateResponse
            {
                UserId = user.Id.ToString(),
                Email = user.Email,
                FirstName = user.FirstName,
                LastName = user.LastName,
                TenantId = tenantEntity.Id.ToString(),
                TenantName = tenantEntity.Name,
                IsValid = true
            });
        }
        catch (Exception ex)
        {
            // Any exception in the checks above is logged and reported as 401 rather than 500, so
            // callers treat it as an invalid session.
            _logger.LogError(ex, "Error validating session for tenant {Tenant}", tenant);
            return Unauthorized(new { error = "validation_error", message = "Could not validate token" });
        }
    }
}
