/*
 * A one-page example of the Lorvivio tag helpers: Pages/Index uses each of them once, and the two
 * data grids on it read their rows from the paged, searchable, sortable employee endpoints below.
 */
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddRazorPages();

var app = builder.Build();
app.UseStaticFiles();
app.MapRazorPages();

Employee[] employees =
[
    new(1, "Ana Ruiz", "ana@example.test", "active", 72000),
    new(2, "Ben Okafor", "ben@example.test", "active", 65500),
    new(3, "Chen Wei", "chen@example.test", "on-leave", 81000),
    new(4, "Dina Haddad", "dina@example.test", "active", 59000)
];

// Answers one page of rows as {data, total}, the shape the data grid reads by default.
IResult Page(IEnumerable<Employee> rows, int page, int pageSize, string? sortColumn = null, string? sortDirection = null, string? search = null)
{
    if (!string.IsNullOrWhiteSpace(search))
        rows = rows.Where(e => e.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || e.Email.Contains(search, StringComparison.OrdinalIgnoreCase));
    Func<Employee, object> key = sortColumn switch { "name" => e => e.Name, "email" => e => e.Email, "salary" => e => e.Salary, _ => e => e.Id };
    var sorted = (sortDirection == "desc" ? rows.OrderByDescending(key) : rows.OrderBy(key)).ToList();
    return Results.Ok(new { data = sorted.Skip((page - 1) * pageSize).Take(pageSize), total = sorted.Count });
}

app.MapGet("/api/employees", (int? page, int? pageSize, string? sortColumn, string? sortDirection, string? search) =>
    Page(employees, page ?? 1, pageSize ?? 10, sortColumn, sortDirection, search));
app.MapGet("/api/former-employees", (int? page, int? pageSize) => Page([], page ?? 1, pageSize ?? 10));

app.Run();

public record Employee(int Id, string Name, string Email, string Status, decimal Salary);
