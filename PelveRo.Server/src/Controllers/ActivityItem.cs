/*
 * Plain data holder for one dashboard activity entry; Type defaults to "info", and Description and
 * Category start empty rather than null.
 */
namespace PelveRo.Server.Controllers;

/// <summary>
/// Activity log item displayed on the dashboard
/// </summary>
public class ActivityItem
{
    public DateTime Timestamp { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Type { get; set; } = "info"; // info, success, warning, error
    public string Category { get; set; } = string.Empty; // auth, tenant, system, user
}
