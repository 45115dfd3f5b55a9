/*
 * Lets each column element inside a data grid add a column description to a table context, then
 * render no markup of its own. The column finds that context in the tag helper context items under
 * the key typeof(LorvivioTableContext). The columns list therefore fills in the order the column
 * elements are processed. LorvivioTableContext holds that list together with grid-wide sorting,
 * selection and row-id settings. LorvivioTableColumn mirrors the column element's attributes,
 * except that badge variants are parsed from a JSON string into a dictionary. RadioGroupContext
 * carries a radio group's name, size, color and selected value.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Lorvivio.UI.Core;

namespace Lorvivio.UI.Components
{
    // ============ Data Grid Column Tag Helper ============

    [HtmlTargetElement("lorvivio-data-grid-col", ParentTag = "lorvivio-data-grid")]
    public class LorvivioDataGridColumnTagHelper : LorvivioTagHelperBase
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Type { get; set; } = "text";
        public string Align { get; set; } = "left";
        public bool Sortable { get; set; } = false;
        public bool Hidden { get; set; } = false;
        public string? Width { get; set; }
        public string? Href { get; set; }
        public string? HrefTarget { get; set; }
        public string? Currency { get; set; }
        public string? BadgeVariants { get; set; }

        public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
        {
            // Find parent table context
            if (!context.Items.TryGetValue(typeof(LorvivioTableContext), out var ctx) || ctx is not LorvivioTableContext tableContext)
            {
                // Without a table context stored under its type in context.Items there is no
                // columns list to append to, so the element throws instead.
                throw new InvalidOperationException("lorvivio-data-grid-col must be used within a lorvivio-data-grid");
            }

            var childContent = await output.GetChildContentAsync();

            // Parse badge variants if provided
            Dictionary<string, string>? badgeVars = null;
            if (!string.IsNullOrEmpty(BadgeVariants))
            {
                try
                {
                    // Expects a JSON object whose values are strings, for example
                    // {"active":"green"}, which gives one entry mapping active to green. Malformed
                    // JSON or non-string values throw, the empty catch swallows the error, and
                    // badgeVars stays null, so the column has no badge map.
                    badgeVars = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(BadgeVariants);
                }
                catch { }
            }

            // Label falls back to Key, so Key "price" with no label is shown as "price". Key
            // itself is not checked, so an empty key is stored as it is.
            tableContext.Columns.Add(new LorvivioTableColumn
            {
                Key = Key,
                Label = string.IsNullOrEmpty(Label) ? Key : Label,
                Type = Type,
                Align = Align,
                Sortable = Sortable,
                Hidden = Hidden,
                Width = Width,
                Href = Href,
                HrefTarget = HrefTarget,
                Currency = Currency,
                BadgeVariants = badgeVars
            });

            // The column is data only, so suppressing output keeps both its tag and its child
            // content out of the page.
            output.SuppressOutput();
        }
    }

    public class LorvivioTableContext
    {
        public List<LorvivioTableColumn> Columns { get; set; } = new();
        public bool EnableSorting { get; set; }
        public bool EnableSelection { get; set; }
        /// <summary>
        /// Defaults to "id" when the grid sets nothing else.
        /// </summary>
        public string RowIdProperty { get; set; } = "id";
    }

    public class LorvivioTableColumn
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Type { get; set; } = "text";
        public string Align { get; set; } = "left";
        public bool Sortable { get; set; }
        public bool Hidden { get; set; }
        public string? Width { get; set; }
        public string? Href { get; set; }
        public string? HrefTarget { get; set; }
        public string? Currency { get; set; }
        public Dictionary<string, string>? BadgeVariants { get; set; }
    }

    // ============ Radio Group Context ============

    public class RadioGroupContext
    {
        public string GroupName { get; set; } = string.Empty;
        public string Size { get; set; } = "md";
        public string Color { get; set; } = "blue";
        public string SelectedValue { get; set; } = string.Empty;
    }
}
