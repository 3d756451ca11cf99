namespace SelriTo.Web.Services.Knowledge;

/// <summary>What one sync of a knowledge source did: how many pages it read and changed,
/// the chunks it produced and embedded, and the errors it met.</summary>
public sealed record KnowledgeSyncOutcome(
    bool Succeeded,
    int Pages,
    int PagesChanged,
    int Chunks,
    int Embedded,
    IReadOnlyList<string> Errors);
