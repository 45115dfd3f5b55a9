/*
 * Renders a chart card as a div whose Alpine.js state object carries the data, the settings and
 * all the drawing code, so the chart itself is built in the browser as an SVG string. ProcessAsync
 * shares a ChartContext through context.Items, runs the child content, then reads the series
 * collected in that context, resolves the data JSON and passes both to BuildAlpineData.
 * BuildChartHtml emits the fixed shell: the header, a chart area whose Alpine templates switch
 * between loading, error, empty and drawn states, and then the tooltip, legend, footer and
 * animation keyframes. In the browser, init fetches from ApiUrl when one is given, then render
 * chooses a routine by chart type and stores the SVG markup it returns in svgContent, redrawing
 * when the area is resized.
 */
using Microsoft.AspNetCore.Razor.TagHelpers;
using Lorvivio.UI.Core;
using Lorvivio.UI.Extensions;

namespace Lorvivio.UI.Components;

/// <summary>
/// Tag helper for rendering charts with Tailwind + Alpine.js (bar, line, area, pie, donut, radar)
/// </summary>
[HtmlTargetElement("lorvivio-chart")]
public class ChartTagHelper : LorvivioTagHelperBase
{
    /// <summary>Optional card title displayed above the chart</summary>
    public string? Title { get; set; }

    /// <summary>Optional description text below the title</summary>
    public string? Description { get; set; }

    /// <summary>API endpoint URL to fetch chart data from (JSON array)</summary>
    public string? ApiUrl { get; set; }

    /// <summary>
    /// Inline data as JSON string (array of objects).
    /// E.g. data='[{"month":"Jan","visits":120},{"month":"Feb","visits":200}]'
    /// </summary>
    public string? Data { get; set; }

    /// <summary>
    /// C# collection of objects to serialize as chart data.
    /// Objects are serialized to camelCase JSON keys automatically.
    /// E.g. items="@Model.MonthlyStats" with xAxis="month" and series='[{"key":"visits","label":"Page Visits"}]'
    /// </summary>
    public System.Collections.IEnumerable? Items { get; set; }

    /// <summary>
    /// Chart type: bar, line, area, pie, donut, or radar.
    /// Determines the visualization style rendered.
    /// </summary>
    public string Type { get; set; } = "bar";

    /// <summary>
    /// Height of the chart canvas in pixels. Default is 300.
    /// </summary>
    public int Height { get; set; } = 300;

    /// <summary>
    /// X-axis data key — the property name in each data object used for the category axis.
    /// E.g. xAxis="month" to plot months along the bottom.
    /// </summary>
    public string? XAxis { get; set; }

    /// <summary>
    /// Whether to display the background grid lines. Default is true.
    /// </summary>
    public bool ShowGrid { get; set; } = true;

    /// <summary>
    /// Whether to display the chart legend. Default is true.
    /// </summary>
    public bool ShowLegend { get; set; } = true;

    /// <summary>
    /// Whether to display tooltips on hover. Default is true.
    /// </summary>
    public bool ShowTooltip { get; set; } = true;

    /// <summary>
    /// Whether to display value labels on bars, points, and slices. Default is false.
    /// </summary>
    public bool ShowValues { get; set; } = false;

    /// <summary>
    /// Whether to animate the chart on initial render. Default is true.
    /// </summary>
    public bool Animated { get; set; } = true;

    /// <summary>
    /// For pie/donut charts: label data key.
    /// E.g. labelKey="browser" for { browser: "Chrome", visitors: 4200 }
    /// </summary>
    public string? LabelKey { get; set; }

    /// <summary>
    /// For pie/donut charts: value data key.
    /// E.g. valueKey="visitors" for { browser: "Chrome", visitors: 4200 }
    /// </summary>
    public string? ValueKey { get; set; }

    /// <summary>Additional CSS classes</summary>
    public string? CssClass { get; set; }
    
    /// <summary>Optional footer text displayed below the chart</summary>
    public string? FooterText { get; set; }

    /// <summary>
    /// The steps run in a fixed order: share the context, run the children, then build the state
    /// and the markup from whatever the children left in that context. The HTML from BuildChartHtml
    /// becomes the whole content of the element.
    /// </summary>
    public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
    {
        // Each chart instance gets its own context; its ChartId is later used as a prefix for the
        // area chart's gradient ids, so two charts on one page produce different SVG ids.
        var chartContext = new ChartContext
        {
            ChartId = GenerateUniqueId("chart")
        };

        // The context is stored under its own type before GetChildContentAsync, so tag helpers
        // that run inside this element during that call can reach this same instance. Series is
        // read only after that call returns, so anything added to it later is ignored.
        context.Items[typeof(ChartContext)] = chartContext;

        // Process child content (any <chart-series> tags)
        await output.GetChildContentAsync();

        // The custom element is replaced by a plain div, and the explicit start and end tags keep
        // the nested templates inside a closed element even when the tag was written self-closing.
        output.TagName = "div";
        output.TagMode = TagMode.StartTagAndEndTag;

        // Resolve data JSON — priority: Data > Items > empty
        var dataJson = ResolveDataJson(chartContext);

        // Build Alpine data
        var alpineData = BuildAlpineData(chartContext, dataJson);

        // The whole state object, methods included, is attached as one attribute value through the
        // base helper. Its properties (loading, error, rawData, svgContent, tooltip, legendItems
        // and the show flags) are what the templates built by BuildChartHtml bind to.
        SetAlpineAttribute(output, "data", alpineData);

        // Card classes
        var baseClasses = new[] { "bg-white", "rounded-2xl", "shadow-sm", "border", "border-slate-200/60" };
        // The card's base classes go through GetFinalClasses and AddCssClasses first. CssClass is
        // handled separately below, so it never replaces this list.
        var classes = GetFinalClasses(baseClasses);
        AddCssClasses(output, classes);

        if (!string.IsNullOrEmpty(CssClass))
        {
            // The user's CssClass is appended to the existing class value rather than overwriting
            // it, so the card styling stays in place.
            output.Attributes.AppendInClassValue(CssClass);
        }

        // Build chart HTML
        var innerHtml = BuildChartHtml(chartContext);
        // SetHtmlContent sets the generated markup as the element's content. The child markup
        // returned by GetChildContentAsync above is not written out; only what the children stored
        // in the context has an effect.
        output.Content.SetHtmlContent(innerHtml);
    }

    /// <summary>
    /// Returns the JSON text that becomes rawData. A non-empty Data wins, then Items, then an empty
    /// array that leads to the "No data available" state. When ApiUrl is set, BuildAlpineData
    /// ignores whatever this returns.
    /// </summary>
    private string ResolveDataJson(ChartContext chartContext)
    {
        // Priority: explicit Data > Items > empty array
        if (!string.IsNullOrEmpty(Data))
        {
            // Returned exactly as written; it is not parsed or checked here, so it must already be
            // a JSON array text, because it is inserted into the state object as code.
            return Data;
        }

        // A string also implements IEnumerable (over its chars). This type check keeps a string
        // passed to Items from being charted character by character; such a value falls through to
        // the empty array.
        if (Items is not null && Items.GetType() != typeof(string))
        {
            // Each item becomes a string-keyed dictionary, so each JSON row carries exactly the
            // key names produced by ToCamelCase, whatever the runtime type of the item.
            var list = new List<object>();
            foreach (var item in Items)
            {
                // Null elements are skipped, so the array can be shorter than the collection: [a,
                // null, b] gives two rows.
                if (item is not null)
                {
                    // Serialize each item with camelCase property names
                    var dict = new Dictionary<string, object?>();
                    // Each public property is read by reflection; fields and indexers are not
                    // copied into the row.
                    foreach (var prop in item.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
                    {
                        // A property named MonthlyVisits becomes the key monthlyVisits, so xAxis,
                        // the series keys, labelKey and valueKey must use the camel-cased names.
                        // If two property names map to the same key, the later one overwrites the
                        // earlier.
                        dict[ToCamelCase(prop.Name)] = prop.GetValue(item);
                    }
                    // Rows keep the order in which Items enumerates them. That order becomes the
                    // order of the x-axis categories, the pie slices and the radar axes.
                    list.Add(dict);
                }
            }
            // The top-level keys are already camel-cased by hand. System.Text.Json applies
            // PropertyNamingPolicy to object properties, not to dictionary keys, so here it only
            // affects the property names of nested objects held in the values.
            return System.Text.Json.JsonSerializer.Serialize(list, new System.Text.Json.JsonSerializerOptions
            {
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
            });
        }

        // Reached when Data is empty and Items is either null or a string.
        return "[]";
    }

    /// <summary>
    /// Used only for the property names taken from Items. It lowers just the first character and
    /// leaves the rest as it is.
    /// </summary>
    private static string ToCamelCase(string name)
    {
        if (string.IsNullOrEmpty(name)) return name;
        // "Month" becomes "month", "X" becomes "x", and "URL" becomes "uRL", because only index 0
        // changes.
        return char.ToLowerInvariant(name[0]) + name.Substring(1);
    }

    /// <summary>
    /// Returns the Alpine state as JavaScript source: settings, runtime state, color tables and
    /// browser methods. dataJson and the series array are added as raw values without escaping
    /// here, so both must be valid JavaScript. The pie and donut routine takes labels from labelKey
    /// or else xAxis, and values from valueKey or else the first series key; it draws nothing when
    /// either key is missing or the total is 0. Slices start at 12 o'clock: values 3 and 1 give 75%
    /// and 25%, and the first arc spans 270°, more than π, so its large-arc flag is 1.
    /// </summary>
    private string BuildAlpineData(ChartContext chartContext, string dataJson)
    {
        // Each series becomes an object literal built from single-quoted strings, which is why
        // every value is escaped. A missing Label falls back to Key, so key "visits" with no label
        // shows as "visits". Bar, line and area draw every series in this order. Radar plots only
        // valueKey or the first series, in that series' color. Pie and donut take series colors by
        // slice index, and slices past the last series cycle through colorOrder. An unknown or
        // empty color name falls back to indigo.
        var seriesJson = string.Join(",", chartContext.Series.Select(s =>
            $"{{key:'{EscapeJavaScriptString(s.Key)}',label:'{EscapeJavaScriptString(s.Label ?? s.Key)}',color:'{EscapeJavaScriptString(s.Color)}'}}"));

        // When ApiUrl is set, rawData starts empty and loading starts true, and init awaits
        // fetchData before the first render. fetchData keeps only an array response; on a network
        // error or a non-OK status it stores the message in error and empties rawData. After
        // $nextTick, ready is set and render runs; render does nothing while the chart is not
        // ready, still loading, failed or empty. A ResizeObserver re-renders 100 ms after the last
        // resize, because each render reads the content width (400 when it is 0) and rebuilds the
        // whole SVG. chartType is lowercased here, and any unknown type draws bars.
        var builder = new AlpineDataBuilder()
            .AddStringProperty("chartId", chartContext.ChartId)
            .AddStringProperty("chartType", Type.ToLower())
            .AddRawProperty("rawData", !string.IsNullOrEmpty(ApiUrl) ? "[]" : dataJson)
            .AddRawProperty("series", $"[{seriesJson}]")
            .AddStringProperty("xAxis", XAxis ?? "")
            .AddStringProperty("labelKey", LabelKey ?? "")
            .AddStringProperty("valueKey", ValueKey ?? "")
            .AddProperty("chartHeight", Height)
            .AddBooleanProperty("showGrid", ShowGrid)
            .AddBooleanProperty("showLegend", ShowLegend)
            .AddBooleanProperty("showTooltip", ShowTooltip)
            .AddBooleanProperty("showValues", ShowValues)
            .AddBooleanProperty("animated", Animated)
            .AddBooleanProperty("loading", !string.IsNullOrEmpty(ApiUrl))
            .AddRawProperty("error", "null")
            .AddStringProperty("apiUrl", ApiUrl ?? "")
            .AddRawProperty("tooltip", "null")
            .AddRawProperty("svgContent", "''")
            .AddBooleanProperty("ready", false);

        // Color map
        builder.AddRawProperty("colors", @"{
            indigo: {fill:'#6366f1',light:'#818cf8',bg:'rgba(99,102,241,0.15)'},
            emerald: {fill:'#10b981',light:'#34d399',bg:'rgba(16,185,129,0.15)'},
            violet: {fill:'#8b5cf6',light:'#a78bfa',bg:'rgba(139,92,246,0.15)'},
            amber: {fill:'#f59e0b',light:'#fbbf24',bg:'rgba(245,158,11,0.15)'},
            blue: {fill:'#3b82f6',light:'#60a5fa',bg:'rgba(59,130,246,0.15)'},
            red: {fill:'#ef4444',light:'#f87171',bg:'rgba(239,68,68,0.15)'},
            pink: {fill:'#ec4899',light:'#f472b6',bg:'rgba(236,72,153,0.15)'},
            cyan: {fill:'#06b6d4',light:'#22d3ee',bg:'rgba(6,182,212,0.15)'},
            slate: {fill:'#64748b',light:'#94a3b8',bg:'rgba(100,116,139,0.15)'}
        }");

        // Color fallback order
        builder.AddRawProperty("colorOrder", "['indigo','emerald','violet','amber','blue','red','pink','cyan','slate']");

        // Init method
        builder.AddMethod(@"async init() {
            if (this.apiUrl) {
                await this.fetchData();
            }
            this.$nextTick(() => {
                this.ready = true;
                this.render();
                const el = this.$refs.chartArea;
                if (el && typeof ResizeObserver !== 'undefined') {
                    let resizeTimer;
                    this._resizeObserver = new ResizeObserver(() => {
                        clearTimeout(resizeTimer);
                        resizeTimer = setTimeout(() => this.render(), 100);
                    });
                    this._resizeObserver.observe(el);
                }
            });
        }");

        // Fetch data method
        builder.AddMethod(@"async fetchData() {
            this.loading = true;
            this.error = null;
            try {
                const response = await fetch(this.apiUrl);
                if (!response.ok) throw new Error(`HTTP ${response.status}`);
                const data = await response.json();
                this.rawData = Array.isArray(data) ? data : [];
            } catch (e) {
                console.error('Chart fetch error:', e);
                this.error = e.message;
                this.rawData = [];
            } finally {
                this.loading = false;
            }
        }");

        // Get color helper
        builder.AddMethod(@"getColor(name) {
            return this.colors[name] || this.colors.indigo;
        }");

        // SVG render
        builder.AddMethod(@"render() {
            if (!this.ready || this.loading || this.error || !this.rawData.length) return;
            const el = this.$refs.chartArea;
            if (!el) return;
            const style = getComputedStyle(el);
            const w = Math.max(0, el.clientWidth - parseFloat(style.paddingLeft) - parseFloat(style.paddingRight)) || 400;
            const h = this.chartHeight;
            switch(this.chartType) {
                case 'bar': this.svgContent = this.renderBar(w, h); break;
                case 'line': this.svgContent = this.renderLine(w, h); break;
                case 'area': this.svgContent = this.renderArea(w, h); break;
                case 'pie': this.svgContent = this.renderPie(w, h, false); break;
                case 'donut': this.svgContent = this.renderPie(w, h, true); break;
                case 'radar': this.svgContent = this.renderRadar(w, h); break;
                default: this.svgContent = this.renderBar(w, h);
            }
        }");

        // Bar chart
        builder.AddMethod(@"renderBar(w, h) {
            const pad = {top:20, right:20, bottom:40, left:50};
            const cw = w - pad.left - pad.right;
            const ch = h - pad.top - pad.bottom;
            const data = this.rawData;
            const xKey = this.xAxis;
            const srs = this.series;
            if (!data.length || !srs.length) return '';
            const vals = data.flatMap(d => srs.map(s => Number(d[s.key]) || 0));
            const maxVal = Math.max(...vals, 1);
            const nGroups = data.length;
            const nBars = srs.length;
            const groupW = cw / nGroups;
            const barGap = 4;
            const barW = Math.max(4, (groupW - (nBars + 1) * barGap) / nBars);
            let svg = `<svg xmlns=""http://www.w3.org/2000/svg"" width=""${w}"" height=""${h}"" class=""overflow-visible"">`;
            // grid
            if (this.showGrid) {
                const steps = 5;
                for (let i = 0; i <= steps; i++) {
                    const y = pad.top + ch - (i / steps) * ch;
                    const v = ((maxVal * i) / steps);
                    svg += `<line x1=""${pad.left}"" y1=""${y}"" x2=""${w - pad.right}"" y2=""${y}"" stroke=""#e2e8f0"" stroke-dasharray=""4,4""/>`;
                    svg += `<text x=""${pad.left - 8}"" y=""${y + 4}"" text-anchor=""end"" class=""fill-slate-400"" style=""font-size:11px"">${this.fmtNum(v)}</text>`;
                }
            }
            // bars
            data.forEach((d, gi) => {
                const gx = pad.left + gi * groupW;
                srs.forEach((s, si) => {
                    const val = Number(d[s.key]) || 0;
                    const barH = (val / maxVal) * ch;
                    const bx = gx + barGap + si * (barW + barGap);
                    const by = pad.top + ch - barH;
                    const c = this.getColor(s.color);
                    const animStyle = this.animated ? `style=""transform-box:fill-box;transform-origin:bottom;animation:lorvivioBarGrow 0.6s ease-out ${gi * 0.05}s both""` : '';
                    svg += `<rect x=""${bx}"" y=""${by}"" width=""${barW}"" height=""${barH}"" rx=""4"" fill=""${c.fill}"" opacity=""0.85"" ${animStyle}`;
                    svg += ` onmouseenter=""this.style.opacity=1"" onmouseleave=""this.style.opacity=0.85""`;
                    svg += ` data-tooltip-label=""${this.escAttr(d[xKey])}"" data-tooltip-value=""${this.escAttr(s.label)}: ${this.fmtNum(val)}"" data-series-color=""${c.fill}""`;
                    svg += `/>`;
                    if (this.showValues) {
                        svg += `<text x=""${bx + barW / 2}"" y=""${by - 6}"" text-anchor=""middle"" class=""fill-slate-600"" style=""font-size:10px"">${this.fmtNum(val)}</text>`;
                    }
                });
                // x-axis label
                svg += `<text x=""${gx + groupW / 2}"" y=""${h - pad.bottom + 20}"" text-anchor=""middle"" class=""fill-slate-500"" style=""font-size:11px"">${this.escSvg(d[xKey])}</text>`;
            });
            svg += '</svg>';
            return svg;
        }");

        // Line chart
        builder.AddMethod(@"renderLine(w, h) {
            const pad = {top:20, right:20, bottom:40, left:50};
            const cw = w - pad.left - pad.right;
            const ch = h - pad.top - pad.bottom;
            const data = this.rawData;
            const xKey = this.xAxis;
            const srs = this.series;
            if (!data.length || !srs.length) return '';
            const vals = data.flatMap(d => srs.map(s => Number(d[s.key]) || 0));
            const maxVal = Math.max(...vals, 1);
            let svg = `<svg xmlns=""http://www.w3.org/2000/svg"" width=""${w}"" height=""${h}"" class=""overflow-visible"">`;
            // grid
            if (this.showGrid) {
                const steps = 5;
                for (let i = 0; i <= steps; i++) {
                    const y = pad.top + ch - (i / steps) * ch;
                    const v = ((maxVal * i) / steps);
                    svg += `<line x1=""${pad.left}"" y1=""${y}"" x2=""${w - pad.right}"" y2=""${y}"" stroke=""#e2e8f0"" stroke-dasharray=""4,4""/>`;
                    svg += `<text x=""${pad.left - 8}"" y=""${y + 4}"" text-anchor=""end"" class=""fill-slate-400"" style=""font-size:11px"">${this.fmtNum(v)}</text>`;
                }
            }
            // x-axis labels
            data.forEach((d, i) => {
                const x = pad.left + (i / (data.length - 1 || 1)) * cw;
                svg += `<text x=""${x}"" y=""${h - pad.bottom + 20}"" text-anchor=""middle"" class=""fill-slate-500"" style=""font-size:11px"">${this.escSvg(d[xKey])}</text>`;
            });
            // lines
            srs.forEach(s => {
                const c = this.getColor(s.color);
                const pts = data.map((d, i) => {
                    const x = pad.left + (i / (data.length - 1 || 1)) * cw;
                    const val = Number(d[s.key]) || 0;
                    const y = pad.top + ch - (val / maxVal) * ch;
                    return {x, y, val, label: d[xKey]};
                });
                const pathD = pts.map((p, i) => `${i === 0 ? 'M' : 'L'}${p.x},${p.y}`).join(' ');
                const totalLen = this.pathLength(pts);
                const animStyle = this.animated ? `stroke-dasharray=""${totalLen}"" stroke-dashoffset=""${totalLen}"" style=""animation:lorvivioLineIn 1s ease-out forwards""` : '';
                svg += `<path d=""${pathD}"" fill=""none"" stroke=""${c.fill}"" stroke-width=""2.5"" stroke-linecap=""round"" stroke-linejoin=""round"" ${animStyle}/>`;
                // dots
                pts.forEach((p, i) => {
                    svg += `<circle cx=""${p.x}"" cy=""${p.y}"" r=""4"" fill=""white"" stroke=""${c.fill}"" stroke-width=""2""`;
                    svg += ` data-tooltip-label=""${this.escAttr(p.label)}"" data-tooltip-value=""${this.escAttr(s.label)}: ${this.fmtNum(p.val)}"" data-series-color=""${c.fill}""`;
                    svg += ` class=""cursor-pointer"" onmouseenter=""this.setAttribute('r','6')"" onmouseleave=""this.setAttribute('r','4')""/>`;
                    if (this.showValues) {
                        svg += `<text x=""${p.x}"" y=""${p.y - 10}"" text-anchor=""middle"" class=""fill-slate-600"" style=""font-size:10px"">${this.fmtNum(p.val)}</text>`;
                    }
                });
            });
            svg += '</svg>';
            return svg;
        }");

        // Area chart
        builder.AddMethod(@"renderArea(w, h) {
            const pad = {top:20, right:20, bottom:40, left:50};
            const cw = w - pad.left - pad.right;
            const ch = h - pad.top - pad.bottom;
            const data = this.rawData;
            const xKey = this.xAxis;
            const srs = this.series;
            if (!data.length || !srs.length) return '';
            const vals = data.flatMap(d => srs.map(s => Number(d[s.key]) || 0));
            const maxVal = Math.max(...vals, 1);
            const uid = this.chartId;
            let svg = `<svg xmlns=""http://www.w3.org/2000/svg"" width=""${w}"" height=""${h}"" class=""overflow-visible""><defs>`;
            // gradients — scoped by chartId to avoid ID collisions across instances
            srs.forEach(s => {
                const c = this.getColor(s.color);
                svg += `<linearGradient id=""${uid}-grad-${this.escAttr(s.key)}"" x1=""0"" y1=""0"" x2=""0"" y2=""1"">`;
                svg += `<stop offset=""0%"" stop-color=""${c.fill}"" stop-opacity=""0.3""/>`;
                svg += `<stop offset=""100%"" stop-color=""${c.fill}"" stop-opacity=""0.02""/>`;
                svg += `</linearGradient>`;
            });
            svg += '</defs>';
            // grid
            if (this.showGrid) {
                const steps = 5;
                for (let i = 0; i <= steps; i++) {
                    const y = pad.top + ch - (i / steps) * ch;
                    const v = ((maxVal * i) / steps);
                    svg += `<line x1=""${pad.left}"" y1=""${y}"" x2=""${w - pad.right}"" y2=""${y}"" stroke=""#e2e8f0"" stroke-dasharray=""4,4""/>`;
                    svg += `<text x=""${pad.left - 8}"" y=""${y + 4}"" text-anchor=""end"" class=""fill-slate-400"" style=""font-size:11px"">${this.fmtNum(v)}</text>`;
                }
            }
            // x-axis labels
            data.forEach((d, i) => {
                const x = pad.left + (i / (data.length - 1 || 1)) * cw;
                svg += `<text x=""${x}"" y=""${h - pad.bottom + 20}"" text-anchor=""middle"" class=""fill-slate-500"" style=""font-size:11px"">${this.escSvg(d[xKey])}</text>`;
            });
            // areas + lines
            srs.forEach(s => {
                const c = this.getColor(s.color);
                const pts = data.map((d, i) => {
                    const x = pad.left + (i / (data.length - 1 || 1)) * cw;
                    const val = Number(d[s.key]) || 0;
                    const y = pad.top + ch - (val / maxVal) * ch;
                    return {x, y, val, label: d[xKey]};
                });
                // area fill
                const areaD = pts.map((p, i) => `${i === 0 ? 'M' : 'L'}${p.x},${p.y}`).join(' ')
                    + `L${pts[pts.length-1].x},${pad.top + ch} L${pts[0].x},${pad.top + ch} Z`;
                const animOpacity = this.animated ? 'style=""animation:lorvivioFadeIn 0.8s ease-out forwards""' : '';
                svg += `<path d=""${areaD}"" fill=""url(#${uid}-grad-${this.escAttr(s.key)})"" ${animOpacity}/>`;
                // line
                const lineD = pts.map((p, i) => `${i === 0 ? 'M' : 'L'}${p.x},${p.y}`).join(' ');
                svg += `<path d=""${lineD}"" fill=""none"" stroke=""${c.fill}"" stroke-width=""2.5"" stroke-linecap=""round"" stroke-linejoin=""round""/>`;
                // dots
                pts.forEach(p => {
                    svg += `<circle cx=""${p.x}"" cy=""${p.y}"" r=""4"" fill=""white"" stroke=""${c.fill}"" stroke-width=""2""`;
                    svg += ` data-tooltip-label=""${this.escAttr(p.label)}"" data-tooltip-value=""${this.escAttr(s.label)}: ${this.fmtNum(p.val)}"" data-series-color=""${c.fill}""`;
                    svg += ` class=""cursor-pointer"" onmouseenter=""this.setAttribute('r','6')"" onmouseleave=""this.setAttribute('r','4')""/>`;
                });
            });
            svg += '</svg>';
            return svg;
        }");

        // Pie/Donut chart
        builder.AddMethod(@"renderPie(w, h, isDonut) {
            const data = this.rawData;
            const lKey = this.labelKey || this.xAxis;
            const vKey = this.valueKey || (this.series.length ? this.series[0].key : '');
            if (!data.length || !lKey || !vKey) return '';
            const total = data.reduce((s, d) => s + (Number(d[vKey]) || 0), 0);
            if (total === 0) return '';
            const cx = w / 2;
            const cy = h / 2;
            const r = Math.min(cx, cy) - 30;
            const innerR = isDonut ? r * 0.6 : 0;
            let svg = `<svg xmlns=""http://www.w3.org/2000/svg"" width=""${w}"" height=""${h}"" class=""overflow-visible"">`;
            let startAngle = -Math.PI / 2;
            data.forEach((d, i) => {
                const val = Number(d[vKey]) || 0;
                const pct = val / total;
                const angle = pct * 2 * Math.PI;
                const endAngle = startAngle + angle;
                const colorName = this.series[i]?.color || this.colorOrder[i % this.colorOrder.length];
                const c = this.getColor(colorName);
                const animStyle = this.animated ? `style=""transform-origin:${cx}px ${cy}px;animation:lorvivioPieIn 0.6s ease-out ${i * 0.08}s both""` : '';
                const ttAttrs = ` data-tooltip-label=""${this.escAttr(d[lKey])}"" data-tooltip-value=""${this.fmtNum(val)} (${(pct * 100).toFixed(1)}%)"" data-series-color=""${c.fill}"" class=""cursor-pointer transition-opacity"" onmouseenter=""this.style.opacity=0.8"" onmouseleave=""this.style.opacity=1""`;
                // Full circle: SVG arc cannot draw from a point back to itself,
                // so use two semicircular arcs for slices >= 99.99%
                if (pct >= 0.9999) {
                    if (isDonut) {
                        const topOuter = `${cx},${cy - r}`;
                        const botOuter = `${cx},${cy + r}`;
                        const topInner = `${cx},${cy - innerR}`;
                        const botInner = `${cx},${cy + innerR}`;
                        svg += `<path d=""M${topOuter} A${r},${r} 0 1,1 ${botOuter} A${r},${r} 0 1,1 ${topOuter} Z M${topInner} A${innerR},${innerR} 0 1,0 ${botInner} A${innerR},${innerR} 0 1,0 ${topInner} Z"" fill=""${c.fill}"" fill-rule=""evenodd"" stroke=""white"" stroke-width=""2"" ${animStyle}${ttAttrs}/>`;
                    } else {
                        svg += `<circle cx=""${cx}"" cy=""${cy}"" r=""${r}"" fill=""${c.fill}"" stroke=""white"" stroke-width=""2"" ${animStyle}${ttAttrs}/>`;
                    }
                } else {
                    const largeArc = angle > Math.PI ? 1 : 0;
                    const x1 = cx + r * Math.cos(startAngle);
                    const y1 = cy + r * Math.sin(startAngle);
                    const x2 = cx + r * Math.cos(endAngle);
                    const y2 = cy + r * Math.sin(endAngle);
                    let pathD;
                    if (isDonut) {
                        const ix1 = cx + innerR * Math.cos(startAngle);
                        const iy1 = cy + innerR * Math.sin(startAngle);
                        const ix2 = cx + innerR * Math.cos(endAngle);
                        const iy2 = cy + innerR * Math.sin(endAngle);
                        pathD = `M${x1},${y1} A${r},${r} 0 ${largeArc},1 ${x2},${y2} L${ix2},${iy2} A${innerR},${innerR} 0 ${largeArc},0 ${ix1},${iy1} Z`;
                    } else {
                        pathD = `M${cx},${cy} L${x1},${y1} A${r},${r} 0 ${largeArc},1 ${x2},${y2} Z`;
                    }
                    svg += `<path d=""${pathD}"" fill=""${c.fill}"" stroke=""white"" stroke-width=""2"" ${animStyle}${ttAttrs}/>`;
                }
                // label
                if (this.showValues) {
                    const midAngle = startAngle + angle / 2;
                    const labelR = isDonut ? (r + innerR) / 2 : r * 0.65;
                    const lx = cx + labelR * Math.cos(midAngle);
                    const ly = cy + labelR * Math.sin(midAngle);
                    svg += `<text x=""${lx}"" y=""${ly}"" text-anchor=""middle"" dominant-baseline=""middle"" class=""fill-white font-medium"" style=""font-size:11px;pointer-events:none"">${(pct * 100).toFixed(0)}%</text>`;
                }
                startAngle = endAngle;
            });
            // donut center
            if (isDonut) {
                svg += `<text x=""${cx}"" y=""${cy - 8}"" text-anchor=""middle"" class=""fill-slate-900 font-bold"" style=""font-size:20px"">${this.fmtNum(total)}</text>`;
                svg += `<text x=""${cx}"" y=""${cy + 12}"" text-anchor=""middle"" class=""fill-slate-400"" style=""font-size:12px"">Total</text>`;
            }
            svg += '</svg>';
            return svg;
        }");

        // Radar chart
        builder.AddMethod(@"renderRadar(w, h) {
            const data = this.rawData;
            const lKey = this.labelKey || this.xAxis;
            const vKey = this.valueKey || (this.series.length ? this.series[0].key : '');
            if (!data.length || !lKey || !vKey) return '';
            const cx = w / 2;
            const cy = h / 2;
            const r = Math.min(cx, cy) - 40;
            const n = data.length;
            const maxVal = Math.max(...data.map(d => Number(d[vKey]) || 0), 1);
            let svg = `<svg xmlns=""http://www.w3.org/2000/svg"" width=""${w}"" height=""${h}"" class=""overflow-visible"">`;
            // grid rings
            const rings = 4;
            for (let ring = 1; ring <= rings; ring++) {
                const rr = (ring / rings) * r;
                const pts = [];
                for (let i = 0; i < n; i++) {
                    const angle = (2 * Math.PI * i) / n - Math.PI / 2;
                    pts.push(`${cx + rr * Math.cos(angle)},${cy + rr * Math.sin(angle)}`);
                }
                svg += `<polygon points=""${pts.join(' ')}"" fill=""none"" stroke=""#e2e8f0"" stroke-width=""1""/>`;
            }
            // axes
            for (let i = 0; i < n; i++) {
                const angle = (2 * Math.PI * i) / n - Math.PI / 2;
                const x2 = cx + r * Math.cos(angle);
                const y2 = cy + r * Math.sin(angle);
                svg += `<line x1=""${cx}"" y1=""${cy}"" x2=""${x2}"" y2=""${y2}"" stroke=""#e2e8f0"" stroke-width=""1""/>`;
                // labels
                const lx = cx + (r + 18) * Math.cos(angle);
                const ly = cy + (r + 18) * Math.sin(angle);
                const anchor = Math.abs(Math.cos(angle)) < 0.1 ? 'middle' : Math.cos(angle) > 0 ? 'start' : 'end';
                svg += `<text x=""${lx}"" y=""${ly}"" text-anchor=""${anchor}"" dominant-baseline=""middle"" class=""fill-slate-500"" style=""font-size:11px"">${this.escSvg(data[i][lKey])}</text>`;
            }
            // data polygon
            const colorName = this.series[0]?.color || 'indigo';
            const c = this.getColor(colorName);
            const dataPts = data.map((d, i) => {
                const val = Number(d[vKey]) || 0;
                const ratio = val / maxVal;
                const angle = (2 * Math.PI * i) / n - Math.PI / 2;
                return {
                    x: cx + r * ratio * Math.cos(angle),
                    y: cy + r * ratio * Math.sin(angle),
                    val,
                    label: d[lKey]
                };
            });
            const polyPts = dataPts.map(p => `${p.x},${p.y}`).join(' ');
            const animStyle = this.animated ? 'style=""animation:lorvivioFadeIn 0.6s ease-out forwards""' : '';
            svg += `<polygon points=""${polyPts}"" fill=""${c.bg}"" stroke=""${c.fill}"" stroke-width=""2"" ${animStyle}/>`;
            // dots
            dataPts.forEach(p => {
                svg += `<circle cx=""${p.x}"" cy=""${p.y}"" r=""4"" fill=""white"" stroke=""${c.fill}"" stroke-width=""2""`;
                svg += ` data-tooltip-label=""${this.escAttr(p.label)}"" data-tooltip-value=""${this.fmtNum(p.val)}"" data-series-color=""${c.fill}""`;
                svg += ` class=""cursor-pointer"" onmouseenter=""this.setAttribute('r','6')"" onmouseleave=""this.setAttribute('r','4')""/>`;
            });
            svg += '</svg>';
            return svg;
        }");

        // Number formatting
        builder.AddMethod(@"fmtNum(n) { if (n === null || n === undefined) return ''; const num = Number(n); if (isNaN(num)) return String(n); if (num >= 1000000) return (num/1000000).toFixed(1) + 'M'; if (num >= 1000) return (num/1000).toFixed(1) + 'K'; return num % 1 === 0 ? num.toString() : num.toFixed(1); }");

        // SVG escape
        builder.AddMethod(@"escSvg(s) { if (!s) return ''; return String(s).replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;'); }");

        // Attribute escape (for data-tooltip-* attributes)
        builder.AddMethod(@"escAttr(s) { if (!s) return ''; return String(s).replace(/&/g,'&amp;').replace(/""/g,'&quot;').replace(/'/g,'&#39;'); }");

        // Path length for line draw animation
        builder.AddMethod(@"pathLength(pts) {
            let len = 0;
            for (let i = 1; i < pts.length; i++) {
                len += Math.sqrt(Math.pow(pts[i].x - pts[i-1].x, 2) + Math.pow(pts[i].y - pts[i-1].y, 2));
            }
            return Math.ceil(len);
        }");

        // Legend items — per-type getter that swaps labels and colors based on chart mode
        builder.AddMethod(@"get legendItems() {
            const t = this.chartType;
            if (t === 'pie' || t === 'donut') {
                const lKey = this.labelKey || this.xAxis;
                return this.rawData.map((d, i) => {
                    const colorName = this.series[i]?.color || this.colorOrder[i % this.colorOrder.length];
                    return { label: d[lKey], color: this.getColor(colorName).fill };
                });
            }
            if (t === 'radar') {
                const colorName = this.series[0]?.color || 'indigo';
                return [{ label: this.series[0]?.label || this.valueKey, color: this.getColor(colorName).fill }];
            }
            return this.series.map(s => ({
                label: s.label,
                color: this.getColor(s.color).fill
            }));
        }");

        // Bar, line and area share one plot box, padded 20, 20, 40 and 50 on the top, right,
        // bottom and left. Its scale tops out at the largest value but never below 1, and it has a
        // five-step grid. With w=500 and h=300 the box is 430 by 240; a maximum of 200 labels the
        // grid 0, 40, 80, 120, 160, 200. Five rows with two series give bars 37 wide, (86 -
        // 3×4)/2. Line points sit at i/(n-1) of the width, so a single row sits at the left edge.
        // Non-numeric values count as 0, and fmtNum shows 1500 as 1.5K and 12.34 as 12.3.
        return builder.Build();
    }

    /// <summary>
    /// Builds the fixed card markup that Alpine brings to life: an optional header, then the
    /// chartArea container with four mutually exclusive templates driven by loading, error and
    /// rawData.length, then the tooltip, legend, footer and the keyframes used by the renderers'
    /// animations. In these interpolated strings {{ and }} come out as single braces in the Alpine
    /// expressions.
    /// </summary>
    private string BuildChartHtml(ChartContext chartContext)
    {
        // The spinner is shown only while loading is true, which happens only while an ApiUrl
        // fetch is pending.
        var loadingHtml = $@"<svg class=""animate-spin h-8 w-8 text-indigo-500"" xmlns=""http://www.w3.org/2000/svg"" fill=""none"" viewBox=""0 0 24 24"">
            <circle class=""opacity-25"" cx=""12"" cy=""12"" r=""10"" stroke=""currentColor"" stroke-width=""4""></circle>
            <path class=""opacity-75"" fill=""currentColor"" d=""M4 12a8 8 0 018-8V0C5.373 0 0 5.373 0 12h4zm2 5.291A7.962 7.962 0 014 12H0c0 3.042 1.135 5.824 3 7.938l3-2.647z""></path>
        </svg>";

        var headerHtml = "";
        // The header block is emitted when Title or Description has text; either one alone still
        // produces the bordered block with just that line.
        if (!string.IsNullOrEmpty(Title) || !string.IsNullOrEmpty(Description))
        {
            // Title and Description become static HTML rather than Alpine-bound text, so each one
            // passes through EscapeHtml before it is inserted.
            headerHtml = $@"
                <div class=""px-6 py-5 border-b border-slate-100"">
                    {(!string.IsNullOrEmpty(Title) ? "<h3 class=\"text-lg font-semibold text-slate-900\">" + EscapeHtml(Title) + "</h3>" : "")}
                    {(!string.IsNullOrEmpty(Description) ? "<p class=\"mt-1 text-sm text-slate-500\">" + EscapeHtml(Description) + "</p>" : "")}
                </div>";
        }

        // With ShowLegend false, no legend markup exists at all. When it is true, x-if still hides
        // the legend while legendItems is empty. legendItems is a getter, so after a fetch it is
        // recomputed from rawData and series: one entry per row for pie and donut, a single entry
        // for radar, and one per series otherwise.
        var legendHtml = ShowLegend ? $@"
                <template x-if=""showLegend && legendItems.length > 0"">
                    <div class=""px-6 pb-4 flex flex-wrap gap-4"">
                        <template x-for=""(item, i) in legendItems"" :key=""i"">
                            <div class=""flex items-center gap-2"">
                                <span class=""w-3 h-3 rounded-full"" :style=""`background-color:${{item.color}}`""></span>
                                <span class=""text-sm text-slate-600"" x-text=""item.label""></span>
                            </div>
                        </template>
                    </div>
                </template>" : "";

        var footerHtml = "";
        // The footer is emitted only for a non-empty FooterText, which is escaped like the header
        // texts.
        if (!string.IsNullOrEmpty(FooterText))
        {
            footerHtml = $@"
                <div class=""px-6 py-3 border-t border-slate-100"">
                    <p class=""text-sm text-slate-500"">{EscapeHtml(FooterText)}</p>
                </div>";
        }

        // Centralized tooltip — rendered once outside the chart container
        var tooltipHtml = ShowTooltip ? $@"
                <div x-show=""tooltip"" x-cloak
                     class=""fixed z-[9999] pointer-events-none bg-slate-800 text-white text-xs rounded-lg px-3 py-2 shadow-lg""
                     :style=""tooltip ? `left:${{tooltip.fx}}px;top:${{tooltip.fy}}px` : ''"">
                    <div class=""font-medium"" x-text=""tooltip?.label""></div>
                    <template x-for=""(item, i) in tooltip?.items || []"" :key=""i"">
                        <div class=""flex items-center gap-1.5 mt-0.5"">
                            <span class=""w-2 h-2 rounded-full"" :style=""`background-color:${{item.color}}`""></span>
                            <span x-text=""item.text""></span>
                        </div>
                    </template>
                </div>" : "";

        // The mousemove handler sets a tooltip only when the element under the pointer carries
        // data-tooltip-label, which the renderers put on bars, dots and slices. The fixed-position
        // box is placed 12 px right of and 8 px above the pointer's viewport position. Leaving the
        // container clears it, and so does a mouseout onto an element that lacks the attribute.
        // The label and value come from attributes written through escAttr, which returns '' for
        // any falsy input, so a category of 0 shows as blank. The loading, error and empty states
        // take Height as an inline height, so they fill the space the chart will use.
        return $@"
            {headerHtml}
            <div class=""px-6 pt-4 pb-2 relative"" x-ref=""chartArea""
                 @mousemove=""if(showTooltip && $event.target.dataset.tooltipLabel) {{
                     tooltip = {{
                         x: $event.clientX - $refs.chartArea.getBoundingClientRect().left,
                         y: $event.clientY - $refs.chartArea.getBoundingClientRect().top,
                         fx: $event.clientX + 12,
                         fy: $event.clientY - 8,
                         label: $event.target.dataset.tooltipLabel,
                         items: [{{ text: $event.target.dataset.tooltipValue, color: $event.target.dataset.seriesColor }}]
                     }};
                 }}""
                 @mouseleave=""tooltip = null""
                 @mouseout=""if(!$event.relatedTarget?.dataset?.tooltipLabel) tooltip = null"">
                <!-- Loading -->
                <template x-if=""loading"">
                    <div class=""flex items-center justify-center"" style=""height:{Height}px"">
                        {loadingHtml}
                    </div>
                </template>
                <!-- Error -->
                <template x-if=""!loading && error"">
                    <div class=""flex items-center justify-center text-red-500 text-sm"" style=""height:{Height}px"">
                        <div class=""text-center"">
                            <svg class=""mx-auto h-8 w-8 text-red-400 mb-2"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24"">
                                <path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M12 9v2m0 4h.01m-6.938 4h13.856c1.54 0 2.502-1.667 1.732-2.5L13.732 4c-.77-.833-1.964-.833-2.732 0L4.082 16.5c-.77.833.192 2.5 1.732 2.5z""/>
                            </svg>
                            <span x-text=""error""></span>
                        </div>
                    </div>
                </template>
                <!-- Empty -->
                <template x-if=""!loading && !error && rawData.length === 0"">
                    <div class=""flex items-center justify-center text-slate-400 text-sm"" style=""height:{Height}px"">
                        No data available
                    </div>
                </template>
                <!-- Chart SVG -->
                <template x-if=""!loading && !error && rawData.length > 0"">
                    <div x-html=""svgContent""></div>
                </template>
            </div>
            {tooltipHtml}
            {legendHtml}
            {footerHtml}
            <style id=""lorvivio-chart-keyframes"">
                @keyframes lorvivioBarGrow {{ from {{ transform: scaleY(0); }} to {{ transform: scaleY(1); }} }}
                @keyframes lorvivioLineIn {{ to {{ stroke-dashoffset: 0; }} }}
                @keyframes lorvivioFadeIn {{ from {{ opacity: 0; }} to {{ opacity: 1; }} }}
                @keyframes lorvivioPieIn {{ from {{ opacity: 0; transform: scale(0.8); }} to {{ opacity: 1; transform: scale(1); }} }}
            </style>";
    }
}
