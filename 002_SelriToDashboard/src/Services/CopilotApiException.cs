using System.Net.Http.Json;
using System.Text.Json;
using SelriTo.Dashboard.Models;

namespace SelriTo.Dashboard.Services;

/// <summary>A failed AI call, carrying the HTTP status and server error code.</summary>
public sealed class CopilotApiException(string message, int status, string? code) : Exception(message)
{
    /// <summary>The HTTP status the server answered with.</summary>
    public int Status { get; } = status;

    /// <summary>The server's error code.</summary>
    public string? Code { get; } = code;

    /// <summary>True when the server answered 402 and the account cannot call AI.</summary>
    public bool Locked => Status == 402;
}
