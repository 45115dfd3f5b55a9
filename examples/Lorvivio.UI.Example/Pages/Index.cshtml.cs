/*
 * Holds the data the example's Index page shows: four months of visit counts, three photos with
 * image path, alt text and caption, and an optional Avatar file labelled "Profile photo". OnGet
 * does nothing.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Lorvivio.UI.Example.Pages;

public class IndexModel : PageModel
{
    public record MonthlyVisit(string Month, int Visits);
    public record Photo(string Src, string Alt, string Caption);

    public List<MonthlyVisit> MonthlyVisits { get; } =
    [
        new("Jan", 120), new("Feb", 200), new("Mar", 150), new("Apr", 260)
    ];

    public List<Photo> Photos { get; } =
    [
        new("/images/lake.svg", "A lake", "Lake at dawn"),
        new("/images/hills.svg", "Green hills", "Hills in spring"),
        new("/images/sun.svg", "The sun", "Midday sun")
    ];

    [Display(Name = "Profile photo")]
    public IFormFile? Avatar { get; set; }

    public void OnGet()
    {
    }
}
