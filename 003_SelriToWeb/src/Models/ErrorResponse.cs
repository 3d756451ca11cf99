namespace SelriTo.Web.Models;

/// <summary>An error body as the dashboard reads it: <c>{"error": ...}</c>.</summary>
public sealed record ErrorResponse<T>(T Error);
