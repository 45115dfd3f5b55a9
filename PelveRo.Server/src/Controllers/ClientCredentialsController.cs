/*
 * Exposes create, list, get, update and revoke endpoints for a tenant's client credentials, each
 * handing the work to the client-credential service. Every action first rejects an empty Guid,
 * then calls VerifyTenantAccess, which needs a matching tenant claim or the Admin role and an
 * existing tenant. Actions that take an id also load the credential and check that it belongs to
 * the route's tenant. Results are mapped to response DTOs, and only the create response carries
 * the plain client secret.
 */
using PelveRo.Core.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PelveRo.Core.Services.Interfaces;
using System.Security.Claims;
using Lorvivio.Guardian;

namespace PelveRo.Server.Controllers;

/// <summary>
/// The route binds tenantId for every action, and [Authorize] means only authenticated callers
/// reach them.
/// </summary>
[ApiController]
[Route("api/tenants/{tenantId}/clients")]
[Authorize]
public class ClientCredentialsController : ControllerBase
{
    private readonly IClientCredentialService _clientCredentialService;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ClientCredentialsController> _logger;

    public ClientCredentialsController(
        IClientCredentialService clientCredentialService,
        ITenantService tenantService,
        ILogger<ClientCredentialsController> logger)
    {
        _clientCredentialService = clientCredentialService;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Create new client credentials for a tenant
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateClientCredential(
        Guid tenantId,
        [FromBody] ClientCredentialCreateDto request)
    {
        try
        {
            // Guid.Empty is rejected before any access check or service call.
            Guard.Against.Default(tenantId, nameof(tenantId));
            Guard.Against.Null(request, nameof(request));

            // The access check comes before the service call, so nothing is generated for a tenant
            // the caller cannot use.
            if (!await VerifyTenantAccess(tenantId))
            {
                return Forbid();
            }

            // The service returns the stored credential and the plain secret separately. The
            // secret is copied only into this response, because MapToResponse has no secret field,
            // so list and get never return it.
            var (credential, clientSecret) = await _clientCredentialService
                .GenerateClientCredentialsAsync(tenantId, request.Name, request.Description);

            var result = new ClientCredentialWithSecretDto
            {
                Id = credential.Id,
                TenantId = credential.TenantId,
                ClientId = credential.ClientId,
                ClientSecret = clientSecret,
                Name = credential.Name,
                Description = credential.Description,
                IsActive = credential.IsActive,
                CreatedAt = credential.CreatedAt
            };

            // This returns 201 with a Location header built from GetClientCredential and the
            // tenantId and id route values.
            return CreatedAtAction(nameof(GetClientCredential), new { tenantId, id = credential.Id }, result);
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException becomes a 400 carrying the service's message. Other
            // exception types are not caught in this action.
            _logger.LogWarning(ex, "Failed to create client credentials for tenant {TenantId}", tenantId);
            return BadRequest(new ProblemDetails
            {
                Title = "Creation Failed",
                Detail = ex.Message,
                Status = 400
            });
        }
    }

    /// <summary>
    /// List all client credentials for a tenant
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> ListClientCredentials(Guid tenantId)
    {
        try
        {
            Guard.Against.Default(tenantId, nameof(tenantId));

            if (!await VerifyTenantAccess(tenantId))
            {
                return Forbid();
            }

            var credentials = await _clientCredentialService.ListClientCredentialsAsync(tenantId);
            // Each credential goes through MapToResponse, so Description and the secret are left
            // out. An empty list gives an empty JSON array.
            return Ok(credentials.Select(MapToResponse));
        }
        catch (Exception ex)
        {
            // Any exception becomes a 400 with generic detail, and the real message goes only to
            // the log.
            _logger.LogError(ex, "Error listing client credentials for tenant {TenantId}", tenantId);
            return BadRequest(new ProblemDetails
            {
                Title = "Error",
                Detail = "An unexpected error occurred",
                Status = 400
            });
        }
    }

    /// <summary>
    /// Get a specific client credential by ID
    /// </summary>
    [HttpGet("{id}")]
    public async Task<IActionResult> GetClientCredential(Guid tenantId, Guid id)
    {
        try
        {
            Guard.Against.Default(tenantId, nameof(tenantId));
            Guard.Against.Default(id, nameof(id));

            if (!await VerifyTenantAccess(tenantId))
            {
                return Forbid();
            }

            var credential = await _clientCredentialService.GetClientCredentialByIdAsync(id);

            // A credential owned by another tenant gets the same 404 as one that does not exist.
            if (credential == null || credential.TenantId != tenantId)
            {
                return NotFound(new ProblemDetails
                {
                    Title = "Credential Not Found",
                    Detail = $"Client credential with ID {id} was not found for this tenant",
                    Status = 404
                });
            }

            return Ok(MapToResponse(credential));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving client credential {CredentialId} for tenant {TenantId}", id, tenantId);
            return BadRequest(new ProblemDetails
            {
                Title = "Error",
                Detail = "An unexpected error occurred",
                Status = 400
            });
        }
    }

    /// <summary>
    /// Update a client credential's display information
    /// </summary>
    [HttpPut("{id}")]
    public async Task<IActionResult> UpdateClientCredential(
        Guid tenantId,
        Guid id,
        [FromBody] ClientCredentialUpdateDto request)
    {
        try
        {
            Guard.Against.Default(tenantId, nameof(tenantId));
            Guard.Against.Default(id, nameof(id));
            Guard.Against.Null(request, nameof(request));

            if (!await VerifyTenantAccess(tenantId))
            {
                return Forbid();
            }

            var credential = await _clientCredentialService.GetClientCredentialByIdAsync(id);

            if (credential == null || credential.TenantId != tenantId)
            {
                return NotFound(new ProblemDetails
                {
                    Title = "Credential Not Found",
                    Detail = $"Client credential with ID {id} was not found for this tenant",
                    Status = 404
                });
            }

            // Same ownership check as Get, and it must run before the update because the service
            // call takes only the id.
            await _clientCredentialService.UpdateClientCredentialAsync(id, request.Name, request.Description);

            // The credential is reloaded so the response shows the stored state. The
            // null-forgiving operator assumes it still exists right after the update.
            var updated = await _clientCredentialService.GetClientCredentialByIdAsync(id);
            return Ok(MapToResponse(updated!));
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("not found"))
        {
            // The filter is a case-sensitive substring match on the message. Other exceptions,
            // including other InvalidOperationExceptions, are not handled here.
            return NotFound(new ProblemDetails
            {
                Title = "Credential Not Found",
                Detail = ex.Message,
                Status = 404
            });
        }
    }

    /// <summary>
    /// Revoke (deactivate) a client credential
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> RevokeClientCredential(Guid tenantId, Guid id)
    {
        try
        {
            Guard.Against.Default(tenantId, nameof(tenantId));
            Guard.Against.Default(id, nameof(id));

            if (!await VerifyTenantAccess(tenantId))
            {
                return Forbid();
            }

            var credential = await _clientCredentialService.GetClientCredentialByIdAsync(id);

            if (credential == null || credential.TenantId != tenantId)
            {
                return NotFound(new ProblemDetails
                {
                    Title = "Credential Not Found",
                    Detail = $"Client credential with ID {id} was not found for this tenant",
                    Status = 404
                });
            }

            // On success this returns 204 with no body.
            await _clientCredentialService.RevokeClientCredentialAsync(id);
            return NoContent();
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("not found"))
        {
            return NotFound(new ProblemDetails
            {
                Title = "Credential Not Found",
                Detail = ex.Message,
                Status = 404
            });
        }
    }

    // --- Helpers ---

    private async Task<bool> VerifyTenantAccess(Guid tenantId)
    {
        // The claim must equal Guid.ToString() exactly, which is lowercase with hyphens, so an
        // uppercase claim value would not match unless the caller is Admin.
        var tenantClaim = User.FindFirst("tenant_id")?.Value;
        if (tenantClaim != tenantId.ToString() && !User.IsInRole("Admin"))
        {
            return false;
        }

        // Even an Admin gets false when the tenant does not exist, so callers return 403 rather
        // than 404 for a missing tenant.
        var tenant = await _tenantService.GetTenantByIdAsync(tenantId);
        return tenant != null;
    }

    /// <summary>
    /// This builds the response shape shared by list, get and update. It includes RevokedAt but no
    /// secret or Description.
    /// </summary>
    private static ClientCredentialResponseDto MapToResponse(PelveRo.Core.Models.ClientCredential c)
    {
        return new ClientCredentialResponseDto
        {
            Id = c.Id,
            TenantId = c.TenantId,
            ClientId = c.ClientId,
            Name = c.Name,
            IsActive = c.IsActive,
            CreatedAt = c.CreatedAt,
            RevokedAt = c.RevokedAt,
            LastUsedAt = c.LastUsedAt
        };
    }
}
