using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace SelriTo.Web.ApiDocs;

/// <summary>
/// One endpoint set deliberately left out of the public API reference.
/// </summary>
public sealed record ExcludedEndpoint(string Method, string Path, string Action, string Reason);

/// <summary>
/// The generated document plus an honest accounting of what it covers.
/// </summary>
public sealed record OpenApiBuildResult(
    JsonObject Document,
    IReadOnlyList<ExcludedEndpoint> Excluded,
    int OperationCount);
