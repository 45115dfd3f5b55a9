/*
 * Renders a gallery container whose child item tag helpers register their images with it, then
 * appends a full-screen lightbox built from that list. The parent stores itself in context.Items
 * and clears Images before running its children. Each item finds the parent there, appends a
 * GalleryImage and takes the list length as its index. Only after the children finish does the
 * parent read Images.Count for the Alpine state and the lightbox slides. openLightbox, nextImage
 * and prevImage all move one shared currentImageIndex, and each slide shows only when that index
 * equals its position.
 */
using System.Text;
using Microsoft.AspNetCore.Razor.TagHelpers;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lorvivio.UI.Core;

namespace Lorvivio.UI.Components;

/// <summary>
/// Creates an image gallery with lightbox and zoom effects
/// Usage: <lorvivio-image-gallery layout="grid" columns="3" enable-lightbox="true">
///          <lorvivio-image-gallery-item src="image1.jpg" alt="Beach Sunset" />
///          <lorvivio-image-gallery-item src="image2.jpg" alt="Mountain Trail" />
///        </lorvivio-image-gallery>
/// </summary>
[HtmlTargetElement("lorvivio-image-gallery")]
public class ImageGalleryTagHelper : LorvivioTagHelperBase
{
    /// <summary>
    /// Any value other than grid or masonry gets the horizontal scrolling layout, which the items
    /// treat as carousel.
    /// </summary>
    public string Layout { get; set; } = "grid"; // grid, masonry, carousel
    /// <summary>
    /// In grid layout, values outside 2 to 6 become three columns; masonry passes the number
    /// straight into a columns- class.
    /// </summary>
    public int Columns { get; set; } = 3;
    public string Gap { get; set; } = "md"; // sm, md, lg
    public bool EnableLightbox { get; set; } = true;
    public bool ShowCaptions { get; set; } = true;
    public string AspectRatio { get; set; } = "auto"; // auto, square, video, portrait
    public string Rounded { get; set; } = "md"; // none, sm, md, lg, xl
    public string? CssClass { get; set; }

    /// <summary>
    /// Not set from markup; ImageGalleryItemTagHelper instances fill it while this helper awaits
    /// its child content.
    /// </summary>
    [HtmlAttributeNotBound]
    public List<GalleryImage> Images { get; set; } = new();

    public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
    {
        // Store reference to this tag helper in context for child item tag helpers
        context.Items["ImageGallery"] = this;

        // Clear images list before processing children
        Images.Clear();

        // Get child content to process image items
        var childContent = await output.GetChildContentAsync();

        output.TagName = "div";

        // totalImages is fixed at render time from the registered images, and both navigation
        // methods wrap with modulo. With 4 images, nextImage from index 3 gives (3+1)%4 = 0, and
        // prevImage from 0 gives (0-1+4)%4 = 3. Adding totalImages keeps the JavaScript remainder
        // from going negative.
        var alpineData = new AlpineDataBuilder()
            .AddBooleanProperty("lightboxOpen", false)
            .AddProperty("currentImageIndex", "0")
            .AddProperty("totalImages", Images.Count.ToString())
            .AddMethod("openLightbox(index) { this.currentImageIndex = index; this.lightboxOpen = true; }")
            .AddMethod("closeLightbox() { this.lightboxOpen = false; }")
            .AddMethod("nextImage() { this.currentImageIndex = (this.currentImageIndex + 1) % this.totalImages; }")
            .AddMethod("prevImage() { this.currentImageIndex = (this.currentImageIndex - 1 + this.totalImages) % this.totalImages; }")
            .Build();

        SetAlpineAttribute(output, "data", alpineData);

        // Build layout classes based on layout type
        var classList = new System.Collections.Generic.List<string>();

        var gapClasses = GetGapClasses();

        // Grid uses CSS grid columns and masonry uses CSS multi-column flow so items stack down
        // each column. The fallback is a flex row with horizontal scrolling and mandatory
        // snapping.
        if (Layout == "grid")
        {
            classList.Add("grid");
            classList.Add(GetGridColumnsClass());
            classList.Add(gapClasses);
        }
        else if (Layout == "masonry")
        {
            classList.Add("columns-" + Columns.ToString());
            classList.Add(gapClasses);
        }
        else
        {
            classList.Add("flex");
            classList.Add("overflow-x-auto");
            classList.Add("snap-x");
            classList.Add("snap-mandatory");
            classList.Add(gapClasses);
        }

        if (!string.IsNullOrEmpty(CssClass))
            classList.Add(CssClass);

        var finalClasses = GetFinalClasses(classList.ToArray());
        AddCssClasses(output, finalClasses);

        var contentHtml = new StringBuilder();
        // The items have already rendered their thumbnails. The lightbox follows them inside this
        // same element, so it shares the Alpine data scope set above.
        contentHtml.Append(childContent.GetContent());

        // Add lightbox modal if enabled
        if (EnableLightbox && Images.Count > 0)
        {
            // Skipped when no item registered, so the navigation buttons never run with
            // totalImages at 0.
            contentHtml.Append(GenerateLightboxHtml());
        }

        output.Content.SetHtmlContent(contentHtml.ToString());
    }

    private string GetGridColumnsClass()
    {
        return Columns switch
        {
            2 => "grid-cols-2",
            3 => "grid-cols-3",
            4 => "grid-cols-4",
            5 => "grid-cols-5",
            6 => "grid-cols-6",
            _ => "grid-cols-3"
        };
    }

    /// <summary>
    /// Anything other than sm or lg, including the default md, maps to gap-4.
    /// </summary>
    private string GetGapClasses()
    {
        return Gap switch
        {
            "sm" => "gap-2",
            "lg" => "gap-6",
            _ => "gap-4"
        };
    }

    /// <summary>
    /// Builds the overlay with window-level listeners for Escape and the arrow keys, close and
    /// previous/next buttons, one slide per registered image, and a counter. Every slide is written
    /// into the page up front, and x-show reveals only the one whose position equals
    /// currentImageIndex. Slides use the full Src, while the thumbnails in the layout use
    /// Thumbnail.
    /// </summary>
    private string GenerateLightboxHtml()
    {
        var sb = new StringBuilder();

        sb.Append(@"
            <div x-show=""lightboxOpen""
                 @keydown.escape.window=""closeLightbox()""
                 @keydown.arrow-left.window=""prevImage()""
                 @keydown.arrow-right.window=""nextImage()""
                 class=""fixed inset-0 z-50 flex items-center justify-center bg-black bg-opacity-90""
                 x-transition:enter=""transition ease-out duration-300""
                 x-transition:enter-start=""opacity-0""
                 x-transition:enter-end=""opacity-100""
                 x-transition:leave=""transition ease-in duration-200""
                 x-transition:leave-start=""opacity-100""
                 x-transition:leave-end=""opacity-0""
                 x-cloak>

                <button @click=""closeLightbox()""
                        class=""absolute top-4 right-4 text-white hover:text-slate-300 transition-colors""
                        aria-label=""Close lightbox"">
                    <svg class=""w-8 h-8"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24"">
                        <path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M6 18L18 6M6 6l12 12""></path>
                    </svg>
                </button>

                <button @click=""prevImage()""
                        class=""absolute left-4 top-1/2 transform -translate-y-1/2 text-white hover:text-slate-300 transition-colors""
                        aria-label=""Previous image"">
                    <svg class=""w-12 h-12"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24"">
                        <path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M15 19l-7-7 7-7""></path>
                    </svg>
                </button>

                <button @click=""nextImage()""
                        class=""absolute right-4 top-1/2 transform -translate-y-1/2 text-white hover:text-slate-300 transition-colors""
                        aria-label=""Next image"">
                    <svg class=""w-12 h-12"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24"">
                        <path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M9 5l7 7-7 7""></path>
                    </svg>
                </button>

                <div class=""max-w-7xl max-h-screen p-4"">
        ");

        // i matches the index each item captured when it registered, so openLightbox(i) from that
        // item's thumbnail shows this slide.
        for (int i = 0; i < Images.Count; i++)
        {
            var img = Images[i];
            sb.Append($@"
                    <div x-show=""currentImageIndex === {i}"" class=""flex flex-col items-center"">
                        <img src=""{EscapeHtmlAttribute(img.Src)}""
                             alt=""{EscapeHtmlAttribute(img.Alt)}""
                             class=""max-h-[85vh] max-w-full object-contain rounded-xl"">
                        {(!string.IsNullOrEmpty(img.Caption) ? $@"
                        <p class=""mt-4 text-white text-center text-lg"">{EscapeHtml(img.Caption)}</p>
                        " : "")}
                    </div>
            ");
        }

        // The counter adds 1 to the zero-based index, so index 0 of 5 images shows 1 / 5.
        sb.Append(@"
                </div>

                <div class=""absolute bottom-4 left-1/2 transform -translate-x-1/2 text-white text-sm"">
                    <span x-text=""(currentImageIndex + 1) + ' / ' + totalImages""></span>
                </div>
            </div>
        ");

        return sb.ToString();
    }
}

/// <summary>
/// Individual image for gallery
/// </summary>
[HtmlTargetElement("lorvivio-image-gallery-item", ParentTag = "lorvivio-image-gallery")]
public class ImageGalleryItemTagHelper : LorvivioTagHelperBase
{
    public string Src { get; set; } = string.Empty;
    public string? Alt { get; set; }
    public string? Caption { get; set; }
    public string? Thumbnail { get; set; }
    public string? CssClass { get; set; }

    public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
    {
        // No other await occurs in the method; awaiting a completed task keeps the async override
        // valid.
        await Task.CompletedTask;

        // Get parent tag helper from context
        var parentTagHelper = context.Items.ContainsKey("ImageGallery")
            ? context.Items["ImageGallery"] as ImageGalleryTagHelper
            : null;

        // The gallery sets its context entry before running its children, so items inside it find
        // it here. Items without that entry register nothing and render nothing.
        if (parentTagHelper != null)
        {
            // Add this image to the parent's images list
            int index = parentTagHelper.Images.Count;
            // index is read before the add, so the first item gets 0 and the second gets 1,
            // matching the lightbox loop. A missing Alt becomes empty and a missing Thumbnail
            // falls back to Src.
            parentTagHelper.Images.Add(new GalleryImage
            {
                Src = Src,
                Alt = Alt ?? "",
                Caption = Caption,
                Thumbnail = Thumbnail ?? Src
            });

            output.TagName = "div";
            output.TagMode = TagMode.StartTagAndEndTag;

            var classList = new System.Collections.Generic.List<string> { "relative", "overflow-hidden", "group" };

            // Carousel items take the full width and snap to their start, so each scroll stop
            // shows one image. Masonry items are kept from splitting across columns and get a
            // bottom margin for vertical spacing.
            if (parentTagHelper.Layout == "carousel")
            {
                classList.Add("flex-shrink-0");
                classList.Add("snap-start");
                classList.Add("w-full");
            }
            else if (parentTagHelper.Layout == "masonry")
            {
                classList.Add("break-inside-avoid");
                classList.Add("mb-4");
            }

            // The same rounded class goes on both the outer element and the inner image frame.
            var roundedClass = GetRoundedClass(parentTagHelper.Rounded);
            classList.Add(roundedClass);

            if (!string.IsNullOrEmpty(CssClass))
                classList.Add(CssClass);

            var finalClasses = GetFinalClasses(classList.ToArray());
            AddCssClasses(output, finalClasses);

            // Unrecognised values, including the default auto, yield an empty string, so no aspect
            // class is applied.
            var aspectRatioClass = GetAspectRatioClass(parentTagHelper.AspectRatio);

            // The thumbnail gets a click handler only when the parent enables the lightbox, and it
            // calls openLightbox with this item's registered index. The caption below needs both
            // the parent's ShowCaptions and a non-empty Caption on this item.
            var html = $@"
                <div class=""{aspectRatioClass} {roundedClass} overflow-hidden"">
                    <img src=""{EscapeHtmlAttribute(Thumbnail ?? Src)}""
                         alt=""{EscapeHtmlAttribute(Alt ?? "")}""
                         class=""w-full h-full object-cover transition-transform duration-300 group-hover:scale-110 cursor-pointer""
                         {(parentTagHelper.EnableLightbox ? $@"@click=""openLightbox({index})""" : "")}>
                </div>

                {(parentTagHelper.ShowCaptions && !string.IsNullOrEmpty(Caption) ? $@"
                <div class=""mt-2 px-2"">
                    <p class=""text-sm text-slate-600 text-center"">{EscapeHtml(Caption)}</p>
                </div>
                " : "")}";

            output.Content.SetHtmlContent(html);
        }
        else
        {
            // If no parent, suppress output
            output.SuppressOutput();
        }
    }

    /// <summary>
    /// Maps the parent's AspectRatio to a Tailwind aspect class, where portrait is 3:4 and
    /// landscape is 4:3.
    /// </summary>
    private string GetAspectRatioClass(string aspectRatio)
    {
        return aspectRatio switch
        {
            "square" => "aspect-square",
            "video" => "aspect-video",
            "portrait" => "aspect-[3/4]",
            "landscape" => "aspect-[4/3]",
            _ => ""
        };
    }

    /// <summary>
    /// none and sm map directly, lg and xl both give rounded-xl, and anything else, including md,
    /// gives rounded-md.
    /// </summary>
    private string GetRoundedClass(string rounded)
    {
        return rounded switch
        {
            "none" => "rounded-none",
            "sm" => "rounded-sm",
            "lg" => "rounded-xl",
            "xl" => "rounded-xl",
            _ => "rounded-md"
        };
    }
}

/// <summary>
/// One registered image as the gallery keeps it. The lightbox reads Src, Alt and Caption, while
/// Thumbnail is stored but not read by the lightbox.
/// </summary>
public class GalleryImage
{
    public string Src { get; set; } = string.Empty;
    public string Alt { get; set; } = string.Empty;
    public string? Caption { get; set; }
    public string? Thumbnail { get; set; }
}
