/*
 * One series of the enclosing <lorvivio-chart>: it adds its key, label and color to the chart's
 * ChartContext, which the chart has shared before running its children, and renders nothing.
 */
using Microsoft.AspNetCore.Razor.TagHelpers;
using Lorvivio.UI.Core;

namespace Lorvivio.UI.Components;

[HtmlTargetElement("chart-series", ParentTag = "lorvivio-chart")]
public class ChartSeriesTagHelper : TagHelper
{
    /// <summary>Data key of the series' values in each data object</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Legend label; the chart shows the key when none is given</summary>
    public string? Label { get; set; }

    /// <summary>Color name, e.g. "indigo" or "emerald"</summary>
    public string Color { get; set; } = string.Empty;

    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        ((ChartContext)context.Items[typeof(ChartContext)]).Series.Add(new ChartSeries { Key = Key, Label = Label, Color = Color });
        output.SuppressOutput();
    }
}
