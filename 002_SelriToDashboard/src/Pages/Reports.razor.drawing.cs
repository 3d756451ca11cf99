/*
 * Draws the page's two chart shapes into the render tree and formats the numbers they show.
 * StackedBars turns a list of days, each holding ordered (series, value) pairs, into one SVG whose
 * segments take their colour from a CSS variable named after the series and, when the chart is
 * clickable, send a click to OpenSegment. HorizontalBars turns (name, value, caption, link) rows
 * into a three-column grid of name, proportional fill and caption, all scaled against the largest
 * value. Duration formats seconds for tiles and tables, and F formats SVG coordinates with the
 * invariant culture so the markup keeps a dot as its decimal separator whatever the user's
 * culture.
 */
using System.Globalization;
using System.Net;
using Microsoft.AspNetCore.Components;

namespace SelriTo.Dashboard.Pages;

/// <summary>The drawing half of the reports: the bar and stacked charts as inline SVG and styled divs.
/// No chart library script, no canvas.</summary>
public partial class Reports
{
    /// <summary>Bars per day with one stack segment per series, in the order the arguments give. When the chart
    /// is clickable, each segment links to that series' conversations on that day. The names, when given, label
    /// the series in the tooltips.</summary>
    private RenderFragment StackedBars(List<(string Date, List<(string Series, int Value)> Series)> days, bool clickable = true,
        Dictionary<string, string>? names = null) => builder =>
    {
        // Everything is laid out in viewBox units, not pixels, and the style below scales the
        // 900-unit width to the container. The plot runs from y 8 down to y 200 (220 minus the
        // 20-unit band kept for date labels), and from x 32, leaving the left strip for tick
        // numbers.
        const double width = 900, height = 220, top = 8, bottom = 20, left = 32;
        const double plotHeight = height - top - bottom;
        // max is the tallest day's total and at least 1, so an empty list or all-zero days do not
        // divide by zero, and every bar is scaled against the same top.
        var max = Math.Max(1, days.Count == 0 ? 1 : days.Max(d => d.Series.Sum(p => p.Value)));
        // Each day gets an equal slot and the bar is 3 units narrower than it, clamped between 2
        // and 28. E.g. 30 days: slot = 868 / 30 ≈ 28.9, bar ≈ 25.9; 365 days: slot ≈ 2.4, bar held
        // at 2.
        var slot = (width - left) / Math.Max(1, days.Count);
        var barWidth = Math.Max(2d, Math.Min(28d, slot - 3));
        // Math.Round rounds halves to even: max 5 gives ticks 0, 2, 5 and max 7 gives 0, 4, 7;
        // with max 1 the half rounds to 0 and Distinct leaves just 0 and 1.
        var ticks = new[] { 0, (int)Math.Round(max / 2.0), max }.Distinct().ToArray();   // gridlines at 0 / half / top

        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "viewBox", $"0 0 {F(width)} {F(height)}");
        builder.AddAttribute(2, "style", "width: 100%; height: auto;");
        builder.AddAttribute(3, "role", "img");
        builder.AddAttribute(4, "aria-label", "Conversations per day");
        builder.AddAttribute(5, "class", "rv-stacked");
        foreach (var v in ticks)
        {
            // A value maps linearly onto the plot, 0 at y 200 and max at y 8; the tick number is
            // placed 4 units left of the plot, right-aligned.
            var y = top + plotHeight - v / (double)max * plotHeight;
            builder.OpenElement(10, "line");
            builder.AddAttribute(11, "x1", F(left));
            builder.AddAttribute(12, "x2", F(width));
            builder.AddAttribute(13, "y1", F(y));
            builder.AddAttribute(14, "y2", F(y));
            builder.AddAttribute(15, "stroke", "var(--rv-grid)");
            builder.AddAttribute(16, "stroke-width", "1");
            builder.CloseElement();
            builder.AddMarkupContent(17, $"<text x=\"{F(left - 4)}\" y=\"{F(y + 4)}\" text-anchor=\"end\" font-size=\"10\" fill=\"var(--rv-text)\">{F(v)}</text>");
        }

        for (var d = 0; d < days.Count; d++)
        {
            var day = days[d];
            // x centres the bar in its slot. yBottom starts on the baseline and climbs as segments
            // are stacked, so the first series in each day's list sits at the bottom of the bar.
            var x = left + d * slot + (slot - barWidth) / 2;
            var yBottom = top + plotHeight;
            var total = day.Series.Sum(p => p.Value);
            foreach (var (series, value) in day.Series)
            {
                // Zero and negative values draw nothing; the AI chart's remainder series can come
                // out negative and is dropped here.
                if (value <= 0)
                    continue;
                // A segment is value / max of the plot height; its rect starts 2 units below its
                // top edge and is 2 units shorter, at least 1. E.g. max 10, value 5: seg 96,
                // yBottom moves from 200 to 104, rect y 106, height 94.
                var seg = value / (double)max * plotHeight;
                var yTop = Math.Max(1, seg - 2);   // leaves a 2px gap between segments
                yBottom -= seg;
                var seriesName = series;
                var dayDate = day.Date;
                // The fill reads var(--rv-<series>), so every series key needs a matching variable
                // in the page's style block. The click handler is attached to every segment;
                // OpenSegment returns at once when clickable is false, and only clickable charts
                // get the rv-click pointer cursor.
                builder.OpenElement(20, "rect");
                builder.AddAttribute(21, "class", "rv-seg " + (clickable ? "rv-click" : ""));
                builder.AddAttribute(22, "x", F(x));
                builder.AddAttribute(23, "y", F(yBottom + 2));
                builder.AddAttribute(24, "width", F(barWidth));
                builder.AddAttribute(25, "height", F(yTop));
                builder.AddAttribute(26, "fill", $"var(--rv-{series})");
                builder.AddAttribute(27, "rx", "1");
                builder.AddAttribute(28, "data-day", dayDate);
                builder.AddAttribute(29, "data-series", seriesName);
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create(this, () => OpenSegment(clickable, seriesName, dayDate)));
                // The SVG title is the hover tooltip, e.g. "<day>: 5 open (12 total) - click to
                // open them"; when names has an entry for the series key, that text replaces the
                // key.
                builder.OpenElement(31, "title");
                builder.AddContent(32, day.Date);
                builder.AddContent(33, ": ");
                builder.AddContent(34, value);
                builder.AddContent(35, " ");
                builder.AddContent(36, names is not null && names.TryGetValue(series, out var sname) ? sname : series);
                builder.AddContent(37, " (");
                builder.AddContent(38, total);
                builder.AddContent(39, " total)");
                builder.AddContent(40, clickable ? " - click to open them" : "");
                builder.CloseElement();
                builder.CloseElement();
            }
            // Date labels are thinned to about eight: up to 31 days the step is count / 8, at
            // least 1 (7 days: every day; 30 days: every third); longer ranges step by count / 8,
            // at least 3 there (90 days: every 11th). The first five characters are cut, so a
            // yyyy-MM-dd date reads MM-dd, and the text is HTML-encoded because it goes in as raw
            // markup.
            if (days.Count <= 31 ? d % Math.Max(1, days.Count / 8) == 0 : d % (days.Count / 8) == 0)
                builder.AddMarkupContent(41, $"<text x=\"{F(x + barWidth / 2)}\" y=\"{F(height - 4)}\" text-anchor=\"middle\" font-size=\"10\" fill=\"var(--rv-text)\">{WebUtility.HtmlEncode(day.Date[5..])}</text>");
        }
        builder.CloseElement();
    };

    /// <summary>Horizontal bars: name, value, caption, and a link (null: no link).</summary>
    private RenderFragment HorizontalBars(List<(string Name, double Value, string Label, string? Link)> rows) => builder =>
    {
        // Empty or all-zero rows use a max of 1, so every fill gets 0% and the stylesheet's 2px
        // min-width leaves a sliver.
        var max = rows.Count == 0 ? 1 : Math.Max(1, rows.Max(r => r.Value));
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rv-hbar");
        foreach (var r in rows)
        {
            // A row with a link gets an anchor as its name cell, tagged data-bar-link; without
            // one, a plain div. Each row adds three grid children, name, track and caption, which
            // the .rv-hbar grid places in its three columns.
            if (r.Link is not null)
            {
                builder.OpenElement(10, "a");
                builder.AddAttribute(11, "class", "rv-name");
                builder.AddAttribute(12, "title", r.Name + " - open these conversations");
                builder.AddAttribute(13, "href", r.Link);
                builder.AddAttribute(14, "data-bar-link");
                builder.AddContent(15, r.Name);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "rv-name");
                builder.AddAttribute(22, "title", r.Name);
                builder.AddContent(23, r.Name);
                builder.CloseElement();
            }
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "rv-track");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "rv-fill");
            // The fill width is the value's share of the largest, e.g. values 8 and 2 give 100%
            // and 25%.
            builder.AddAttribute(34, "style", $"width: {F(r.Value / max * 100)}%;");
            builder.AddAttribute(35, "title", $"{r.Name}: {r.Label}");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n                ");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "rv-value");
            builder.AddContent(43, r.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>Seconds as a short duration: s under a minute, then m, h, d, with one decimal above the minute;
    /// "-" when there is no figure.</summary>
    private static string Duration(double? seconds)
    {
        // Examples: 45.6 → "46s", 150 → "2.5m", 5400 → "1.5h", 172800 → "2d"; ".#" drops a zero
        // decimal. Unlike F, these strings use the current culture's decimal separator.
        if (seconds is null)
            return "-";
        var v = seconds.Value;
        return v < 60 ? $"{v:0}s"
            : v < 3600 ? $"{v / 60:0.#}m"
            : v < 86400 ? $"{v / 3600:0.#}h"
            : $"{v / 86400:0.#}d";
    }

    /// <summary>
    /// At most two decimals, e.g. 28.9333 → "28.93" and 200 → "200".
    /// </summary>
    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
