using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SelriTo.Web.Services.Ai;

/// <summary>
/// Validation rules shared by everything that assembles an AI tool request: the editor (file-backed
/// tools), the connectivity test and execution.
///
/// The shape of these rules is the approval boundary. A model may only fill in the *values* of a reviewed
/// request -- it can neither name the URL nor scatter credentials, so the domain an administrator approved
/// is the domain the server contacts.
/// </summary>
public static class AiToolRules
{
    public const int MaxTools = 25;
    public const int MaxSchemaChars = 8000;
    public static readonly string[] Methods = { "GET", "POST", "PUT", "PATCH", "DELETE" };
    public const int MaxArgumentsChars = 4000;
    public const int MaxResponseBytes = 16 * 1024;
    public const int MaxHeaders = 10;
    public const int MinTimeoutSeconds = 1, MaxTimeoutSeconds = 30;
    public const string MaskedSecret = "********";

    // Tool names play the function name in the tool specification, so they must stay predictable.
    private static readonly Regex NamePattern = new(@"^[A-Za-z][A-Za-z0-9_-]{0,63}$", RegexOptions.Compiled);

    // {name} placeholders: substituted per request and URL-encoded.
    private static readonly Regex Placeholder = new(@"\{([A-Za-z_][A-Za-z0-9_]{0,63})\}", RegexOptions.Compiled);

    public static bool IsValidName(string name) => name is not null && NamePattern.IsMatch(name);

    // Header names as the wire accepts them; some are forbidden (below) since they select routing or
    // framing rather than authenticate the caller.
    private static readonly Regex HeaderName = new(@"^[A-Za-z0-9-]{1,64}$", RegexOptions.Compiled);

    /// <summary>
    /// The comparison ignores case, so "host" and "HOST" are refused the same way as "Host".
    /// </summary>
    private static readonly HashSet<string> ForbiddenHeaders = new(StringComparer.OrdinalIgnoreCase)
        { "Host", "Content-Length", "Transfer-Encoding", "Connection", "Upgrade", "Expect",
          "Proxy-Authorization", "TE", "Trailer" };

    /// <summary>May an administrator set this header? Forbidden ones select routing or framing rather
    /// than authenticate the caller.</summary>
    public static bool IsValidHeaderName(string name) =>
        name is not null && HeaderName.IsMatch(name) && !ForbiddenHeaders.Contains(name);

    /// <summary>
    /// The parameter schema is a JSON Schema published verbatim as the function's parameters, so it must
    /// at least be an object shape -- otherwise the model receives a tool it cannot call.
    /// </summary>
    public static string? ValidateSchema(string schema)
    {
        if (string.IsNullOrWhiteSpace(schema))
            return "The parameter schema is required (use {\"type\":\"object\",\"properties\":{}} for none).";
        if (schema.Length > MaxSchemaChars)
            return $"The parameter schema is limited to {MaxSchemaChars} characters.";
        try
        {
            // JsonNode.Parse throws JsonException on malformed text, and that is caught below. A
            // top-level array or scalar parses without error but fails this test.
            if (JsonNode.Parse(schema) is not JsonObject root)
                return "The parameter schema must be a JSON object.";
            // "type" may be left out, but if it is present it must be the string "object".
            if (root.TryGetPropertyValue("type", out var type)
                && (type is not JsonValue typeValue || typeValue.ToString() != "object"))
                return "The parameter schema's type must be \"object\".";
            if (root.TryGetPropertyValue("properties", out var props) && props is not JsonObject)
                return "\"properties\" must be an object.";
            if (root.TryGetPropertyValue("required", out var req) && req is not JsonArray)
                return "\"required\" must be an array of property names.";
            return null;
        }
        catch (JsonException)
        {
            return "The parameter schema is not valid JSON.";
        }
    }

    /// <summary>
    /// Placeholders live in the URL *path or query only* and only substitute values, so an administrator
    /// can never be shown an approved domain that a model's arguments later point elsewhere (an `@` in a
    /// substituted value stays inert data in the path; it can never become userinfo).
    /// </summary>
    public static string? ValidateUrlTemplate(string template)
    {
        if (string.IsNullOrWhiteSpace(template))
            return "The URL is required.";
        if (template.Length > 1000)
            return "The URL is limited to 1000 characters.";
        // Only the first "://" counts. Everything before it is treated as the scheme.
        var schemeEnd = template.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd < 0)
            return "The URL must be an absolute http or https URL.";
        var rest = schemeEnd + 3;
        var pathStart = template.IndexOfAny(new[] { '/', '?', '#' }, rest);
        var authority = pathStart < 0 ? template[rest..] : template[rest..pathStart];
        if (template[..rest].Contains('{') || authority.Contains('{') || authority.Contains('}'))
            return "Placeholders may only appear in the path or query, never in the scheme or host.";
        // This check runs on the template, so userinfo can only come from the administrator, and
        // it is refused there as well.
        if (authority.Contains('@'))
            return "The URL must not carry credentials; use a header instead.";

        // Placeholders are filled with "x" first, so that Uri.TryCreate judges the shape of the
        // URL rather than failing on the braces.
        var filled = Placeholder.Replace(template, "x");
        return Uri.TryCreate(filled, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https"
            ? null
            : "The URL must be an absolute http or https URL.";
    }

    /// <summary>The template with placeholders filled by a neutral value, for sending a real connectivity
    /// request without inventing params.</summary>
    public static string SampleUrl(string template) => Placeholder.Replace(template, "x");

    /// <summary>
    /// Validates the model's arguments, which is ALL the model supplied: it chose the tool, never the
    /// request (method, URL and headers come from the reviewed definition).
    /// </summary>
    public static (JsonObject? Args, string? Error) CheckArguments(string schema, string argumentsJson)
    {
        // Empty or whitespace arguments are treated as an empty object, so a tool with no required
        // params can still be called.
        var json = string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson;
        // The length limit is checked before parsing, so oversized input is never parsed.
        if (json.Length > MaxArgumentsChars)
            return (null, "Arguments are too long.");
        JsonObject args;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject parsed)
                return (null, "Arguments must be a JSON object.");
            args = parsed;
        }
        catch (JsonException)
        {
            return (null, "Arguments are not valid JSON.");
        }

        // Required means PRESENT: the URL and headers are templates over these params, so a missing one
        // would be sent out verbatim -- and a server decides what to do with a literal credential
        // placeholder. Said here, loudly, instead of discovered in a log.
        JsonObject? properties = null;
        var required = new List<string>();
        try
        {
            if (JsonNode.Parse(schema) is JsonObject spec)
            {
                properties = spec["properties"] as JsonObject;
                if (spec["required"] is JsonArray req)
                    required.AddRange(req.OfType<JsonValue>().Select(v => v.ToString()));
            }
        }
        catch (JsonException)
        {
            // The schema itself was validated when saved; tolerate anything malformed here.
        }
        foreach (var name in required)
            if (!args.ContainsKey(name) || args[name] is null)
                return (null, $"Missing required argument \"{name}\".");

        // With no declared properties, the arguments are returned as parsed, and nothing is
        // filtered out.
        if (properties is null || properties.Count == 0)
            return (args, null);

        var clean = new JsonObject();
        foreach (var (key, node) in args)
        {
            if (!properties.TryGetPropertyValue(key, out var prop))
                continue; // extra property: ignored rather than forwarded
            // A property whose schema is not an object, or that has no "type", gets no type check.
            var type = (prop as JsonObject)?["type"]?.ToString();
            // An explicit null passes the type check. For a required name, it has already been
            // rejected above.
            if (node is not null && type is not null && !TypeMatches(node, type))
                return (null, $"Argument \"{key}\" must be a {type}.");
            // DeepClone is needed because a JsonNode can belong to only one parent, and this node
            // is still attached to args.
            clean[key] = node?.DeepClone();
        }
        return (clean, null);
    }

    private static bool TypeMatches(JsonNode value, string type) => type switch
    {
        "string" => value.GetValueKind() == JsonValueKind.String,
        "number" => value.GetValueKind() == JsonValueKind.Number,
        "integer" => value.GetValueKind() == JsonValueKind.Number && value is JsonValue v && v.TryGetValue<long>(out _),
        "boolean" => value.GetValueKind() is JsonValueKind.True or JsonValueKind.False,
        "array" => value.GetValueKind() == JsonValueKind.Array,
        "object" => value.GetValueKind() == JsonValueKind.Object,
        _ => true, // unknown types add no constraint
    };

    /// <summary>Assembles the wire request for a reviewed definition.</summary>
    /// <returns>URL, and the body to send (JSON for methods other than GET/DELETE; null otherwise).</returns>
    public static (string Url, string? Body) BuildRequest(string method, string template, JsonObject args)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        var url = Placeholder.Replace(template, m =>
        {
            // A placeholder with no matching argument reads as null, which Scalar turns into "".
            // For example, "/items/{id}" without id becomes "/items/".
            var name = m.Groups[1].Value;
            used.Add(name);
            // EscapeDataString percent-encodes '/', '?', '#' and '@'. This keeps a substituted
            // value as a single inert piece of the path or query.
            return Uri.EscapeDataString(Scalar(args[name]));
        });

        if (method.ToUpperInvariant() is "GET" or "DELETE")
        {
            // Everything not consumed by the path is the query, so the schema defines the URL entirely.
            var query = args.Where(kv => !used.Contains(kv.Key) && kv.Value is not null)
                .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(Scalar(kv.Value!)))
                .ToList();
            // If the template already has a query, the extra pairs are appended with '&' instead
            // of a second '?'.
            if (query.Count > 0)
                url += (url.Contains('?') ? "&" : "?") + string.Join("&", query);
            return (url, null);
        }

        // The body carries every argument, including the ones already placed in the path.
        return (url, args.ToJsonString());
    }

    /// <summary>
    /// String values are sent raw, and every other value is sent as its JSON text. For example,
    /// "abc" becomes abc, 5 becomes 5, true becomes true, and [1,2] becomes [1,2] before escaping.
    /// </summary>
    private static string Scalar(JsonNode? node) =>
        node is JsonValue { } v && v.GetValueKind() == JsonValueKind.String
            ? v.GetValue<string>()
            : (node?.ToJsonString() ?? "");

    public static int ClampTimeout(int seconds) =>
        Math.Clamp(seconds <= 0 ? MaxHeaders : seconds, MinTimeoutSeconds, MaxTimeoutSeconds);

    /// <summary>Header names only (values may be masked secrets).</summary>
    public static IReadOnlyList<string> HeaderNames(string headersJson)
    {
        try
        {
            // If the headers are unparsable or are not a JSON object, the result is an empty list
            // rather than an error.
            if (!string.IsNullOrWhiteSpace(headersJson) && JsonNode.Parse(headersJson) is JsonObject obj)
                return obj.Select(kv => kv.Key).ToList();
        }
        catch (JsonException)
        {
        }
        return Array.Empty<string>();
    }
}
