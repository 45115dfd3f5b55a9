/*
 * Sign-in form shared by the Login area (/Login/Account/Login) and the dashboard (/Dashboard/Login,
 * also reached as /login/{subdomain} and /Login?token={tenantId}).
 * It checks the tenant and the user's credentials as AuthController.Login does, then signs in with
 * the cookie scheme of the area the request came through and returns to ReturnUrl.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using PelveRo.Core.Services.Interfaces;

namespace PelveRo.Server.Areas.Login.Pages.Account;

public class LoginModel(ITenantService tenantService, IUserService userService) : PageModel
{
    [BindProperty(SupportsGet = true)] public string? ReturnUrl { get; set; }
    [BindProperty] public string Tenant { get; set; } = string.Empty;
    [BindProperty] public string Email { get; set; } = string.Empty;
    [BindProperty] public string Password { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }

    private bool IsDashboard => (string?)RouteData.Values["area"] == "Dashboard";

    /// <summary>
    /// Fills in the tenant from the /login/{subdomain} link or the tenant id in /Login?token=.
    /// </summary>
    public async Task OnGetAsync(string? subdomain, Guid? token)
    {
        Tenant = subdomain ?? (token is { } tenantId ? (await tenantService.GetTenantByIdAsync(tenantId))?.Subdomain : null) ?? "";
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (string.IsNullOrWhiteSpace(Tenant) || string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Tenant, email and password are required.";
            return Page();
        }

        var tenant = await tenantService.GetTenantBySubdomainAsync(Tenant.Trim());
        var user = tenant is { IsActive: true }
            ? await userService.ValidateUserCredentialsAndGetUserAsync(tenant.Id, Email.Trim(), Password)
            : null;
        if (user is null)
        {
            ErrorMessage = "Invalid tenant, email or password.";
            return Page();
        }

        var scheme = IsDashboard ? "DashboardCookies" : "LoginCookies";
        var identity = new ClaimsIdentity(
        [
            new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new Claim(ClaimTypes.Email, user.Email),
            new Claim("tenant_id", tenant!.Id.ToString())
        ], scheme);
        await HttpContext.SignInAsync(scheme, new ClaimsPrincipal(identity));

        return LocalRedirect(Url.IsLocalUrl(ReturnUrl) ? ReturnUrl! : IsDashboard ? "/Dashboard/Tenants" : "/");
    }
}
