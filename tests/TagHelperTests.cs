/*
 * The tag helpers as the example app renders them, then the rules they rest on, run directly.
 */
using System.Diagnostics;
using Lorvivio.UI.Components;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace PelveRo.Tests;

[Collection("server")]
public class TagHelperTests(ServerFixture server)
{
    [Fact]
    public async Task Example_page_renders_each_component_from_its_data()
    {
        var port = ServerFixture.FreePort();
        var project = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../examples/Lorvivio.UI.Example"));
        using var example = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(project, "bin/Debug/net10.0/Lorvivio.UI.Example.dll"), "--urls", $"http://localhost:{port}"])
            { WorkingDirectory = project, RedirectStandardOutput = true })!;
        try
        {
            var page = System.Net.WebUtility.HtmlDecode(await (await server.WaitFor($"http://localhost:{port}/")).Content.ReadAsStringAsync());
            Assert.Contains("""rawData: [{"month":"Jan","visits":120},{"month":"Feb","visits":200}""", page);
            Assert.Contains("series: [{key:'signups',label:'Sign-ups',color:'indigo'},{key:'cancellations',label:'Cancellations',color:'red'}]", page);
            Assert.Contains("Profile photo</label>", page);
            Assert.Contains("name=\"Avatar\"", page);
            Assert.Contains("Reach Ana at ana@example.test.", page);
            Assert.Contains("/images/hills.svg", page);
            Assert.Contains("totalImages: 3", page);
            Assert.Contains("apiUrl: '/api/employees'", page);
            Assert.Contains("{key: 'salary', label: 'Salary'", page);
            Assert.Contains("Nobody has left yet", page);
        }
        finally
        {
            example.Kill(true);
        }
    }

    private static (TagHelperContext, TagHelperOutput) Element(string tag, Dictionary<object, object>? items = null) =>
        (new TagHelperContext(tag, [], items ?? [], "id"),
         new TagHelperOutput(tag, [], (_, _) => Task.FromResult<TagHelperContent>(new DefaultTagHelperContent())));

    [Fact]
    public async Task Data_wins_over_items_and_a_column_outside_a_grid_is_refused()
    {
        var (context, output) = Element("lorvivio-chart");
        await new ChartTagHelper { Data = """[{"x":1}]""", Items = new[] { new { X = 2 } } }.ProcessAsync(context, output);
        Assert.Contains("rawData: [{\"x\":1}]", output.Attributes["x-data"].Value.ToString());

        var (columnContext, column) = Element("lorvivio-data-grid-col");
        await Assert.ThrowsAsync<InvalidOperationException>(() => new LorvivioDataGridColumnTagHelper { Key = "name" }.ProcessAsync(columnContext, column));
    }

    [Fact]
    public async Task Classes_names_and_texts_render_as_written()
    {
        var (chartContext, chart) = Element("lorvivio-chart");
        await new ChartTagHelper { CssClass = "mt-4 shadow-lg" }.ProcessAsync(chartContext, chart);
        Assert.EndsWith("mt-4 shadow-lg", chart.Attributes["class"].Value.ToString());

        var (itemContext, item) = Element("lorvivio-image-gallery-item", new() { ["ImageGallery"] = new ImageGalleryTagHelper() });
        item.TagMode = TagMode.SelfClosing;
        await new ImageGalleryItemTagHelper { Src = "/a.png" }.ProcessAsync(itemContext, item);
        var written = new StringWriter();
        item.WriteTo(written, System.Text.Encodings.Web.HtmlEncoder.Default);
        Assert.Contains("src=\"/a.png\"", written.ToString());

        var (uploadContext, upload) = Element("lorvivio-file-upload");
        await new FileUploadTagHelper { Name = "Files" }.ProcessAsync(uploadContext, upload);
        Assert.Contains("name=\"Files\"", upload.Content.GetContent());

        var (gridContext, grid) = Element("lorvivio-data-grid");
        await new LorvivioDataGridTagHelper { Title = "Team's list" }.ProcessAsync(gridContext, grid);
        Assert.Contains(">Team&#x27;s list</h2>", grid.Content.GetContent());
    }

    private class IndexedRow
    {
        public string Month { get; set; } = "Mar";
        public string this[string key] => key;
    }

    [Fact]
    public async Task Rows_with_an_indexer_and_badge_values_with_an_apostrophe_reach_the_script()
    {
        var (chartContext, chart) = Element("lorvivio-chart");
        await new ChartTagHelper { Items = new[] { new IndexedRow() } }.ProcessAsync(chartContext, chart);
        Assert.Contains("rawData: [{\"month\":\"Mar\"}]", chart.Attributes["x-data"].Value.ToString());

        var items = new Dictionary<object, object>();
        var context = new TagHelperContext("lorvivio-data-grid", [], items, "id");
        var grid = new TagHelperOutput("lorvivio-data-grid", [], async (_, _) =>
        {
            var (columnContext, column) = Element("lorvivio-data-grid-col", items);
            await new LorvivioDataGridColumnTagHelper { Key = "status", Type = "badge", BadgeVariants = """{"Won't start":"warning"}""" }.ProcessAsync(columnContext, column);
            return new DefaultTagHelperContent();
        });
        await new LorvivioDataGridTagHelper().ProcessAsync(context, grid);
        Assert.Contains("badgeVariants: {'Won\\u0027t start': 'warning'}", grid.Attributes["x-data"].Value.ToString());
    }

    [Fact]
    public async Task An_upload_error_replaces_its_help_text()
    {
        var (context, output) = Element("lorvivio-file-upload");
        await new FileUploadTagHelper { Label = "Photo", HelpText = "PNG only", ErrorMessage = "Too large" }.ProcessAsync(context, output);
        var html = output.Content.GetContent();
        Assert.Contains("Too large", html);
        Assert.DoesNotContain("PNG only", html);
    }
}
