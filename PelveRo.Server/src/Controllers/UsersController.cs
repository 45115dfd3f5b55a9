/*
 * A tenant's users: create, list, show, update, change password and delete through IUserService.
 * The caller's token must carry the route's tenant_id (or the Admin role), and a user of another
 * tenant is answered 404 like a missing one. Service errors (InvalidOperationException, guard
 * failures) answer 400 with their message; password hashes never leave the server.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PelveRo.Core.Models;
using PelveRo.Core.Services.Interfaces;

namespace PelveRo.Server.Controllers;

[ApiController]
[Route("api/tenants/{tenantId:guid}/users")]
[Authorize]
public class UsersController(IUserService userService) : ControllerBase
{
    public record CreateUserRequest(string Email, string Password, string? FirstName, string? LastName);
    public record UpdateUserRequest(string? Email, string? FirstName, string? LastName, bool? IsActive);
    public record ChangePasswordRequest(string Password);

    [HttpPost]
    public Task<IActionResult> Create(Guid tenantId, [FromBody] CreateUserRequest request) =>
        Run(tenantId, null, async _ => Ok(ToInfo(await userService.CreateUserAsync(tenantId, request.Email, request.Password, request.FirstName, request.LastName))));

    [HttpGet]
    public Task<IActionResult> List(Guid tenantId) =>
        Run(tenantId, null, async _ => Ok((await userService.GetUsersByTenantIdAsync(tenantId)).Select(ToInfo)));

    [HttpGet("{userId:guid}")]
    public Task<IActionResult> Show(Guid tenantId, Guid userId) =>
        Run(tenantId, userId, user => Task.FromResult<IActionResult>(Ok(ToInfo(user!))));

    [HttpPut("{userId:guid}")]
    public Task<IActionResult> Update(Guid tenantId, Guid userId, [FromBody] UpdateUserRequest request) =>
        Run(tenantId, userId, async _ => Ok(ToInfo(await userService.UpdateUserAsync(userId, request.Email, request.FirstName, request.LastName, request.IsActive))));

    [HttpPut("{userId:guid}/password")]
    public Task<IActionResult> ChangePassword(Guid tenantId, Guid userId, [FromBody] ChangePasswordRequest request) =>
        Run(tenantId, userId, async _ => { await userService.UpdatePasswordAsync(userId, request.Password); return NoContent(); });

    [HttpDelete("{userId:guid}")]
    public Task<IActionResult> Delete(Guid tenantId, Guid userId) =>
        Run(tenantId, userId, async _ => { await userService.DeleteUserAsync(userId); return NoContent(); });

    /// <summary>
    /// Checks the caller's tenant, loads the route's user when there is one, and turns service
    /// errors into 400 answers.
    /// </summary>
    private async Task<IActionResult> Run(Guid tenantId, Guid? userId, Func<User?, Task<IActionResult>> action)
    {
        if (User.FindFirst("tenant_id")?.Value != tenantId.ToString() && !User.IsInRole("Admin"))
        {
            return Forbid();
        }
        try
        {
            User? user = null;
            if (userId.HasValue)
            {
                user = await userService.GetUserByIdAsync(userId.Value);
                if (user is null || user.TenantId != tenantId)
                {
                    return NotFound(new ProblemDetails { Title = "User Not Found", Detail = $"User {userId} was not found for this tenant", Status = 404 });
                }
            }
            return await action(user);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return BadRequest(new ProblemDetails { Title = "Request Failed", Detail = ex.Message, Status = 400 });
        }
    }

    private static object ToInfo(User u) =>
        new { Id = u.Id.ToString(), u.Email, u.FirstName, u.LastName, u.IsActive, u.CreatedAt };
}
