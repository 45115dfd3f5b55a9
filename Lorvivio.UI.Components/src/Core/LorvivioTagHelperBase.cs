/*
 * Bases shared by the Lorvivio tag helpers: unique element ids, class merging, Alpine.js
 * attributes and the escaping used when markup and script are built as text. The form base adds
 * the model-bound field's id, name and display name from asp-for.
 */
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.TagHelpers;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace Lorvivio.UI.Core;

public abstract class LorvivioTagHelperBase : TagHelper
{
    /// <summary>
    /// An id for one rendering of a component, e.g. "chart-3f2a9c1d".
    /// </summary>
    protected static string GenerateUniqueId(string prefix) => $"{prefix}-{Guid.NewGuid():N}"[..(prefix.Length + 9)];

    /// <summary>
    /// The classes to write: empty entries dropped, each class once, in the order given.
    /// </summary>
    protected static string[] GetFinalClasses(params string[] classes) =>
        classes.SelectMany(c => (c ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)).Distinct().ToArray();

    /// <summary>
    /// Adds the classes to the element's class attribute, after the ones it already has.
    /// </summary>
    protected static void AddCssClasses(TagHelperOutput output, params string[] classes)
    {
        foreach (var cssClass in GetFinalClasses(classes))
        {
            output.AddClass(cssClass, HtmlEncoder.Default);
        }
    }

    /// <summary>
    /// Writes an Alpine.js directive, e.g. "data" as x-data.
    /// </summary>
    protected static void SetAlpineAttribute(TagHelperOutput output, string directive, string value) =>
        output.Attributes.SetAttribute($"x-{directive}", value);

    protected static string EscapeHtml(string? value) => HtmlEncoder.Default.Encode(value ?? "");

    protected static string EscapeHtmlAttribute(string? value) => HtmlEncoder.Default.Encode(value ?? "");

    /// <summary>
    /// Text safe inside a quoted JavaScript string, also where that script stands in HTML.
    /// </summary>
    protected static string EscapeJavaScriptString(string? value) => JavaScriptEncoder.Default.Encode(value ?? "");
}

public abstract class LorvivioFormTagHelperBase : LorvivioTagHelperBase
{
    [HtmlAttributeName("asp-for")]
    public ModelExpression? For { get; set; }

    [ViewContext]
    [HtmlAttributeNotBound]
    public ViewContext? ViewContext { get; set; }

    public string? CssClass { get; set; }

    public bool Required { get; set; }

    /// <summary>
    /// The field's name where no asp-for binds it.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// The bound field's full name (with the view's prefix), as the form posts it, else Name.
    /// </summary>
    protected string GetInputName() =>
        For is null ? Name ?? "" : ViewContext?.ViewData.TemplateInfo.GetFullHtmlFieldName(For.Name) ?? For.Name;

    protected string GetInputId() =>
        For is null ? GenerateUniqueId("field") : TagBuilder.CreateSanitizedId(GetInputName(), "_");

    protected string? GetDisplayName() => For?.Metadata.DisplayName ?? For?.Name;
}

public class ChartContext
{
    public string ChartId { get; set; } = string.Empty;
    public List<ChartSeries> Series { get; } = new();
}

public class ChartSeries
{
    public string Key { get; set; } = string.Empty;
    public string? Label { get; set; }
    public string Color { get; set; } = string.Empty;
}
