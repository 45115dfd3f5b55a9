/*
 * Tenant registration and lookup. Register is anonymous: it stores an unverified tenant with a
 * verification token, sends (or logs) the verification email and answers the tenant id and the
 * verification URL. Verify takes that token, from the email link or from `pelvero tenant verify`.
 * List needs a token and shows only the tenants the caller may see; show is public.
 */
using Lorvivio.Guardian;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PelveRo.Core.Models;
using PelveRo.Core.Services.Interfaces;

namespace PelveRo.Server.Controllers;

[ApiController]
[Route("api/tenants")]
public class TenantsController(ITenantService tenantService, IEmailService emailService) : ControllerBase
{
    public record RegisterTenantRequest(string Email, string Name);

    [HttpPost("register")]
    public async Task<IActionResult> Register([FromBody] RegisterTenantRequest request)
    {
        try
        {
            Guard.Against.Null(request, nameof(request));
            var tenant = await tenantService.RegisterTenantAsync(request.Email, request.Name);
            await emailService.SendVerificationEmailAsync(tenant.Email, tenant.Name, tenant.VerificationToken!);
            return Ok(new
            {
                TenantId = tenant.Id.ToString(),
                VerificationUrl = $"{Request.Scheme}://{Request.Host}/api/tenants/verify?token={tenant.VerificationToken}",
                Message = "Tenant registered. Verify it with the link sent by email."
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return BadRequest(new ProblemDetails { Title = "Registration Failed", Detail = ex.Message, Status = 400 });
        }
    }

    [HttpGet("verify")]
    public async Task<IActionResult> Verify([FromQuery] string token, [FromQuery] Guid? tenantId = null)
    {
        try
        {
            var tenant = await tenantService.VerifyTenantAsync(token, tenantId);
            return Ok(new { IsVerified = tenant.IsVerified, TenantId = tenant.Id.ToString(), Message = "Tenant verified and active." });
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return BadRequest(new ProblemDetails { Title = "Verification Failed", Detail = ex.Message, Status = 400 });
        }
    }

    [Authorize]
    [HttpGet]
    public async Task<IActionResult> List()
    {
        var tenantClaim = User.FindFirst("tenant_id")?.Value;
        var tenants = await tenantService.GetAllTenantsAsync();
        return Ok(tenants.Where(t => t.Id.ToString() == tenantClaim || User.IsInRole("Admin")).Select(ToInfo));
    }

    [HttpGet("{tenantId:guid}")]
    public async Task<IActionResult> Show(Guid tenantId)
    {
        var tenant = await tenantService.GetTenantByIdAsync(tenantId);
        return tenant is null
            ? NotFound(new ProblemDetails { Title = "Tenant Not Found", Detail = $"Tenant {tenantId} was not found", Status = 404 })
            : Ok(ToInfo(tenant));
    }

    private static object ToInfo(Tenant t) =>
        new { Id = t.Id.ToString(), t.Name, t.Email, t.Subdomain, t.IsVerified, t.IsActive, t.CreatedAt };
}
