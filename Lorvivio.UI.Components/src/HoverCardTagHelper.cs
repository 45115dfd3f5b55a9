/*
 * Renders an inline wrapper that holds a trigger span and an absolutely placed card, and Alpine.js
 * state decides when the card shows. The trigger and the card both call the same showCard and
 * hideCard methods, and those share one cardTimer. Moving the pointer from the trigger onto the
 * card therefore cancels the pending hide before it fires. GetPositionClasses supplies matching
 * placement and arrow classes for the chosen side.
 */
using Microsoft.AspNetCore.Razor.TagHelpers;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lorvivio.UI.Core;

namespace Lorvivio.UI.Components;

/// <summary>
/// Creates hover cards and popovers with rich content
/// Usage: <lorvivio-hover-card trigger-text="Hover me">Content here</lorvivio-hover-card>
/// </summary>
[HtmlTargetElement("lorvivio-hover-card")]
public class HoverCardTagHelper : LorvivioTagHelperBase
{
    public string TriggerText { get; set; } = "Hover me";
    public string Position { get; set; } = "bottom";
    /// <summary>
    /// Milliseconds, written straight into the generated setTimeout calls: with 200 the card
    /// appears 200 ms after the pointer enters, and it never appears if the pointer leaves before
    /// then.
    /// </summary>
    public int ShowDelay { get; set; } = 200;
    public int HideDelay { get; set; } = 100;
    public string Width { get; set; } = "w-80";
    public bool ShowArrow { get; set; } = true;
    public string? Title { get; set; }
    public string? Subtitle { get; set; }
    public string? ImageUrl { get; set; }
    public string? ImageAlt { get; set; }
    public string? TriggerCssClass { get; set; }
    public string? CssClass { get; set; }

    public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
    {
        // The child markup is rendered first and later placed in the card body as HTML without
        // escaping, unlike the trigger text, title and subtitle, which go through EscapeHtml.
        var childContent = await output.GetChildContentAsync();

        output.TagName = "div";

        // Each method clears the shared timer before starting a new one, so only the latest enter
        // or leave takes effect; e.g. leaving the trigger starts a 100 ms hide, and entering the
        // card within that time replaces it with a show.
        var alpineData = new AlpineDataBuilder()
            .AddBooleanProperty("cardVisible", false)
            .AddProperty("cardTimer", "null")
            .AddMethod($"showCard() {{ clearTimeout(this.cardTimer); this.cardTimer = setTimeout(() => {{ this.cardVisible = true; }}, {ShowDelay}); }}")
            .AddMethod($"hideCard() {{ clearTimeout(this.cardTimer); this.cardTimer = setTimeout(() => {{ this.cardVisible = false; }}, {HideDelay}); }}")
            .Build();

        SetAlpineAttribute(output, "data", alpineData);

        // Relative positioning on the wrapper makes it the reference box for the card's absolute
        // placement classes.
        var baseClasses = new[] { "relative", "inline-block" };
        var finalClasses = GetFinalClasses(baseClasses);
        AddCssClasses(output, finalClasses);

        var (positionClasses, arrowClasses) = GetPositionClasses();

        var triggerClasses = new List<string> { "cursor-default" };
        if (!string.IsNullOrEmpty(TriggerCssClass))
            triggerClasses.Add(TriggerCssClass);

        var triggerHtml = $@"
            <span x-on:mouseenter=""showCard()"" x-on:mouseleave=""hideCard()"" class=""{string.Join(" ", triggerClasses)}"">
                {EscapeHtml(TriggerText)}
            </span>";

        var hoverCardClasses = new List<string> { "absolute", "z-50", Width, "bg-white", "border", "border-slate-200", "rounded-xl", "shadow-xl" };
        // The placement value holds several space-separated classes, so it is split to add each
        // one as its own entry.
        hoverCardClasses.AddRange(positionClasses.Split(' '));
        if (!string.IsNullOrEmpty(CssClass))
            hoverCardClasses.Add(CssClass);

        var cardHtml = $@"

            <div x-show=""cardVisible""
                 x-on:mouseenter=""showCard()""
                 x-on:mouseleave=""hideCard()""
                 x-transition:enter=""transition ease-out duration-200""
                 x-transition:enter-start=""opacity-0 scale-95""
                 x-transition:enter-end=""opacity-100 scale-100""
                 x-transition:leave=""transition ease-in duration-150""
                 x-transition:leave-start=""opacity-100 scale-100""
                 x-transition:leave-end=""opacity-0 scale-95""
                 class=""{string.Join(" ", hoverCardClasses)}""
                 x-cloak>

                {(!string.IsNullOrEmpty(ImageUrl) ? $@"
                <div class=""w-full h-32 overflow-hidden rounded-t-xl"">
                    <img src=""{EscapeHtmlAttribute(ImageUrl)}"" alt=""{EscapeHtmlAttribute(ImageAlt ?? "")}"" class=""w-full h-full object-cover"">
                </div>
                " : "")}

                <div class=""p-4"">
                    {(!string.IsNullOrEmpty(Title) ? $@"
                    <h3 class=""text-lg font-semibold text-slate-900 mb-1"">{EscapeHtml(Title)}</h3>
                    " : "")}

                    {(!string.IsNullOrEmpty(Subtitle) ? $@"
                    <p class=""text-sm text-slate-500 mb-3"">{EscapeHtml(Subtitle)}</p>
                    " : "")}

                    <div class=""text-sm text-slate-700"">
                        {childContent.GetContent()}
                    </div>
                </div>

                {(ShowArrow ? $@"<div class=""{arrowClasses}""></div>" : "")}
            </div>";

        output.Content.SetHtmlContent(triggerHtml + cardHtml);
    }

    /// <summary>
    /// Returns the card placement and arrow classes for top, left or right; any other value,
    /// including the default bottom, falls to the last arm. The card sits just past the trigger's
    /// edge and is centred on the other axis by translating half its own size. The arrow is a
    /// zero-size box whose one white border, against transparent neighbours, draws a triangle
    /// pointing back at the trigger.
    /// </summary>
    private (string positionClasses, string arrowClasses) GetPositionClasses()
    {
        return Position switch
        {
            "top" => ("bottom-full left-1/2 transform -translate-x-1/2 mb-2", "absolute top-full left-1/2 transform -translate-x-1/2 w-0 h-0 border-l-8 border-r-8 border-t-8 border-transparent border-t-white"),
            "left" => ("right-full top-1/2 transform -translate-y-1/2 mr-2", "absolute left-full top-1/2 transform -translate-y-1/2 w-0 h-0 border-t-8 border-b-8 border-l-8 border-transparent border-l-white"),
            "right" => ("left-full top-1/2 transform -translate-y-1/2 ml-2", "absolute right-full top-1/2 transform -translate-y-1/2 w-0 h-0 border-t-8 border-b-8 border-r-8 border-transparent border-r-white"),
            _ => ("top-full left-1/2 transform -translate-x-1/2 mt-2", "absolute bottom-full left-1/2 transform -translate-x-1/2 w-0 h-0 border-l-8 border-r-8 border-b-8 border-transparent border-b-white"),
        };
    }
}
