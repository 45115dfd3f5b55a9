/*
 * Renders a file-upload form field as server-built HTML whose client behavior runs in an Alpine.js
 * component. ProcessAsync turns the host element into a div and writes a label. It then picks one
 * of three markup builders by Variant, and each builder embeds the same state-and-handler object
 * from BuildAlpineData in its x-data attribute. Help or error text follows the variant markup. On
 * the client, the object keeps the selected files, checks them against size and count limits,
 * reads image previews, and can send each file to UploadUrl in turn while tracking progress.
 * GetFileTypeHint feeds the hint line of the default layout only, and any exception while building
 * replaces the content with an inline error panel.
 */
using System.Text;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.Options;
using Lorvivio.UI.Core;
using Lorvivio.UI.Extensions;


namespace Lorvivio.UI.Components;

/// <summary>
/// Modern file upload with drag & drop, preview, and progress
/// <para>
/// Usage:
/// <code>
/// &lt;lorvivio-file-upload
///     name="Files"
///     label="Upload Documents"
///     multiple="true"
///     accept=".pdf,.doc,.docx"
///     max-size="10485760"
///     ui-framework="Tailwind"&gt;
/// &lt;/lorvivio-file-upload&gt;
///
/// &lt;lorvivio-file-upload
///     name="Avatar"
///     variant="avatar"
///     preview="true"
///     accept="image/*"&gt;
/// &lt;/lorvivio-file-upload&gt;
/// </code>
/// </para>
/// </summary>
[HtmlTargetElement("lorvivio-file-upload")]
public class FileUploadTagHelper : LorvivioFormTagHelperBase
{
    /// <summary>
    /// Display label
    /// </summary>
    public string? Label { get; set; }

    /// <summary>
    /// Help text
    /// </summary>
    public string? HelpText { get; set; }

    /// <summary>
    /// Error message
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Allow multiple file selection
    /// </summary>
    public bool Multiple { get; set; }

    /// <summary>
    /// Accepted file types (e.g., ".pdf,.doc,image/*")
    /// </summary>
    public string? Accept { get; set; }

    /// <summary>
    /// Maximum file size in bytes (default: no limit)
    /// </summary>
    public long MaxSize { get; set; }

    /// <summary>
    /// Maximum number of files when multiple is true
    /// </summary>
    public int MaxFiles { get; set; }

    /// <summary>
    /// Upload endpoint URL (for auto-upload)
    /// </summary>
    public string? UploadUrl { get; set; }

    /// <summary>
    /// Enable automatic upload on file selection
    /// </summary>
    public bool AutoUpload { get; set; }

    /// <summary>
    /// Show file preview (for images)
    /// </summary>
    public bool ShowPreview { get; set; } = true;

    /// <summary>
    /// Upload button text
    /// </summary>
    public string? UploadText { get; set; }

    /// <summary>
    /// Drop zone text
    /// </summary>
    public string? DragText { get; set; }

    /// <summary>
    /// Visual variant: default, compact, avatar, minimal
    /// </summary>
    public string Variant { get; set; } = "default";

    /// <summary>
    /// HTTP method for upload: POST or PUT
    /// </summary>
    public string UploadMethod { get; set; } = "POST";

    /// <summary>
    /// Field name for upload (defaults to input name)
    /// </summary>
    public string? FieldName { get; set; }

    /// <summary>
    /// Headers to send with upload (JSON format)
    /// </summary>
    public string? UploadHeaders { get; set; }

    /// <summary>
    /// Event name to dispatch on success
    /// </summary>
    public string? SuccessEvent { get; set; }

    /// <summary>
    /// Event name to dispatch on error
    /// </summary>
    public string? ErrorEvent { get; set; }

    /// <summary>
    /// Output order is label, variant body, then help text or error text; the assembled string
    /// replaces the element's content in a single SetHtmlContent call.
    /// </summary>
    public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
    {
        // The host tag is rewritten as a div with explicit start and end tags, so the generated
        // markup gets a container even when the tag was written self-closing.
        output.TagName = "div";
        output.TagMode = TagMode.StartTagAndEndTag;

        // All markup building sits inside the try, so a failure in a base-class lookup or a
        // variant builder shows an error panel in the page instead of failing the whole view.
        try
        {
            await output.GetChildContentAsync();

            var inputId = GetInputId();
            // When FieldName is set, it wins over the bound name in two places: the input's name
            // attribute and the FormData key that uploadFiles uses on the client.
            var inputName = FieldName ?? GetInputName();
            // The label falls back to the display name and then to an empty string; an empty
            // result means no label element is written.
            var labelText = Label ?? GetDisplayName() ?? "";
            // hasError only switches border colors in the default and compact layouts; the message
            // text itself is written after the variant markup.
            var hasError = !string.IsNullOrEmpty(ErrorMessage);

            // space-y-2 spaces the stacked label, body and message; a caller's CssClass is
            // appended after it rather than replacing it.
            AddCssClasses(output, "space-y-2");
            if (!string.IsNullOrEmpty(CssClass))
            {
                output.Attributes.AppendInClassValue(CssClass);
            }

            var builder = new StringBuilder();

            // Label
            if (!string.IsNullOrEmpty(labelText))
            {
                builder.Append("<label class=\"block text-sm font-medium text-slate-700 mb-1.5\">");
                builder.Append(EscapeHtml(labelText));
                // Required adds this asterisk and also writes the required attribute on the file
                // input in every variant.
                if (Required)
                {
                    builder.Append(" <span class=\"text-red-500\">*</span>");
                }
                builder.AppendLine("</label>");
            }

            // Alpine.js data
            var alpineData = BuildAlpineData(inputId, inputName);

            // Render based on variant
            switch (Variant.ToLower())
            {
                // Variant is lower-cased first, so "Avatar" also matches. "minimal" and any other
                // unrecognized value fall through to the default drop-zone layout.
                case "avatar":
                    builder.Append(RenderAvatarVariant(inputId, inputName, alpineData, hasError));
                    break;
                case "compact":
                    builder.Append(RenderCompactVariant(inputId, inputName, alpineData, hasError));
                    break;
                default:
                    builder.Append(RenderDefaultVariant(inputId, inputName, alpineData, hasError));
                    break;
            }

            // Help text
            if (!string.IsNullOrEmpty(HelpText) && string.IsNullOrEmpty(ErrorMessage))
            {
                // Help text is written only while there is no error message, so an error replaces
                // the hint instead of stacking under it.
                builder.Append("<p class=\"text-sm text-slate-500\">");
                builder.Append(EscapeHtml(HelpText));
                builder.AppendLine("</p>");
            }

            // Error message
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                builder.Append("<p class=\"text-sm text-red-600\">");
                builder.Append(EscapeHtml(ErrorMessage));
                builder.AppendLine("</p>");
            }

            // Content is set once at the end, so a half-built string never reaches the output when
            // an exception is thrown part way through.
            output.Content.SetHtmlContent(builder.ToString());
        }
        catch (Exception ex)
        {
            // The exception message appears twice, in an HTML comment and in a visible red panel,
            // each time passed through EscapeHtml; the exception is not rethrown, so the page
            // keeps rendering.
            output.Content.SetHtmlContent($@"
                <!-- Error in lorvivio-file-upload: {EscapeHtml(ex.Message)} -->
                <div class=""p-4 bg-red-50 border border-red-200 rounded-lg"">
                    <p class=""text-red-600 font-medium"">Error rendering lorvivio-file-upload:</p>
                    <p class=""text-red-500 text-sm"">{EscapeHtml(ex.Message)}</p>
                </div>");
        }
    }

    /// <summary>
    /// Returns a JavaScript object literal, not JSON: configuration values become plain properties
    /// and the handler methods follow. The whole string is later placed inside a double-quoted
    /// x-data attribute. For that reason every string value is wrapped in single quotes, and the
    /// fixed script below uses only single quotes and backticks; a double quote added to it would
    /// end the attribute early.
    /// </summary>
    private string BuildAlpineData(string inputId, string inputName)
    {
        var builder = new StringBuilder();
        builder.Append("{ ");
        // files holds one wrapper per accepted file. Each wrapper has a random id, the File
        // itself, name, size, type, preview data URL, progress, uploaded flag and error. The id is
        // the x-for key and the value removeFile filters on.
        builder.Append("files: [], ");
        // isDragging is set by dragover and cleared by dragleave and drop; the default layout uses
        // it to tint the zone and swap the hint for "Drop files here".
        builder.Append("isDragging: false, ");
        // isUploading stays true for the whole uploadFiles run; it disables the upload button and
        // shows progress bars for files not yet uploaded.
        builder.Append("isUploading: false, ");
        // uploadProgress is the overall percentage: (completed files + fraction of the current
        // file) / files in this run × 100. With 4 files, 1 done and the second half sent, it is
        // round(1.5 / 4 × 100) = 38. It is set to 100 when the loop ends.
        builder.Append("uploadProgress: 0, ");
        // errorMessage is cleared at the start of every addFiles call and then overwritten by each
        // rejected file, so only the last problem in a batch is shown.
        builder.Append("errorMessage: '', ");
        // bool.ToString gives "True" or "False", and ToLower turns that into a JavaScript boolean
        // literal. When multiple is false, addFiles empties the list before each accepted file, so
        // only the last valid file of a selection remains.
        builder.Append($"multiple: {Multiple.ToString().ToLower()}, ");
        // A value of 0 means no size limit. A larger file is skipped with an error and the loop
        // moves on: with maxSize 1048576, a 2 MB file is dropped while a 500 KB file in the same
        // drop is still added.
        builder.Append($"maxSize: {MaxSize}, ");
        // A value of 0 means no count limit. The check runs before each file is added and ends the
        // loop. With maxFiles 3 and 2 files already listed, dropping 3 more adds one and discards
        // the other two with an error.
        builder.Append($"maxFiles: {MaxFiles}, ");
        // After its loop, addFiles calls uploadFiles when autoUpload is true and uploadUrl is
        // non-empty. This happens even if no file in the batch was accepted, and uploadFiles then
        // sends every file not yet uploaded.
        builder.Append($"autoUpload: {AutoUpload.ToString().ToLower()}, ");
        // With showPreview on, files whose MIME type starts with image/ are read by FileReader
        // into a data URL. Reading is asynchronous, so preview is filled only after the wrapper is
        // already in the list.
        builder.Append($"showPreview: {ShowPreview.ToString().ToLower()}, ");
        // An absent UploadUrl becomes an empty string, which is falsy in JavaScript and so turns
        // off both auto-upload and the manual upload button.
        builder.Append($"uploadUrl: '{EscapeJavaScriptString(UploadUrl ?? "")}', ");
        builder.Append($"uploadMethod: '{EscapeJavaScriptString(UploadMethod)}', ");
        // UploadHeaders is a JSON object whose entries are set on each upload request.
        builder.Append($"uploadHeaders: JSON.parse('{EscapeJavaScriptString(UploadHeaders ?? "{}")}'), ");
        // fieldName is the FormData key; each file travels in its own request carrying only this
        // one field.
        builder.Append($"fieldName: '{EscapeJavaScriptString(inputName)}', ");
        // When successEvent is non-empty, a file that gets a status from 200 to 299 is announced
        // through Alpine's $dispatch, with the wrapper and xhr.response as detail; an empty string
        // skips the dispatch.
        builder.Append($"successEvent: '{EscapeJavaScriptString(SuccessEvent ?? "")}', ");
        // errorEvent is dispatched with the wrapper and its error text. The text is the status
        // text (or "Upload failed") for a status outside 200–299, and "Network error" when the
        // request fails.
        builder.Append($"errorEvent: '{EscapeJavaScriptString(ErrorEvent ?? "")}', ");
        // The drag handlers call preventDefault, which the browser needs before it fires drop on
        // the zone instead of opening the file. With an upload URL, handleFileSelect clears the
        // input after copying its files, so picking the same file again still fires change;
        // without one the input keeps them, as an ordinary form post sends the input's files.
        // formatFileSize special-cases 0 because log(0) is -Infinity; 1536 bytes gives i = 1 and "1.5 KB".
        // uploadFiles sends files one at a time, awaiting each request. A failure is caught per
        // file, so later files still go, and the failed file stays unuploaded for the next run.
        // A run is not started while one is going; auto-upload then starts one for the files
        // added meanwhile when it ends.
        builder.Append(@"
            handleDragOver(e) {
                e.preventDefault();
                this.isDragging = true;
            },
            handleDragLeave(e) {
                e.preventDefault();
                this.isDragging = false;
            },
            handleDrop(e) {
                e.preventDefault();
                this.isDragging = false;
                const droppedFiles = Array.from(e.dataTransfer.files);
                this.addFiles(droppedFiles);
            },
            handleFileSelect(e) {
                const selectedFiles = Array.from(e.target.files);
                this.addFiles(selectedFiles);
                if (this.uploadUrl) e.target.value = '';
            },
            addFiles(newFiles) {
                this.errorMessage = '';

                for (const file of newFiles) {
                    if (this.maxSize > 0 && file.size > this.maxSize) {
                        this.errorMessage = `File '${file.name}' exceeds maximum size`;
                        continue;
                    }

                    if (!this.multiple) {
                        this.files = [];
                    }

                    if (this.maxFiles > 0 && this.files.length >= this.maxFiles) {
                        this.errorMessage = `Maximum ${this.maxFiles} files allowed`;
                        break;
                    }

                    const fileObj = {
                        id: Date.now() + Math.random(),
                        file: file,
                        name: file.name,
                        size: file.size,
                        type: file.type,
                        preview: null,
                        progress: 0,
                        uploaded: false,
                        error: null
                    };

                    if (this.showPreview && file.type.startsWith('image/')) {
                        const reader = new FileReader();
                        reader.onload = (e) => {
                            fileObj.preview = e.target.result;
                        };
                        reader.readAsDataURL(file);
                    }

                    this.files.push(fileObj);
                }

                if (this.autoUpload && this.uploadUrl) {
                    this.uploadFiles();
                }
            },
            removeFile(fileId) {
                this.files = this.files.filter(f => f.id !== fileId);
            },
            formatFileSize(bytes) {
                if (bytes === 0) return '0 B';
                const k = 1024;
                const sizes = ['B', 'KB', 'MB', 'GB'];
                const i = Math.floor(Math.log(bytes) / Math.log(k));
                return parseFloat((bytes / Math.pow(k, i)).toFixed(1)) + ' ' + sizes[i];
            },
            async uploadFiles() {
                if (!this.uploadUrl || this.files.length === 0 || this.isUploading) return;

                this.isUploading = true;
                this.uploadProgress = 0;

                const filesToUpload = this.files.filter(f => !f.uploaded);
                let completed = 0;

                for (const fileObj of filesToUpload) {
                    try {
                        const formData = new FormData();
                        formData.append(this.fieldName, fileObj.file);

                        const xhr = new XMLHttpRequest();

                        xhr.upload.addEventListener('progress', (e) => {
                            if (e.lengthComputable) {
                                fileObj.progress = Math.round((e.loaded / e.total) * 100);
                                this.uploadProgress = Math.round(((completed + (e.loaded / e.total)) / filesToUpload.length) * 100);
                            }
                        });

                        await new Promise((resolve, reject) => {
                            xhr.onload = () => {
                                if (xhr.status >= 200 && xhr.status < 300) {
                                    fileObj.uploaded = true;
                                    fileObj.error = null;
                                    fileObj.progress = 100;
                                    completed++;
                                    if (this.successEvent) {
                                        this.$dispatch(this.successEvent, { file: fileObj, response: xhr.response });
                                    }
                                    resolve();
                                } else {
                                    fileObj.error = xhr.statusText || 'Upload failed';
                                    if (this.errorEvent) {
                                        this.$dispatch(this.errorEvent, { file: fileObj, error: fileObj.error });
                                    }
                                    reject(new Error(fileObj.error));
                                }
                            };
                            xhr.onerror = () => {
                                fileObj.error = 'Network error';
                                if (this.errorEvent) {
                                    this.$dispatch(this.errorEvent, { file: fileObj, error: fileObj.error });
                                }
                                reject(new Error(fileObj.error));
                            };

                            xhr.open(this.uploadMethod, this.uploadUrl);
                            for (const [name, value] of Object.entries(this.uploadHeaders)) xhr.setRequestHeader(name, value);
                            xhr.send(formData);
                        });
                    } catch (err) {
                        console.error('Upload error:', err);
                    }
                }

                this.isUploading = false;
                this.uploadProgress = 100;
                if (this.autoUpload && this.files.some(f => !f.uploaded && !f.error)) this.uploadFiles();
            },
            triggerFileInput() {
                this.$refs.fileInput.click();
            }
        ");
        // Closes the object literal opened with "{ " at the start.
        builder.Append(" }");

        return builder.ToString();
    }

    /// <summary>
    /// Drop-zone layout: the dashed area handles drag events and opens the hidden input on click.
    /// Below it come a file list with previews, per-file progress and remove buttons, a manual
    /// upload button, and the client-side error line.
    /// </summary>
    private string RenderDefaultVariant(string inputId, string inputName, string alpineData, bool hasError)
    {
        // Without UploadText, the button text depends on Multiple: "Upload files" or "Upload a
        // file".
        var uploadText = UploadText ?? (Multiple ? "Upload files" : "Upload a file");
        var dragText = DragText ?? "or drag and drop";

        // Unused attribute strings collapse to empty text, leaving only whitespace inside the
        // input tag.
        var acceptAttr = !string.IsNullOrEmpty(Accept) ? $"accept=\"{EscapeHtmlAttribute(Accept)}\"" : "";
        var multipleAttr = Multiple ? "multiple" : "";
        var requiredAttr = Required ? "required" : "";

        // hasError only picks the dashed border color; Alpine's :class adds the indigo drag colors
        // on top while isDragging is true.
        var borderClass = hasError ? "border-red-300" : "border-slate-300";

        // In this verbatim interpolated string, "" produces one double quote and {{ }} produce the
        // literal braces that Alpine's :class object syntax needs. The inner content has
        // pointer-events-none, so clicks and drags land on the zone itself. The input carries
        // x-ref fileInput, which triggerFileInput relies on. The upload button appears only when
        // auto-upload is off, a URL is set and some file is not yet uploaded.
        return $@"
<div x-data=""{alpineData}"">
    <div
        class=""relative flex flex-col items-center justify-center w-full px-6 py-8 border-2 border-dashed {borderClass} rounded-xl transition-colors duration-200 cursor-pointer hover:border-indigo-400 hover:bg-indigo-50/30""
        :class=""{{ 'border-indigo-500 bg-indigo-50': isDragging }}""
        @dragover=""handleDragOver($event)""
        @dragleave=""handleDragLeave($event)""
        @drop=""handleDrop($event)""
        @click=""triggerFileInput()"">

        <input
            type=""file""
            id=""{EscapeHtmlAttribute(inputId)}""
            name=""{EscapeHtmlAttribute(inputName)}""
            class=""sr-only""
            x-ref=""fileInput""
            @change=""handleFileSelect($event)""
            {acceptAttr}
            {multipleAttr}
            {requiredAttr} />

        <div class=""flex flex-col items-center pointer-events-none"">
            <div class=""flex items-center justify-center w-12 h-12 mb-4 bg-indigo-100 rounded-xl"">
                <svg class=""w-6 h-6 text-indigo-600"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24"">
                    <path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M7 16a4 4 0 01-.88-7.903A5 5 0 1115.9 6L16 6a5 5 0 011 9.9M15 13l-3-3m0 0l-3 3m3-3v12""/>
                </svg>
            </div>
            <p class=""text-sm font-medium text-slate-700"">
                <span class=""text-indigo-600 hover:text-indigo-700"">{EscapeHtml(uploadText)}</span>
                <span class=""text-slate-500""> {EscapeHtml(dragText)}</span>
            </p>
            <p class=""mt-1 text-xs text-slate-500"" x-show=""!isDragging"">
                {GetFileTypeHint()}
            </p>
            <p class=""mt-1 text-sm font-medium text-indigo-600"" x-show=""isDragging"">
                Drop files here
            </p>
        </div>
    </div>

    <!-- File List -->
    <template x-if=""files.length > 0"">
        <div class=""mt-4 space-y-2"">
            <template x-for=""fileObj in files"" :key=""fileObj.id"">
                <div class=""flex items-center gap-3 p-3 bg-slate-50 rounded-xl border border-slate-200"">
                    <!-- Preview or Icon -->
                    <div class=""flex-shrink-0 w-10 h-10 rounded-lg overflow-hidden bg-slate-200 flex items-center justify-center"">
                        <template x-if=""fileObj.preview"">
                            <img :src=""fileObj.preview"" class=""w-full h-full object-cover"" />
                        </template>
                        <template x-if=""!fileObj.preview"">
                            <svg class=""w-5 h-5 text-slate-400"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24"">
                                <path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M9 12h6m-6 4h6m2 5H7a2 2 0 01-2-2V5a2 2 0 012-2h5.586a1 1 0 01.707.293l5.414 5.414a1 1 0 01.293.707V19a2 2 0 01-2 2z""/>
                            </svg>
                        </template>
                    </div>

                    <!-- File Info -->
                    <div class=""flex-1 min-w-0"">
                        <p class=""text-sm font-medium text-slate-700 truncate"" x-text=""fileObj.name""></p>
                        <p class=""text-xs text-slate-500"" x-text=""formatFileSize(fileObj.size)""></p>
                        <!-- Progress bar -->
                        <template x-if=""isUploading && !fileObj.uploaded"">
                            <div class=""mt-1 w-full bg-slate-200 rounded-full h-1"">
                                <div class=""bg-indigo-600 h-1 rounded-full transition-all duration-300"" :style=""'width: ' + fileObj.progress + '%'""></div>
                            </div>
                        </template>
                        <template x-if=""fileObj.error"">
                            <p class=""text-xs text-red-600"" x-text=""fileObj.error""></p>
                        </template>
                    </div>

                    <!-- Status/Actions -->
                    <div class=""flex-shrink-0 flex items-center gap-2"">
                        <template x-if=""fileObj.uploaded"">
                            <span class=""inline-flex items-center justify-center w-6 h-6 bg-emerald-100 rounded-full"">
                                <svg class=""w-4 h-4 text-emerald-600"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24"">
                                    <path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M5 13l4 4L19 7""/>
                                </svg>
                            </span>
                        </template>
                        <button
                            type=""button""
                            class=""p-1 text-slate-400 hover:text-red-500 transition-colors""
                            @click.stop=""removeFile(fileObj.id)"">
                            <svg class=""w-5 h-5"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24"">
                                <path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M6 18L18 6M6 6l12 12""/>
                            </svg>
                        </button>
                    </div>
                </div>
            </template>
        </div>
    </template>

    <!-- Upload Button (when not auto-upload) -->
    <template x-if=""!autoUpload && uploadUrl && files.length > 0 && files.some(f => !f.uploaded)"">
        <div class=""mt-4"">
            <button
                type=""button""
                class=""inline-flex items-center justify-center gap-2 px-4 py-2.5 text-sm font-semibold text-white bg-indigo-600 rounded-xl hover:bg-indigo-700 focus:outline-none focus:ring-2 focus:ring-offset-2 focus:ring-indigo-500 transition-all duration-200 disabled:opacity-50 disabled:pointer-events-none""
                :disabled=""isUploading""
                @click=""uploadFiles()"">
                <template x-if=""isUploading"">
                    <svg class=""animate-spin -ml-1 mr-2 h-4 w-4"" xmlns=""http://www.w3.org/2000/svg"" fill=""none"" viewBox=""0 0 24 24"">
                        <circle class=""opacity-25"" cx=""12"" cy=""12"" r=""10"" stroke=""currentColor"" stroke-width=""4""></circle>
                        <path class=""opacity-75"" fill=""currentColor"" d=""M4 12a8 8 0 018-8V0C5.373 0 0 5.373 0 12h4zm2 5.291A7.962 7.962 0 014 12H0c0 3.042 1.135 5.824 3 7.938l3-2.647z""></path>
                    </svg>
                </template>
                <span x-text=""isUploading ? 'Uploading...' : 'Upload Files'""></span>
            </button>
        </div>
    </template>

    <!-- Error Display -->
    <template x-if=""errorMessage"">
        <p class=""mt-2 text-sm text-red-600"" x-text=""errorMessage""></p>
    </template>
</div>";
    }

    /// <summary>
    /// Inline button layout with no drop zone. Clicking the button opens the hidden input, a status
    /// text reports no file, one file name or a count, and each file gets a removable chip. No
    /// previews are displayed here, though addFiles still reads them when showPreview is on.
    /// </summary>
    private string RenderCompactVariant(string inputId, string inputName, string alpineData, bool hasError)
    {
        // When UploadText is set, it replaces "Choose file" on the button.
        var uploadText = UploadText ?? "Choose file";
        var acceptAttr = !string.IsNullOrEmpty(Accept) ? $"accept=\"{EscapeHtmlAttribute(Accept)}\"" : "";
        var multipleAttr = Multiple ? "multiple" : "";
        var requiredAttr = Required ? "required" : "";
        // hasError switches the button border to red.
        var borderClass = hasError ? "border-red-300" : "border-slate-200";

        // The three status spans exclude each other by files.length: 0, exactly 1, or more than 1.
        return $@"
<div x-data=""{alpineData}"">
    <div class=""flex items-center gap-3"">
        <input
            type=""file""
            id=""{EscapeHtmlAttribute(inputId)}""
            name=""{EscapeHtmlAttribute(inputName)}""
            class=""sr-only""
            x-ref=""fileInput""
            @change=""handleFileSelect($event)""
            {acceptAttr}
            {multipleAttr}
            {requiredAttr} />

        <button
            type=""button""
            class=""inline-flex items-center gap-2 px-4 py-2.5 text-sm font-medium text-slate-700 bg-white border {borderClass} rounded-xl hover:bg-slate-50 focus:outline-none focus:ring-2 focus:ring-offset-2 focus:ring-indigo-500 transition-all duration-200""
            @click=""triggerFileInput()"">
            <svg class=""w-5 h-5 text-slate-400"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24"">
                <path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M7 16a4 4 0 01-.88-7.903A5 5 0 1115.9 6L16 6a5 5 0 011 9.9M15 13l-3-3m0 0l-3 3m3-3v12""/>
            </svg>
            {EscapeHtml(uploadText)}
        </button>

        <span class=""text-sm text-slate-500"" x-show=""files.length === 0"">No file chosen</span>
        <span class=""text-sm text-slate-700 truncate max-w-xs"" x-show=""files.length === 1"" x-text=""files[0]?.name""></span>
        <span class=""text-sm text-slate-700"" x-show=""files.length > 1"" x-text=""files.length + ' files selected'""></span>
    </div>

    <!-- File chips -->
    <template x-if=""files.length > 0"">
        <div class=""mt-3 flex flex-wrap gap-2"">
            <template x-for=""fileObj in files"" :key=""fileObj.id"">
                <span class=""inline-flex items-center gap-1.5 px-3 py-1.5 text-sm bg-slate-100 text-slate-700 rounded-lg"">
                    <span class=""truncate max-w-[150px]"" x-text=""fileObj.name""></span>
                    <button
                        type=""button""
                        class=""text-slate-400 hover:text-red-500""
                        @click=""removeFile(fileObj.id)"">
                        <svg class=""w-4 h-4"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24"">
                            <path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M6 18L18 6M6 6l12 12""/>
                        </svg>
                    </button>
                </span>
            </template>
        </div>
    </template>

    <!-- Error Display -->
    <template x-if=""errorMessage"">
        <p class=""mt-2 text-sm text-red-600"" x-text=""errorMessage""></p>
    </template>
</div>";
    }

    /// <summary>
    /// Round photo picker. The circle shows files[0].preview when one exists, otherwise a
    /// placeholder icon, with a hover overlay on top. Both the circle and "Change photo" open the
    /// hidden input, and "Remove" empties the whole files list.
    /// </summary>
    private string RenderAvatarVariant(string inputId, string inputName, string alpineData, bool hasError)
    {
        var acceptAttr = !string.IsNullOrEmpty(Accept) ? $"accept=\"{EscapeHtmlAttribute(Accept)}\"" : "accept=\"image/*\"";
        // No multiple attribute is written in this layout, so the native picker offers one file at
        // a time; the Alpine multiple flag still follows Multiple.
        var requiredAttr = Required ? "required" : "";

        // The photo in the circle depends on showPreview being true; with it off, the placeholder
        // icon stays even after a file is chosen.
        return $@"
<div x-data=""{alpineData}"">
    <div class=""flex items-center gap-4"">
        <input
            type=""file""
            id=""{EscapeHtmlAttribute(inputId)}""
            name=""{EscapeHtmlAttribute(inputName)}""
            class=""sr-only""
            x-ref=""fileInput""
            @change=""handleFileSelect($event)""
            {acceptAttr}
            {requiredAttr} />

        <!-- Avatar Preview -->
        <div
            class=""relative w-20 h-20 rounded-full overflow-hidden bg-slate-200 border-2 border-slate-300 cursor-pointer hover:border-indigo-400 transition-colors group""
            @click=""triggerFileInput()"">
            <template x-if=""files.length > 0 && files[0].preview"">
                <img :src=""files[0].preview"" class=""w-full h-full object-cover"" />
            </template>
            <template x-if=""files.length === 0 || !files[0].preview"">
                <div class=""w-full h-full flex items-center justify-center"">
                    <svg class=""w-8 h-8 text-slate-400"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24"">
                        <path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M16 7a4 4 0 11-8 0 4 4 0 018 0zM12 14a7 7 0 00-7 7h14a7 7 0 00-7-7z""/>
                    </svg>
                </div>
            </template>

            <!-- Overlay -->
            <div class=""absolute inset-0 bg-black/50 flex items-center justify-center opacity-0 group-hover:opacity-100 transition-opacity"">
                <svg class=""w-6 h-6 text-white"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24"">
                    <path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M3 9a2 2 0 012-2h.93a2 2 0 001.664-.89l.812-1.22A2 2 0 0110.07 4h3.86a2 2 0 011.664.89l.812 1.22A2 2 0 0018.07 7H19a2 2 0 012 2v9a2 2 0 01-2 2H5a2 2 0 01-2-2V9z""/>
                    <path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M15 13a3 3 0 11-6 0 3 3 0 016 0z""/>
                </svg>
            </div>
        </div>

        <!-- Actions -->
        <div class=""flex flex-col gap-2"">
            <button
                type=""button""
                class=""inline-flex items-center gap-2 px-3 py-2 text-sm font-medium text-indigo-600 hover:text-indigo-700 hover:bg-indigo-50 rounded-lg transition-colors""
                @click=""triggerFileInput()"">
                <svg class=""w-4 h-4"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24"">
                    <path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M7 16a4 4 0 01-.88-7.903A5 5 0 1115.9 6L16 6a5 5 0 011 9.9M15 13l-3-3m0 0l-3 3m3-3v12""/>
                </svg>
                Change photo
            </button>
            <template x-if=""files.length > 0"">
                <button
                    type=""button""
                    class=""inline-flex items-center gap-2 px-3 py-2 text-sm font-medium text-red-600 hover:text-red-700 hover:bg-red-50 rounded-lg transition-colors""
                    @click=""files = []"">
                    <svg class=""w-4 h-4"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24"">
                        <path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M19 7l-.867 12.142A2 2 0 0116.138 21H7.862a2 2 0 01-1.995-1.858L5 7m5 4v6m4-6v6m1-10V4a1 1 0 00-1-1h-4a1 1 0 00-1 1v3M4 7h16""/>
                    </svg>
                    Remove
                </button>
            </template>
        </div>
    </div>

    <!-- Error Display -->
    <template x-if=""errorMessage"">
        <p class=""mt-2 text-sm text-red-600"" x-text=""errorMessage""></p>
    </template>
</div>";
    }

    /// <summary>
    /// Builds the small hint under the default drop zone from Accept, MaxSize and MaxFiles, joined
    /// with " • "; an empty list yields an empty string.
    /// </summary>
    private string GetFileTypeHint()
    {
        var hints = new List<string>();

        if (!string.IsNullOrEmpty(Accept))
        {
            if (Accept.Contains("image"))
                hints.Add("Images");
            else if (Accept.Contains("pdf"))
                hints.Add("PDF");
            else if (Accept.Contains("video"))
                hints.Add("Video");
            else if (Accept.Contains("audio"))
                hints.Add("Audio");
            else
                hints.Add(Accept);
        }

        if (MaxSize > 0)
        {
            // Bytes are divided by 1024 × 1024 and shown with one decimal. So 10485760 shows "up
            // to 10.0MB" and 1500000 shows "up to 1.4MB"; the decimal separator follows the
            // current culture.
            var maxSizeMB = MaxSize / (1024.0 * 1024.0);
            hints.Add($"up to {maxSizeMB:F1}MB");
        }

        // The count limit is listed only when Multiple is on, since single mode never holds more
        // than one file.
        if (MaxFiles > 0 && Multiple)
        {
            hints.Add($"max {MaxFiles} files");
        }

        return hints.Any() ? string.Join(" • ", hints) : "";
    }
}
