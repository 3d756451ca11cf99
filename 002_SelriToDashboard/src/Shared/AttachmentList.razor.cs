/*
 * Renders a file table by building the Blazor render tree by hand from three host parameters.
 * BuildRenderTree shows one of three states: loading text while Files is null, a one-line empty
 * message, or a table with one row per file. Any Error text goes above the empty message or the
 * table. The static helpers TypeLabel and Size turn each file's content type and byte count into
 * display text. ShowConversation is checked separately in the header markup and in each row, so
 * the Conversation column has to change in both places at once.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SelriTo.Dashboard.Shared
{
    // Files attached in one conversation, or across all of one contact's conversations
    // when ShowConversation is set (the contact profile). Each stored file links to its
    // URL; a deleted file still lists, flagged as removed.
    public class AttachmentList : ComponentBase
    {
        [Parameter]
        public List<Models.AttachmentInfo>? Files { get; set; }

        /// <summary>Set when the attachment request failed; shown above the list.</summary>
        [Parameter]
        public string? Error { get; set; }

        [Parameter]
        public bool ShowConversation { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // This returns before the Error check, so an error that is set while Files is still
            // null is not shown.
            if (Files == null)
            {
                builder.AddMarkupContent(0, "<div class=\"text-muted\">Loading files...</div>");
                return;
            }

            if (!string.IsNullOrEmpty(Error))
            {
                builder.OpenElement(1, "div");
                builder.AddAttribute(2, "class", "text-danger mb-1");
                builder.AddContent(3, Error);
                builder.CloseElement();
            }

            if (Files.Count == 0)
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "text-muted");
                builder.AddAttribute(6, "data-files-empty");
                builder.AddContent(7, "No files in " + (ShowConversation ? "this contact's conversations" : "this conversation") + ".");
                builder.CloseElement();
                return;
            }

            builder.OpenElement(10, "table");
            builder.AddAttribute(11, "class", "table table-sm align-middle mb-0");
            builder.AddAttribute(12, "style", "font-size: .8rem;");
            builder.AddAttribute(13, "data-attachment-list");

            builder.OpenElement(14, "thead");
            builder.OpenElement(15, "tr");
            // The whole header row is one markup string. Its cells must match the order of the td
            // elements written for each row below, and the optional Conversation cell comes last
            // in both.
            builder.AddMarkupContent(16,
                "<th>File</th><th>Type</th><th class=\"text-end\">Size</th><th>From</th><th>When</th>"
                + (ShowConversation ? "<th>Conversation</th>" : ""));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(20, "tbody");
            // Sequence numbers inside the loop are the same for every row, which is how Blazor
            // diffs repeated content. They must stay constant literals, not running counters.
            foreach (var file in Files)
            {
                builder.OpenElement(21, "tr");
                builder.AddAttribute(22, "data-attachment", file.Name);

                builder.OpenElement(23, "td");
                builder.AddAttribute(24, "style", "max-width: 260px; overflow: hidden; text-overflow: ellipsis; white-space: nowrap;");
                // A file gets a link only when it is Available and has a non-empty Url. An
                // available file with no Url also falls into the removed branch.
                if (file.Available && !string.IsNullOrEmpty(file.Url))
                {
                    builder.OpenElement(25, "a");
                    builder.AddAttribute(26, "href", file.Url);
                    builder.AddAttribute(27, "target", "_blank");
                    // With target _blank, noopener noreferrer keeps the opened tab from reaching
                    // this page through window.opener and sends no Referer header.
                    builder.AddAttribute(28, "rel", "noopener noreferrer");
                    builder.AddAttribute(29, "title", "Open " + file.Name);
                    builder.AddContent(30, file.Name);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(31, "span");
                    builder.AddAttribute(32, "class", "text-muted");
                    builder.AddAttribute(33, "title", "The file is no longer stored (removed by the retention setting)");
                    builder.AddContent(34, file.Name + " (removed)");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(40, "td");
                builder.AddAttribute(41, "class", "text-muted");
                builder.AddContent(42, TypeLabel(file.ContentType));
                builder.CloseElement();

                builder.OpenElement(43, "td");
                builder.AddAttribute(44, "class", "text-end text-muted");
                builder.AddContent(45, Size(file.Size));
                builder.CloseElement();

                builder.OpenElement(46, "td");
                builder.AddContent(47, (file.Sender ?? "-") + " ");
                builder.OpenElement(48, "span");
                builder.AddAttribute(49, "class", "text-muted");
                builder.AddContent(50, file.FromCustomer ? "(customer)" : "(team)");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(51, "td");
                builder.AddAttribute(52, "class", "text-muted");
                // ToLocalTime puts the time in the zone of the machine doing the render. The
                // current culture's short "g" pattern then sets the date and time layout.
                builder.AddContent(53, file.At.ToLocalTime().ToString("g"));
                builder.CloseElement();

                if (ShowConversation)
                {
                    builder.OpenElement(54, "td");
                    builder.OpenElement(55, "a");
                    builder.AddAttribute(56, "href", $"sessions?open={file.SessionId}");
                    builder.AddContent(57, $"#{file.SessionId}");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// This is an exact, case-sensitive match on a few common types. Anything else, for example
        /// "application/zip" or "IMAGE/PNG", is shown raw, and null shows "-".
        /// </summary>
        private static string TypeLabel(string? contentType)
        {
            if (contentType == null)
            {
                return "-";
            }

            return contentType switch
            {
                "image/png" => "PNG image",
                "image/jpeg" => "JPEG image",
                "image/gif" => "GIF image",
                "image/webp" => "WebP image",
                "application/pdf" => "PDF",
                "text/plain" => "Text",
                _ => contentType
            };
        }

        // KB/MB only once big enough, so small files don't read as "0 KB".
        private static string Size(long? bytes)
        {
            // Worked cases: null gives "-", 500 gives "500 B", 1536 gives "1.5 KB" (1536 / 1024)
            // and 2621440 gives "2.5 MB". The "0.#" pattern drops a trailing zero, so 1024 reads
            // "1 KB". The decimal mark follows the current culture.
            if (bytes is null)
            {
                return "-";
            }

            if (bytes < 1024)
            {
                return $"{bytes} B";
            }

            if (bytes < 1024 * 1024)
            {
                return $"{bytes / 1024.0:0.#} KB";
            }

            return $"{bytes / (1024.0 * 1024.0):0.#} MB";
        }
    }
}
