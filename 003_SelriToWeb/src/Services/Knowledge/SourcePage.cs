namespace SelriTo.Web.Services.Knowledge;

/// <summary>One page of a knowledge source: where it came from, its title and its text.</summary>
public sealed record SourcePage(string Url, string Title, string Text);
