namespace SelriTo.Core.Contacts;

/// <summary>Rules of the activity timeline shared by the repository and the API.</summary>
public static partial class ActivityTimeline
{
    /// <summary>
    /// Merges streams that are each ordered newest first into one page of at most take items,
    /// newest first, ties broken by RefId. NextBefore is the time of the last item when more remain.
    /// </summary>
    public static (IReadOnlyList<TimelineItem> Items, DateTime? NextBefore) Merge(
        IEnumerable<IReadOnlyList<TimelineItem>> streams, int take)
    {
        var all = streams.SelectMany(s => s)
            .OrderByDescending(i => i.At).ThenByDescending(i => i.RefId)
            .ToList();
        var page = all.Take(take).ToList();
        return (page, all.Count > take && page.Count > 0 ? page[^1].At : null);
    }

    public const int DefaultTake = 30, MaxTake = 100;

    /// <summary>The filter groups of the timeline and the item kinds each shows, in display order.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> Groups = new Dictionary<string, IReadOnlyList<string>>
    {
        ["conversations"] = new[] { "conversation_started", "conversation_resolved" },
        ["feedback"] = new[] { "rating", "survey" },
        ["notes"] = new[] { "note" },
        ["shop"] = new[] { "shop_event" },
        ["campaigns"] = new[] { "campaign" },
        ["changes"] = new[] { "change", "import" },
    };

    /// <summary>
    /// The kinds a type filter asks for: blank is every kind; otherwise group names or kind names,
    /// comma separated. Returns the error, or null.
    /// </summary>
    public static string? ParseTypes(string? type, out IReadOnlyCollection<string> kinds)
    {
        var all = Groups.Values.SelectMany(k => k).ToList();
        kinds = all;
        if (string.IsNullOrWhiteSpace(type)) return null;
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in type.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var name = part.ToLowerInvariant();
            if (Groups.TryGetValue(name, out var group)) wanted.UnionWith(group);
            else if (all.Contains(name)) wanted.Add(name);
            else return $"type must be one of: {string.Join(", ", Groups.Keys)}.";
        }
        kinds = wanted;
        return null;
    }

    /// <summary>Reads a page cursor; blank is the first page. Returns the error, or null.</summary>
    public static string? ParseCursor(string? before, out DateTime? cursor)
    {
        cursor = null;
        if (string.IsNullOrWhiteSpace(before)) return null;
        if (!DateTime.TryParse(before.Trim(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var at))
            return "before must be the cursor of a previous page.";
        cursor = DateTime.SpecifyKind(at, DateTimeKind.Utc);
        return null;
    }

    /// <summary>The cursor of the page after the item at <paramref name="at"/>, exact to the tick.</summary>
    public static string FormatCursor(DateTime at)
        => DateTime.SpecifyKind(at, DateTimeKind.Utc).ToString("o", System.Globalization.CultureInfo.InvariantCulture);

    public static int ClampTake(int? take) => Math.Clamp(take ?? DefaultTake, 1, MaxTake);

    /// <summary>The headline of an item.</summary>
    public static string Title(TimelineItem i) => i.Kind switch
    {
        "conversation_started" => i.Channel is { Length: > 0 } channel && channel != "web"
            ? $"Conversation started ({channel})" : "Conversation started",
        "conversation_resolved" => "Conversation resolved",
        "rating" => i.Score is { } rating ? $"Rated the chat {rating}" : "Rated the chat",
        "survey" => $"{(i.Subtype ?? "survey").ToUpperInvariant()} answer{(i.Score is { } score ? $": {score}" : "")}",
        "note" => (i.Subtype == "company" ? "Company note" : "Note") + (i.Actor is { Length: > 0 } author ? $" by {author}" : ""),
        "shop_event" => i.Subtype is { Length: > 0 } name
            ? char.ToUpperInvariant(name[0]) + name[1..].Replace('_', ' ') : "Shop event",
        "campaign" => i.Subtype == "channel" ? "Broadcast message sent" : "Campaign shown",
        "change" => i.Subtype switch
        {
            "contact.update" => "Details changed",
            "contact.label" => "Labels changed",
            "contact.merge" => "Merged with another contact",
            "contact.company" => "Company changed",
            "company.update" => "Company details changed",
            "company.merge" => "Merged with another company",
            "company.link" => "Contacts linked to the company",
            "company.unlink" => "Contact removed from the company",
            _ => "Changed",
        },
        "import" => "Imported",
        _ => i.Kind,
    };

    /// <summary>The line under the headline, or null.</summary>
    public static string? Detail(TimelineItem i) => i.Kind switch
    {
        "conversation_started" => string.Join(" · ", new[]
        {
            string.IsNullOrWhiteSpace(i.Text) ? null : i.Text.Trim(),
            i.MessageCount is { } n ? (n == 1 ? "1 message" : $"{n} messages") : null,
        }.Where(p => p is not null)) is { Length: > 0 } line ? line : null,
        "import" => string.IsNullOrWhiteSpace(i.Text) ? null : $"From {i.Text}",
        _ => string.IsNullOrWhiteSpace(i.Text) ? null : i.Text,
    };
}
