/*
 * Adds classes to an element's existing class attribute instead of replacing it.
 */
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Mvc.TagHelpers;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace Lorvivio.UI.Extensions;

/// <summary>
/// Extension on an attribute list: adds one or more classes to the list's class attribute, merging
/// with any classes already there rather than replacing them.
/// </summary>
public static class TagHelperAttributeListExtensions
{
    public static void AppendInClassValue(this TagHelperAttributeList attributes, string cssClass)
    {
        // Wraps the given list in a throwaway output so that the library's AddClass, which works
        // on an output's attributes, can do the merge; the output's content is never used.
        var output = new TagHelperOutput("div", attributes, (_, _) => Task.FromResult<TagHelperContent>(new DefaultTagHelperContent()));
        // Splits on spaces with empty entries dropped, so "btn  primary" adds two classes.
        foreach (var name in cssClass.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            output.AddClass(name, HtmlEncoder.Default);
    }
}
