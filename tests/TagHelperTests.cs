/*
 * The tag helpers as the example app renders them, then the rules they rest on, run directly.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Lorvivio.UI.Components;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace PelveRo.Tests;

/// <summary>
/// Joining the "server" collection gives this class the shared fixture; only its WaitFor helper and
/// the static FreePort are used here, not the fixture's own server.
/// </summary>
[Collection("server")]
public class TagHelperTests(ServerFixture server)
{
    [Fact]
    public async Task Example_page_renders_each_component_from_its_data()
    {
        // The example app gets its own port, apart from the fixture's server on Port.
        var port = ServerFixture.FreePort();
        // Four levels up from the test output folder is taken as the repository root, so the
        // example's path depends on the test project's build layout.
        var project = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../examples/Lorvivio.UI.Example"));
        // The Debug build of the example is run, so it must be built before this test; the working
        // directory is the project folder so that it serves that folder's content.
        using var example = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(project, "bin/Debug/net10.0/Lorvivio.UI.Example.dll"), "--urls", $"http://localhost:{port}"])
            { WorkingDirectory = project, RedirectStandardOutput = true })!;
        try
        {
            // WaitFor returns the first answer of any status; the page is HTML-decoded so the JSON
            // and script fragments below can be compared with plain quotes.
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
            // Kill(true) ends the whole process tree, and it runs even when an assertion above
            // fails.
            example.Kill(true);
        }
    }

    /// <summary>
    /// The child-content callback always returns empty content, and passing the same items
    /// dictionary to several calls is how a child helper finds its parent.
    /// </summary>
    private static (TagHelperContext, TagHelperOutput) Element(string tag, Dictionary<object, object>? items = null) =>
        (new TagHelperContext(tag, [], items ?? [], "id"),
         new TagHelperOutput(tag, [], (_, _) => Task.FromResult<TagHelperContent>(new DefaultTagHelperContent())));

    [Fact]
    public async Task Data_wins_over_items_and_a_column_outside_a_grid_is_refused()
    {
        var (context, output) = Element("lorvivio-chart");
        // Both Data and Items are set; the assertion shows the Data string is used as written and
        // the Items are ignored.
        await new ChartTagHelper { Data = """[{"x":1}]""", Items = new[] { new { X = 2 } } }.ProcessAsync(context, output);
        Assert.Contains("rawData: [{\"x\":1}]", output.Attributes["x-data"].Value.ToString());

        var (columnContext, column) = Element("lorvivio-data-grid-col");
        // No grid is registered in this context's items, so the column helper throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new LorvivioDataGridColumnTagHelper { Key = "name" }.ProcessAsync(columnContext, column));
    }

    [Fact]
    public async Task Classes_names_and_texts_render_as_written()
    {
        var (chartContext, chart) = Element("lorvivio-chart");
        await new ChartTagHelper { CssClass = "mt-4 shadow-lg" }.ProcessAsync(chartContext, chart);
        // EndsWith, not Equals: the given classes come after whatever classes the chart adds
        // itself.
        Assert.EndsWith("mt-4 shadow-lg", chart.Attributes["class"].Value.ToString());

        // The item finds its gallery through the "ImageGallery" key in the context items.
        var (itemContext, item) = Element("lorvivio-image-gallery-item", new() { ["ImageGallery"] = new ImageGalleryTagHelper() });
        // Without SelfClosing, WriteTo would write an opening and a closing tag.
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
        // The apostrophe in the title comes out HTML-encoded as &#x27;.
        Assert.Contains(">Team&#x27;s list</h2>", grid.Content.GetContent());
    }

    /// <summary>
    /// A row with both a property and a string indexer; the chart must serialize Month and skip the
    /// indexer.
    /// </summary>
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

        // One items dictionary is shared by the grid and the column created inside its child
        // content, so the column can register with the grid.
        var items = new Dictionary<object, object>();
        var context = new TagHelperContext("lorvivio-data-grid", [], items, "id");
        // This callback runs while the grid is processed, so the column helper runs after the grid
        // has set up its items.
        var grid = new TagHelperOutput("lorvivio-data-grid", [], async (_, _) =>
        {
            var (columnContext, column) = Element("lorvivio-data-grid-col", items);
            await new LorvivioDataGridColumnTagHelper { Key = "status", Type = "badge", BadgeVariants = """{"Won't start":"warning"}""" }.ProcessAsync(columnContext, column);
            return new DefaultTagHelperContent();
        });
        await new LorvivioDataGridTagHelper().ProcessAsync(context, grid);
        Assert.Contains("badgeVariants: {'Won\\u0027t start': 'warning'}", grid.Attributes["x-data"].Value.ToString());
    }

    /// <summary>
    /// Runs a component's generated Alpine object (as c) and then the script in Node; answers what it printed.
    /// </summary>
    private static string Node(string component, string script)
    {
        // Node reads the program from standard input, since no script file is passed.
        using var node = Process.Start(new ProcessStartInfo("node") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // The parentheses make Node parse the generated object literal as an expression rather
        // than a block.
        node.StandardInput.Write($"const c = ({component});\n{script}");
        node.StandardInput.Close();
        // Standard error is appended after standard output, so a script error also shows in the
        // returned text.
        var printed = node.StandardOutput.ReadToEnd() + node.StandardError.ReadToEnd();
        node.WaitForExit();
        return printed.Trim();
    }

    [Fact]
    public async Task The_generated_scripts_keep_picked_files_send_headers_size_the_chart_and_key_each_page_button()
    {
        // The upload helper writes its x-data into its content, not onto the output's attributes,
        // so it is taken out with a regex.
        async Task<string> Upload(FileUploadTagHelper upload)
        {
            var (context, output) = Element("lorvivio-file-upload");
            await upload.ProcessAsync(context, output);
            return Regex.Match(output.Content.GetContent(), "x-data=\"([^\"]+)\"").Groups[1].Value;
        }
        // Without an upload URL the form posts the input's files, so a pick leaves them there.
        Assert.Equal("1 a.txt", Node(await Upload(new FileUploadTagHelper { Name = "Files" }), """
            const input = { files: [{ name: 'a.txt', size: 1, type: 'text/plain' }], value: 'a.txt' };
            c.handleFileSelect({ target: input });
            console.log(c.files.length, input.value);
            """));
        // FormData and XMLHttpRequest are stubbed: send sets status 200 and calls onload at once,
        // so uploadFiles resolves, and every setRequestHeader call is recorded in headers.
        Assert.Equal("{\"X-Token\":\"t1\"}", Node(await Upload(new FileUploadTagHelper { UploadUrl = "/upload", UploadHeaders = """{"X-Token":"t1"}""" }), """
            const headers = {};
            globalThis.FormData = class { append() {} };
            globalThis.XMLHttpRequest = class {
                upload = { addEventListener() {} };
                open() {} setRequestHeader(name, value) { headers[name] = value; } send() { this.status = 200; this.onload(); }
            };
            c.files = [{ file: {}, uploaded: false }];
            c.uploadFiles().then(() => console.log(JSON.stringify(headers)));
            """));

        // The chart area has 24 px of padding on each side, which the drawing leaves out.
        var (chartContext, chart) = Element("lorvivio-chart");
        // A pie chart with one slice; the width check below needs only render to finish.
        await new ChartTagHelper { Type = "pie", LabelKey = "month", ValueKey = "visits", Data = """[{"month":"Jan","visits":3}]""" }.ProcessAsync(chartContext, chart);
        // 448 px of client width less 24 px on each side gives the expected width of 400.
        Assert.Equal("400", Node(chart.Attributes["x-data"].Value.ToString()!, """
            globalThis.getComputedStyle = () => ({ paddingLeft: '24px', paddingRight: '24px' });
            c.ready = true;
            c.$refs = { chartArea: { clientWidth: 448 } };
            c.render();
            console.log(c.svgContent.match(/width="(\d+)"/)[1]);
            """));

        // Twenty pages with the fifth shown put a gap marker on each side of it.
        var (gridContext, grid) = Element("lorvivio-data-grid");
        await new LorvivioDataGridTagHelper().ProcessAsync(gridContext, grid);
        // Matches both "(item, index) in pageRange" and "item in pageRange", and captures the :key
        // expression in group 4.
        var loop = Regex.Match(grid.Content.GetContent(), "x-for=\"(?:\\((\\w+), (\\w+)\\)|(\\w+)) in pageRange\" :key=\"([^\"]+)\"");
        // 200 rows at 10 per page is 20 pages; the key expression is rebuilt as an arrow function
        // over pageRange, and nine entries with nine distinct keys show that the two gap markers
        // do not share a key.
        Assert.Equal("9 9", Node(grid.Attributes["x-data"].Value.ToString()!, $$"""
            c.total = 200; c.pageSize = 10; c.page = 5;
            const keys = c.pageRange.map(({{loop.Groups[1].Value + loop.Groups[3].Value}}, {{(loop.Groups[2].Success ? loop.Groups[2].Value : "_")}}) => ({{loop.Groups[4].Value}}));
            console.log(keys.length, new Set(keys).size);
            """));
    }

    [Fact]
    public async Task An_upload_error_replaces_its_help_text()
    {
        var (context, output) = Element("lorvivio-file-upload");
        // Label, help text and error are all set, to check which of the last two is shown.
        await new FileUploadTagHelper { Label = "Photo", HelpText = "PNG only", ErrorMessage = "Too large" }.ProcessAsync(context, output);
        var html = output.Content.GetContent();
        Assert.Contains("Too large", html);
        Assert.DoesNotContain("PNG only", html);
    }
}
