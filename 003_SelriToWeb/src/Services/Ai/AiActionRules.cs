using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SelriTo.Core.Models;

namespace SelriTo.Web.Services.Ai;

/// <summary>
/// Pure validation, schema and filtering rules for agent actions, kept apart from
/// AiActionService so they can be unit tested without HTTP, database or AI pieces.
/// </summary>
public static class AiActionRules
{
    /// <summary>
    /// Parameter limits form a small, closed parameter surface by design: more parameters make
    /// tool selection less reliable and let prompt injection search across more fields.
    /// </summary>
    public const int MaxParams = 20;

    /// <summary>
    /// The most values an enum parameter may list.
    /// </summary>
    public const int MaxEnumValues = 50;

    /// <summary>
    /// Enum values are configuration text, so keep them recognizable as values rather than prose.
    /// </summary>
    public const int MaxEnumValueChars = 100;

    /// <summary>
    /// A parameter description is short helper text; the tool description carries the policy.
    /// Keeping it short keeps the assembled system prompt review-able.
    /// </summary>
    public const int MaxDescriptionChars = 300;

    /// <summary>
    /// The default and the upper bound for string parameter lengths.
    /// </summary>
    public const int DefaultStringMax = 200;
    public const int MaxStringMax = 1000;

    /// <summary>
    /// A mailbox is at most 254 characters overall (RFC 5321); the local part is separately
    /// bounded to 64 by the address pattern.
    /// </summary>
    public const int MaxEmailChars = 254;

    /// <summary>
    /// Caps on what an action's answer contributes: the number of dotted response fields,
    /// the characters kept per string, and the array elements kept. Keeping these small is the
    /// point of the whitelist — tool output is fed back to the model verbatim, so the
    /// whitelist is what keeps it trustworthy.
    /// </summary>
    public const int MaxResponseFields = 50;
    public const int MaxResponseStringChars = 500;
    public const int MaxResponseArrayItems = 20;

    /// <summary>
    /// The default and the upper bound for an action's daily call limit.
    /// </summary>
    public const int DefaultMaxCallsPerDay = 200;
    public const int MaxCallsPerDayLimit = 100000;

    /// <summary>
    /// Replaced for a redacted sensitive parameter everywhere a value is written down.
    /// </summary>
    public const string RedactedValue = "[redacted]";

    // Parameter names double as MCP tool argument names, so the same identifier shape applies.
    private static readonly Regex ParamName = new("^[A-Za-z_][A-Za-z0-9_]{0,63}$", RegexOptions.Compiled);
    private static readonly Regex Placeholder = new(@"\{([A-Za-z_][A-Za-z0-9_]{0,63})\}", RegexOptions.Compiled);
    private static readonly Regex PathSegment = new("^[A-Za-z0-9_-]{1,64}(\\[\\])?$", RegexOptions.Compiled);

    // Deliberately conservative: one local part, one @, a dotted domain, no whitespace.
    // Mail servers enforce the rest; this only rejects values that are clearly not addresses.
    private static readonly Regex EmailPattern = new("^[^@\\s]{1,64}@[^@\\s]+\\.[^@\\s]+$", RegexOptions.Compiled);
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Parses a parameter list stored as JSON, returning null list and a reason on malformed input.
    /// </summary>
    public static (List<AiActionParam>? Params, string? Error) ParseParams(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            // No parameters is a valid configuration and yields an empty list.
            return ([], null);
        }

        List<AiActionParam>? list;
        try
        {
            // A single object or a scalar is an administrator error, not "no parameters".
            if (JsonNode.Parse(json) is not JsonArray)
            {
                return (null, "Parameters must be a list.");
            }

            list = JsonSerializer.Deserialize<List<AiActionParam>>(json, Json);
        }
        catch (JsonException)
        {
            return (null, "Parameters are not valid JSON.");
        }

        if (list is null)
        {
            return (null, "Parameters must be a list.");
        }

        var problem = ValidateParams(list);
        return problem is null ? (list, null) : (null, problem);
    }

    /// <summary>
    /// Validates a parameter list, also used right after the administrator edits the action.
    /// </summary>
    public static string? ValidateParams(IReadOnlyList<AiActionParam> list)
    {
        if (list.Count > MaxParams)
        {
            return $"At most {MaxParams} parameters.";
        }

        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in list)
        {
            if (p is null)
            {
                return "A parameter is empty.";
            }

            // A null name becomes "" and fails the pattern, so names reaching line 142 are never
            // null.
            if (!ParamName.IsMatch(p.Name ?? "")) return $"\"{p.Name}\" is not a valid parameter name: start with a letter or _, then letters, digits or _.";
            if (!names.Add(p.Name)) return $"The parameter \"{p.Name}\" is declared twice.";

            // Normalizes the type in place, which means validation mutates the list.
            // SerializeParams afterwards stores the lower-case form.
            p.Type = (p.Type ?? "").Trim().ToLowerInvariant();
            if (!AiActionTypes.All.Contains(p.Type)) return $"\"{p.Name}\": type must be string, number, email or enum.";

            if (p.Description is { Length: > MaxDescriptionChars }) return $"\"{p.Name}\": the description is limited to {MaxDescriptionChars} characters.";

            if (p.Type == AiActionTypes.Enum)
            {
                var values = p.Values ?? [];
                if (values.Count == 0 || values.Count > MaxEnumValues) return $"\"{p.Name}\": an enum needs 1 to {MaxEnumValues} values.";
                // Control characters are refused here just as they are refused in arguments at
                // line 326. This keeps an enum value from ever being one the model could not
                // legally send.
                if (values.Any(v => string.IsNullOrEmpty(v) || v.Length > MaxEnumValueChars || HasControl(v)))
                    return $"\"{p.Name}\": each enum value is 1 to {MaxEnumValueChars} characters.";
                if (values.Distinct(StringComparer.Ordinal).Count() != values.Count)
                    return $"\"{p.Name}\": enum values must differ.";
            }
            else
            {
                // Settings that do not apply to the type are cleared. Because null values are not
                // written, stored JSON carries only the relevant settings.
                p.Values = null;
            }

            if (p.Type == AiActionTypes.String)
            {
                if (p.MaxLength is { } max && (max < 1 || max > MaxStringMax))
                    return $"\"{p.Name}\": maxLength is 1 to {MaxStringMax}.";
            }
            else
            {
                p.MaxLength = null;
            }

            if (p.Type == AiActionTypes.Number)
            {
                if (p.Min is { } lo && p.Max is { } hi && lo > hi)
                    return $"\"{p.Name}\": min is larger than max.";
                // Infinity and NaN are refused because they cannot be written as JSON numbers in
                // the schema.
                if ((p.Min is { } a && !double.IsFinite(a)) || (p.Max is { } b && !double.IsFinite(b)))
                    return $"\"{p.Name}\": min and max must be ordinary numbers.";
            }
            else
            {
                p.Min = null;
                p.Max = null;
            }
        }

        return null;
    }

    /// <summary>
    /// Serializes a validated parameter list for storage and for the administration form.
    /// </summary>
    public static string SerializeParams(IReadOnlyList<AiActionParam> list) =>
        JsonSerializer.Serialize(list, Json);

    /// <summary>
    /// Builds the strict JSON Schema for the action's tool. additionalProperties false plus
    /// enum and length limits keep the declared parameters the whole argument surface.
    /// </summary>
    public static string BuildSchema(IReadOnlyList<AiActionParam> list)
    {
        var props = new JsonObject();
        foreach (var p in list)
        {
            var node = new JsonObject();
            switch (p.Type)
            {
                case AiActionTypes.Number:
                    node["type"] = "number";
                    if (p.Min is { } lo) node["minimum"] = lo;
                    if (p.Max is { } hi) node["maximum"] = hi;
                    break;
                case AiActionTypes.Email:
                    node["type"] = "string";
                    node["format"] = "email";
                    node["maxLength"] = MaxEmailChars;
                    break;
                case AiActionTypes.Enum:
                    node["type"] = "string";
                    // Values are copied in their declared order.
                    node["enum"] = new JsonArray((p.Values ?? []).Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());
                    break;
                default:
                    node["type"] = "string";
                    // A string without its own maxLength gets DefaultStringMax, the same default
                    // that CheckValue enforces at line 342.
                    node["maxLength"] = p.MaxLength ?? DefaultStringMax;
                    break;
            }

            if (!string.IsNullOrWhiteSpace(p.Description)) node["description"] = p.Description;
            // Keys come from validated unique names, so no property is overwritten.
            props[p.Name] = node;
        }

        var schema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = props,
            ["additionalProperties"] = false,
        };

        var required = list.Where(p => p.Required).Select(p => (JsonNode?)JsonValue.Create(p.Name)).ToArray();
        // "required" is left out entirely when nothing is required, rather than written as an
        // empty array.
        if (required.Length > 0) schema["required"] = new JsonArray(required);
        return schema.ToJsonString();
    }

    /// <summary>
    /// Construction-time check that each {placeholder} in the URL names a declared
    /// required parameter. Enforced here rather than at request time because the model is
    /// only told the declared parameters: a placeholder it can never fill would fail every call.
    /// </summary>
    public static string? ValidateTemplate(string template, IReadOnlyList<AiActionParam> list)
    {
        // Only well-formed {name} placeholders are matched; other braces in the URL are ignored.
        foreach (Match m in Placeholder.Matches(template))
        {
            var name = m.Groups[1].Value;
            var param = list.FirstOrDefault(x => x.Name == name);
            if (param is null) return $"{{{name}}} in the URL is not a declared parameter.";
            if (!param.Required) return $"{{{name}}} is in the URL, so the parameter must be required.";
        }

        return null;
    }

    /// <summary>
    /// Validates the tool-call arguments the model produced against the declared parameters,
    /// so a call that the schema already refuses is never executed.
    /// </summary>
    public static (JsonObject? Args, string? Error) CheckArguments(IReadOnlyList<AiActionParam> list, string? argumentsJson)
    {
        // Missing or blank arguments count as an empty object, so an action with no required
        // parameters can still be called.
        var raw = string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson;
        // The length is checked before parsing, so oversized input is never parsed.
        if (raw.Length > 4000) return (null, "Arguments are too long.");

        JsonObject obj;
        try
        {
            if (JsonNode.Parse(raw) is not JsonObject parsed)
            {
                return (null, "Arguments must be a JSON object.");
            }

            obj = parsed;
        }
        catch (JsonException)
        {
            return (null, "Arguments are not valid JSON.");
        }

        // Assumes names are unique, since ToDictionary throws on duplicates. ValidateParams
        // guarantees this for lists it has accepted.
        var byName = list.ToDictionary(p => p.Name, StringComparer.Ordinal);
        // Every key is checked before any value, so an unknown key is reported even when a
        // required argument is also missing.
        foreach (var (key, _) in obj)
        {
            // The echoed key is cut to 64 characters so a long model-generated key does not flood
            // the error text.
            if (!byName.ContainsKey(key)) return (null, $"Unknown argument \"{Trim(key, 64)}\": only the declared parameters may be passed.");
        }

        var args = new JsonObject();
        foreach (var p in list)
        {
            obj.TryGetPropertyValue(p.Name, out var value);
            // A JSON null is treated exactly like an absent argument.
            if (value is null)
            {
                if (p.Required) return (null, $"Missing required argument \"{p.Name}\".");
                continue;
            }

            var problem = CheckValue(p, value);
            if (problem is not null) return (null, problem);
            // Cloned because a JsonNode can belong to only one parent, and the value still belongs
            // to the parsed input object.
            args[p.Name] = value.DeepClone();
        }

        return (args, null);
    }

    private static string? CheckValue(AiActionParam p, JsonNode value)
    {
        var kind = value.GetValueKind();
        if (p.Type == AiActionTypes.Number)
        {
            // true/false have their own kinds, so this rejects booleans and strings alike.
            if (kind != JsonValueKind.Number) return $"Argument \"{p.Name}\" must be a number.";
            // Reads the number as a double, so an integer argument is compared against min and max
            // the same way.
            var n = value.GetValue<double>();
            if (!double.IsFinite(n)) return $"Argument \"{p.Name}\" must be a number.";
            if (p.Min is { } lo && n < lo) return $"Argument \"{p.Name}\" must be at least {p.Min}.";
            if (p.Max is { } hi && n > hi) return $"Argument \"{p.Name}\" must be at most {p.Max}.";
            return null;
        }

        if (kind != JsonValueKind.String) return $"Argument \"{p.Name}\" must be a string.";
        var s = value.GetValue<string>();
        if (HasControl(s)) return $"Argument \"{p.Name}\" must not contain control characters or line breaks.";

        if (p.Type == AiActionTypes.Email)
        {
            // The overall length is checked separately because the pattern bounds only the local
            // part.
            return s.Length <= MaxEmailChars && EmailPattern.IsMatch(s)
                ? null
                : $"Argument \"{p.Name}\" must be an email address.";
        }

        if (p.Type == AiActionTypes.Enum)
        {
            // Matching is ordinal, so case must match exactly.
            return p.Values is not null && p.Values.Contains(s, StringComparer.Ordinal)
                ? null
                : $"Argument \"{p.Name}\" must be one of: {string.Join(", ", p.Values ?? [])}.";
        }

        var max = p.MaxLength ?? DefaultStringMax;
        // An empty string counts as missing only for required plain strings. Email and enum values
        // are rejected by their own checks at lines 330 and 337.
        if (s.Length == 0 && p.Required) return $"Missing required argument \"{p.Name}\".";
        if (s.Length > max) return $"Argument \"{p.Name}\" is limited to {max} characters.";
        return null;
    }

    private static bool HasControl(string s) => s.Any(char.IsControl);

    /// <summary>
    /// The arguments as stored for the execution log: sensitive parameters (and any key that
    /// is not a declared parameter) replaced by a constant, leaving the other values readable.
    /// </summary>
    public static string Redact(IReadOnlyList<AiActionParam>? list, string? argumentsJson)
    {
        if (string.IsNullOrWhiteSpace(argumentsJson)) return "{}";

        JsonObject obj;
        try
        {
            // A non-object is turned into a JsonException so it takes the same path as malformed
            // input.
            obj = JsonNode.Parse(argumentsJson) as JsonObject ?? throw new JsonException();
        }
        catch (JsonException)
        {
            // Unparseable arguments are logged as the constant, never as raw text, because the raw
            // text could hold sensitive values.
            return RedactedValue;
        }

        var sensitive = new HashSet<string>((list ?? []).Where(p => p.Sensitive).Select(p => p.Name), StringComparer.Ordinal);
        // Without a parameter list, only sensitivity decides redaction and unknown keys stay
        // readable. In that case the sensitive set is also empty.
        var known = list is null ? null : new HashSet<string>(list.Select(p => p.Name), StringComparer.Ordinal);
        var redacted = new JsonObject();
        foreach (var (key, value) in obj)
        {
            // Arguments never pass through here without being either redacted or copied; keys keep
            // their original order.
            redacted[key] = sensitive.Contains(key) || (known is not null && !known.Contains(key))
                ? RedactedValue
                : value?.DeepClone();
        }

        return redacted.ToJsonString();
    }

    /// <summary>
    /// The administrator's response whitelist, one dotted path per line (or comma separated).
    /// A trailing [] takes every element of the list at that point, so entries[].name keeps
    /// one name per entry. Returns null and a reason when a line is not a plain dotted path.
    /// </summary>
    public static (List<string>? Fields, string? Error) ParseResponseFields(string? text)
    {
        var fields = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return (fields, null);
        // Newlines and commas both separate paths; blank entries are dropped and surrounding
        // spaces trimmed.
        foreach (var raw in text.Split(['\n', '\r', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (raw.Length > 200) return (null, "A response field path is limited to 200 characters.");
            var segments = raw.Split('.');
            if (segments.Any(s => !PathSegment.IsMatch(s))) return (null, $"\"{Trim(raw, 60)}\" is not a field path: use names separated by dots, with [] for each item of a list (items[].name).");
            // Duplicate paths are kept only once.
            if (!fields.Contains(raw, StringComparer.Ordinal)) fields.Add(raw);
        }

        // The limit counts distinct paths, after duplicates are removed.
        return fields.Count > MaxResponseFields ? (null, $"At most {MaxResponseFields} response fields.") : (fields, null);
    }

    /// <summary>
    /// Rebuilds the action's JSON answer keeping only the whitelisted fields (bounded by the
    /// element and string limits). Everything else — including credential names and
    /// tokens an upstream API includes in its payloads — is dropped before the answer is kept
    /// or fed back to the model.
    /// </summary>
    public static (string? Json, string? Error) FilterResponse(string body, IReadOnlyList<string> fields)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(body);
        }
        catch (JsonException)
        {
            return (null, "The action's answer was not JSON, so none of it was used.");
        }

        var target = new JsonObject();
        // A body of the literal null parses to a null root and yields an empty object rather than
        // an error.
        if (root is null) return (target.ToJsonString(), null);

        foreach (var raw in fields)
        {
            // Splits each path into (name, isArray) steps. For example, "entries[].name" becomes
            // ("entries", true) and ("name", false).
            var steps = raw.Split('.').Select(s => s.EndsWith("[]", StringComparison.Ordinal) ? (s[..^2], true) : (s, false)).ToArray();
            Copy(root, target, steps, 0);
        }

        return (target.ToJsonString(), null);
    }

    private static void Copy(JsonNode source, JsonObject target, (string Name, bool Array)[] path, int index)
    {
        // A missing property, a JSON null, or a non-object at this step ends the path silently.
        // The answer then simply lacks that field; no error is raised.
        if (source is not JsonObject sourceObj || !sourceObj.TryGetPropertyValue(path[index].Name, out var value) || value is null)
        {
            return;
        }

        var (name, array) = path[index];
        var last = index == path.Length - 1;

        if (array)
        {
            if (value is not JsonArray list) return;
            // Reuses an array an earlier path already created, so that paths sharing a prefix
            // merge instead of overwriting each other.
            if (target[name] is not JsonArray dest)
            {
                dest = [];
                target[name] = dest;
            }

            // Only the first MaxResponseArrayItems elements are copied. A 35-element list
            // contributes 20.
            var count = Math.Min(list.Count, MaxResponseArrayItems);
            for (var i = 0; i < count; i++)
            {
                while (dest.Count <= i) dest.Add(last ? null : new JsonObject());
                if (last)
                {
                    // At the final step each element goes through Leaf, so string and size caps
                    // apply per element.
                    dest[i] = Leaf(list[i]);
                }
                else if (list[i] is not null)
                {
                    if (dest[i] is not JsonObject child)
                    {
                        child = [];
                        dest[i] = child;
                    }

                    // A null source element leaves the padded empty object in place, which keeps
                    // positions aligned with the source list.
                    Copy(list[i]!, child, path, index + 1);
                }
            }
            return;
        }

        if (last)
        {
            target[name] = Leaf(value);
            return;
        }

        if (target[name] is not JsonObject next)
        {
            next = [];
            target[name] = next;
        }

        Copy(value, next, path, index + 1);
    }

    /// <summary>
    /// A whitelisted value, cut off where it makes the answer unbounded: strings are truncated
    /// and collections copied at most partially, recursively.
    /// </summary>
    private static JsonNode? Leaf(JsonNode? value)
    {
        if (value is null) return null;
        switch (value.GetValueKind())
        {
            case JsonValueKind.String:
                var s = value.GetValue<string>();
                // A 600-character string keeps its first 500 characters plus "…", which is 501
                // characters in total.
                return JsonValue.Create(s.Length <= MaxResponseStringChars ? s : s[..MaxResponseStringChars] + "…");
            case JsonValueKind.Array:
                var list = new JsonArray();
                // Nested arrays are capped element by element, recursively.
                foreach (var item in value.AsArray().Take(MaxResponseArrayItems)) list.Add(Leaf(item));
                return list;
            case JsonValueKind.Object:
                var obj = new JsonObject();
                // A whitelisted object leaf keeps at most MaxResponseFields properties, each
                // capped recursively.
                foreach (var (k, v) in value.AsObject().Take(MaxResponseFields)) obj[k] = Leaf(v);
                return obj;
            default:
                return value.DeepClone();
        }
    }

    /// <summary>
    /// POST, PUT, PATCH and DELETE change something upstream; GET does not.
    /// </summary>
    public static bool DefaultIsWrite(string method) => !string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The default approval mode for a method: reads run straight away, writes need approval.
    /// </summary>
    public static string DefaultApproval(bool isWrite) => isWrite ? AiActionApproval.Agent : AiActionApproval.None;

    /// <summary>
    /// Clamps an administrator-entered daily limit into range, falling back to the default
    /// when nothing sensible was entered.
    /// </summary>
    public static int ClampCallsPerDay(int? value) =>
        Math.Clamp(value is > 0 ? value.Value : DefaultMaxCallsPerDay, 1, MaxCallsPerDayLimit);

    /// <summary>
    /// Cuts by UTF-16 code units; this is used only for the shortened text in error messages.
    /// </summary>
    private static string Trim(string s, int max) => s.Length > max ? s[..max] : s;
}
