/*
 * Builds the business-hours form by hand in the render tree. Every edit is written straight into
 * the host's Model through binders and event callbacks, so the component holds no state besides
 * its two parameters. BuildRenderTree calls three helpers in on-screen order: RenderZone for the
 * zone picker and fixed offset, RenderWeek for one row per entry of Model.Days, and RenderHolidays
 * for a free-text date list. The callbacks are created with this component as receiver, so each
 * change re-renders it. That re-render is what makes the offset field, the closed-day text and the
 * window buttons appear or disappear after an edit.
 */
using System;
using System.Globalization;
using System.Linq;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelriTo.Dashboard.Shared
{
    // The business-hours form: a time zone, a weekly table of open windows per day
    // (split shifts get more than one window), and holidays. It edits a ScheduleModel
    // that the host owns.
    public class BusinessHoursEditor : ComponentBase
    {
        /// <summary>
        /// EditorRequired only raises a build-time warning. Because of the null! default, rendering
        /// without a Model throws at the first Model access in RenderZone.
        /// </summary>
        [Parameter, EditorRequired]
        public ScheduleModel Model { get; set; } = null!;

        // Distinct id prefix, so several editors can share a page.
        [Parameter]
        public string IdPrefix { get; set; } = "hours";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "business-hours-editor");
            builder.AddAttribute(2, "data-section", "hours-editor");

            RenderZone(builder);
            RenderWeek(builder);
            RenderHolidays(builder);

            builder.CloseElement();
        }

        private void RenderZone(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row g-2 mb-2");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-md-5");
            builder.OpenElement(4, "label");
            builder.AddAttribute(5, "class", "form-label mb-1");
            builder.AddAttribute(6, "for", IdPrefix + "-tz");
            builder.AddContent(7, "Time zone");
            builder.CloseElement();

            builder.OpenElement(8, "select");
            builder.AddAttribute(9, "id", IdPrefix + "-tz");
            builder.AddAttribute(10, "class", "form-select form-select-sm");
            builder.AddAttribute(11, "value", BindConverter.FormatValue(Model.TimezoneId));
            // CreateBinder assigns the chosen option's value string to Model.TimezoneId.
            // SetUpdatesAttributeName tells the renderer that this handler changes value, which
            // keeps the DOM and the render tree in step.
            builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, value => Model.TimezoneId = value, Model.TimezoneId));
            builder.SetUpdatesAttributeName("value");
            // The first, empty-valued option stands for no named zone. Picking it empties
            // TimezoneId, which brings back the offset field below.
            builder.OpenElement(13, "option");
            builder.AddAttribute(14, "value");
            builder.AddContent(15, "Fixed offset from UTC");
            builder.CloseElement();
            // Each Timezones entry is an id and label pair. The id is what gets stored, and the
            // label is only shown.
            foreach (var (id, label) in ScheduleModel.Timezones)
            {
                builder.OpenElement(16, "option");
                builder.AddAttribute(17, "value", id);
                builder.AddContent(18, label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // The offset field appears only when no zone is chosen. Choosing a zone hides the
            // field but leaves OffsetMinutes as it was, so the old value returns if the zone is
            // cleared again.
            if (string.IsNullOrEmpty(Model.TimezoneId))
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "col-md-3");
                builder.OpenElement(22, "label");
                builder.AddAttribute(23, "class", "form-label mb-1");
                builder.AddAttribute(24, "for", IdPrefix + "-offset");
                builder.AddContent(25, "Offset (minutes)");
                builder.CloseElement();

                builder.OpenElement(26, "input");
                builder.AddAttribute(27, "id", IdPrefix + "-offset");
                builder.AddAttribute(28, "type", "number");
                // A step of 15 is the spinner increment, for example 330 for UTC+5:30 or -300 for
                // UTC-5.
                builder.AddAttribute(29, "step", "15");
                builder.AddAttribute(30, "class", "form-control form-control-sm");
                // Invariant culture is used both to format and to parse, so digits and the minus
                // sign keep the same meaning whatever the user's locale.
                builder.AddAttribute(31, "value", BindConverter.FormatValue(Model.OffsetMinutes, CultureInfo.InvariantCulture));
                builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, value => Model.OffsetMinutes = value, Model.OffsetMinutes, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        private void RenderWeek(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "table");
            builder.AddAttribute(1, "class", "table table-sm align-middle mb-2");
            builder.AddAttribute(2, "style", "font-size: .82rem; max-width: 640px;");
            builder.OpenElement(3, "tbody");

            // Rows follow the order of Model.Days. Prefixing day.Key with IdPrefix gives each
            // checkbox an id that is unique within the page, for example prefix "hours" and key K
            // give "hours-K".
            foreach (var day in Model.Days)
            {
                var checkId = IdPrefix + "-" + day.Key;

                builder.OpenElement(4, "tr");
                builder.AddAttribute(5, "data-day", day.Key);

                builder.OpenElement(6, "td");
                builder.AddAttribute(7, "style", "width: 110px;");
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "form-check mb-0");
                builder.OpenElement(10, "input");
                builder.AddAttribute(11, "class", "form-check-input");
                builder.AddAttribute(12, "type", "checkbox");
                builder.AddAttribute(13, "id", checkId);
                builder.AddAttribute(14, "checked", day.Open);
                // The new state comes from e.Value, and anything other than a boolean true closes
                // the day. Closing leaves day.Windows untouched, so the same hours come back when
                // the day is reopened.
                builder.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => day.Open = e.Value is bool isOpen && isOpen));
                builder.CloseElement();
                builder.OpenElement(16, "label");
                builder.AddAttribute(17, "class", "form-check-label");
                builder.AddAttribute(18, "for", checkId);
                builder.AddContent(19, day.Name);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(20, "td");
                if (!day.Open)
                {
                    builder.AddMarkupContent(21, "<span class=\"text-muted\">Closed</span>");
                }
                else
                {
                    // A copy, since a window may be removed while the list renders.
                    foreach (var window in day.Windows.ToList())
                    {
                        builder.OpenElement(22, "div");
                        builder.AddAttribute(23, "class", "d-flex align-items-center gap-1 mb-1");

                        builder.OpenElement(24, "input");
                        builder.AddAttribute(25, "type", "time");
                        builder.AddAttribute(26, "class", "form-control form-control-sm");
                        builder.AddAttribute(27, "style", "width: 120px;");
                        builder.AddAttribute(28, "aria-label", day.Name + " opens");
                        // Times are formatted and parsed as "HH:mm:ss" in invariant culture, so
                        // 09:00 renders as "09:00:00", a value the time input accepts.
                        builder.AddAttribute(29, "value", BindConverter.FormatValue(window.Open, "HH:mm:ss", CultureInfo.InvariantCulture));
                        // The lambda captures this iteration's window, so each input writes to its
                        // own window object and not to the last one in the loop.
                        builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, value => window.Open = value, window.Open, "HH:mm:ss", CultureInfo.InvariantCulture));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();

                        builder.AddMarkupContent(31, "<span>to</span>");

                        builder.OpenElement(32, "input");
                        builder.AddAttribute(33, "type", "time");
                        builder.AddAttribute(34, "class", "form-control form-control-sm");
                        builder.AddAttribute(35, "style", "width: 120px;");
                        builder.AddAttribute(36, "aria-label", day.Name + " closes");
                        builder.AddAttribute(37, "value", BindConverter.FormatValue(window.Close, "HH:mm:ss", CultureInfo.InvariantCulture));
                        builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, value => window.Close = value, window.Close, "HH:mm:ss", CultureInfo.InvariantCulture));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();

                        // The remove button appears only when a day has two or more windows, so an
                        // open day can't be emptied here. To drop its last window, the day has to
                        // be closed with the checkbox instead.
                        if (day.Windows.Count > 1)
                        {
                            builder.OpenElement(39, "button");
                            builder.AddAttribute(40, "type", "button");
                            builder.AddAttribute(41, "class", "btn btn-sm btn-link text-danger p-0 ms-1");
                            builder.AddAttribute(42, "title", "Remove these hours");
                            // The click removes the captured window object from day.Windows. The
                            // re-render that follows drops its row, and once only one window is
                            // left it also hides the remaining remove button.
                            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => day.Windows.Remove(window)));
                            builder.AddContent(44, "remove");
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                    }

                    // A day is capped at four windows: the add button disappears once the fourth
                    // window is added.
                    if (day.Windows.Count < 4)
                    {
                        builder.OpenElement(45, "button");
                        builder.AddAttribute(46, "type", "button");
                        builder.AddAttribute(47, "class", "btn btn-sm btn-link p-0");
                        builder.AddAttribute(48, "style", "font-size: .75rem;");
                        // Each added window goes to the end of the list as 13:00 to 17:00,
                        // whatever the day's other windows already hold.
                        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                            day.Windows.Add(new ScheduleModel.Window { Open = new TimeOnly(13, 0), Close = new TimeOnly(17, 0) })));
                        builder.AddContent(50, "+ split shift");
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderHolidays(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "max-width: 320px;");
            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "class", "form-label mb-1");
            builder.AddAttribute(4, "for", IdPrefix + "-holidays");
            builder.AddContent(5, "Holidays (closed all day)");
            builder.CloseElement();

            builder.OpenElement(6, "textarea");
            builder.AddAttribute(7, "id", IdPrefix + "-holidays");
            builder.AddAttribute(8, "class", "form-control form-control-sm");
            builder.AddAttribute(9, "rows", "3");
            builder.AddAttribute(10, "placeholder", "2026-12-25\n2026-12-26");
            // Holidays is bound as one raw string with its newlines kept. Nothing in this editor
            // splits the text or parses the dates.
            builder.AddAttribute(11, "value", BindConverter.FormatValue(Model.Holidays));
            builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, value => Model.Holidays = value, Model.Holidays));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            // This help text only describes how a close time before the open time is read. The
            // time inputs above accept any pair of times.
            builder.AddMarkupContent(13, "<div class=\"form-text\">One date per line, YYYY-MM-DD. A close time earlier than the open time runs past midnight.</div>");
            builder.CloseElement();
        }
    }
}
