/*
 * Loads every tenant on GET, then fetches each tenant's client credentials and users and files
 * them into dictionaries keyed by tenant Id for the page to render. The calls are awaited one
 * after another, so a page with N tenants makes 1 + 2N service calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelveRo.Core.Models;
using PelveRo.Core.Services.Interfaces;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace PelveRo.Server.Areas.Dashboard.Pages;

[Microsoft.AspNetCore.Authorization.Authorize(Policy = "DashboardAccess")]
public class TenantsModel : PageModel
{
    private readonly ITenantService _tenantService;
    private readonly IUserService _userService;
    private readonly IClientCredentialService _clientCredentialService;

    public List<Tenant> Tenants { get; set; } = new();
    /// <summary>
    /// Lists come from the indexer assignments in OnGetAsync, so a repeated tenant Id replaces the
    /// earlier entry instead of throwing.
    /// </summary>
    public Dictionary<Guid, List<ClientCredential>> TenantClients { get; set; } = new();
    public Dictionary<Guid, List<User>> TenantUsers { get; set; } = new();

    public TenantsModel(ITenantService tenantService, IUserService userService, IClientCredentialService clientCredentialService)
    {
        _tenantService = tenantService;
        _userService = userService;
        _clientCredentialService = clientCredentialService;
    }

    public async Task OnGetAsync()
    {
        Tenants = (await _tenantService.GetAllTenantsAsync()).ToList();
        
        // With no tenants, both dictionaries stay empty.
        foreach (var tenant in Tenants)
        {
            var clients = await _clientCredentialService.ListClientCredentialsAsync(tenant.Id);
            TenantClients[tenant.Id] = clients.ToList();

            var users = await _userService.GetUsersByTenantIdAsync(tenant.Id);
            TenantUsers[tenant.Id] = users.ToList();
        }
    }
}
