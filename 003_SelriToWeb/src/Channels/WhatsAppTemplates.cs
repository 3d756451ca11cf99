using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using SelriTo.Core.Domain;

namespace SelriTo.Web.Channels;

/// <summary>
/// WhatsApp message template support.
///
/// Outside a 24 hour conversation window WhatsApp refuses any free text, so
/// outbound messages have to go through pre-approved templates.
///
/// Two providers carry WhatsApp in this product: the native Meta Cloud API
/// and Twilio's. The template APIs differ substantially, so the module
/// carries one set of list/send methods per provider and the same
/// placeholder logic in front of both.
/// </summary>
public static class WhatsAppTemplates
{
    /// <summary>
    /// Upper bound on the pages followed in one fetch, so a provider with a
    /// deep library cannot keep a sync running for minutes.
    /// </summary>
    public const int MaxPages = 10;

    /// <summary>
    /// Longest value accepted for a single template parameter.
    /// </summary>
    public const int MaxVariableLength = 1024;

    /// <summary>
    /// Matches one or two digits between double braces, spaces allowed inside, so "{{ 3 }}" counts
    /// and "{{100}}" does not. Numbering is capped at 99 by the pattern.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{\{\s*(\d{1,2})\s*\}\}", RegexOptions.CultureInvariant);

    public static bool Supports(string channelType) =>
        channelType == "whatsapp" || channelType == "twilio_whatsapp";

    /// <summary>
    /// The highest placeholder used. WhatsApp numbers them from 1 and the
    /// values must then stay in order, so "{{1}} and {{3}}" means three
    /// values must be supplied, the middle one included.
    /// </summary>
    public static int CountVariables(string? body)
    {
        // Starts at zero, so a null or placeholder-free body needs no values. The count is the
        // highest number used, not the number of matches: "{{2}} {{2}}" gives 2.
        var highest = 0;
        foreach (Match match in Placeholder.Matches(body ?? string.Empty))
        {
            if (int.TryParse(match.Groups[1].Value, out var number) && number > highest)
                highest = number;
        }
        return highest;
    }

    /// <summary>
    /// Values are one-based: "{{1}}" takes variables[0]. A placeholder with no value, such as
    /// "{{0}}" or one past the list, is left as written rather than dropped.
    /// </summary>
    public static string Render(string? body, IReadOnlyList<string> variables) =>
        Placeholder.Replace(body ?? string.Empty, m =>
            int.TryParse(m.Groups[1].Value, out var n) && n >= 1 && n <= variables.Count
                ? variables[n - 1]
                : m.Value);

    /// <summary>
    /// Reasons a fill-in is unusable, or null. Carried back to the agent as
    /// a sentence, so it is written as one rather than as a code.
    /// </summary>
    public static string? ValidateVariables(ChannelTemplate template, IReadOnlyList<string>? variables)
    {
        var values = variables ?? Array.Empty<string>();

        // Status is checked before the count, so an unapproved template reports that reason even
        // when the values are also wrong.
        if (!string.Equals(template.Status, "approved", StringComparison.OrdinalIgnoreCase))
            return $"the template \"{template.Name}\" is {template.Status}, not approved, so WhatsApp will not deliver it";

        // The count must match exactly; extra values are refused as well as missing ones.
        if (values.Count != template.VariableCount)
            return $"the template \"{template.Name}\" needs {template.VariableCount} value(s), {values.Count} given";

        for (var i = 0; i < values.Count; i++)
        {
            // A null entry is treated as empty, so it fails the empty check instead of throwing.
            var value = values[i] ?? string.Empty;
            if (value.Trim().Length == 0)
                return $"value {i + 1} is empty";
            if (value.Length > MaxVariableLength)
                return $"value {i + 1} is longer than {MaxVariableLength} characters";
            // The five-space literal is what the message means by "more than four spaces in a
            // row".
            if (value.Contains('\n') || value.Contains('\r') || value.Contains('\t') || value.Contains("     "))
                return $"value {i + 1} contains a line break, tab or more than four spaces in a row, which WhatsApp does not allow in a template value";
        }

        return null;
    }

    // -------------------------------------------------------------- Meta list

    public static HttpRequestMessage BuildMetaList(ChannelEndpoints ep, InboxSettings settings)
    {
        // Category and components come with the list, so the agent can see
        // the full wording of a template.
        var url = MetaWebhook.GraphUrl(ep, Uri.EscapeDataString(settings.Get("businessAccountId") ?? "") + "/message_templates")
                  + "?limit=100&fields=id,name,language,status,category,components";
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // A missing token still yields a header with an empty value, so the provider's refusal
        // comes back as a status error rather than an exception here.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.Get("accessToken") ?? "");
        return request;
    }

    public static (List<ChannelTemplate> Templates, string? Next) ParseMeta(string json, DateTime now)
    {
        var templates = new List<ChannelTemplate>();
        using var document = JsonDocument.Parse(json);

        foreach (var item in ChannelHttp.Arr(document.RootElement, "data"))
        {
            var name = ChannelHttp.Str(item, "name");
            var language = ChannelHttp.Str(item, "language");
            // Rows missing a name or language are skipped rather than failing the whole page.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(language)) continue;

            // Only the template's body is stored, the part the agent fills
            // values into. Header, footer and buttons are not kept.
            var body = ChannelHttp.Arr(item, "components")
                .Where(c => string.Equals(ChannelHttp.Str(c, "type"), "BODY", StringComparison.OrdinalIgnoreCase))
                .Select(c => ChannelHttp.Str(c, "text"))
                .FirstOrDefault() ?? string.Empty;

            templates.Add(Make(name, language, ChannelHttp.Str(item, "category"),
                ChannelHttp.Str(item, "status"), body, ChannelHttp.Str(item, "id"), now));
        }

        // A null here ends paging in FetchAsync.
        var next = ChannelHttp.Str(document.RootElement, "paging", "next");
        return (templates, next);
    }

    public static HttpRequestMessage BuildMetaSend(ChannelEndpoints ep, InboxSettings settings, string to, OutboundTemplate template)
    {
        var name = new Dictionary<string, object?>
        {
            ["name"] = template.Name,
            ["language"] = new Dictionary<string, object?> { ["code"] = template.Language }
        };

        // With no values the components array is left out entirely rather than sent empty.
        if (template.Variables.Count > 0)
        {
            name["components"] = new object?[]
            {
                new Dictionary<string, object?>
                {
                    ["type"] = "body",
                    ["parameters"] = template.Variables
                        .Select(v => new Dictionary<string, object?> { ["type"] = "text", ["text"] = v })
                        .ToArray()
                }
            };
        }

        var body = new Dictionary<string, object?>
        {
            ["messaging_product"] = "whatsapp",
            ["recipient_type"] = "individual",
            ["to"] = to,
            ["type"] = "template",
            ["template"] = name
        };

        return ChannelHttp.JsonPost(MetaWebhook.GraphUrl(ep, settings.Get("phoneNumberId") + "/messages"),
            body, settings.Get("accessToken"));
    }

    // ------------------------------------------------------------ Twilio list

    public static HttpRequestMessage BuildTwilioList(ChannelEndpoints ep, InboxSettings settings)
    {
        // The approved list lives on the Content and Approvals API, which is
        // a different host from the one used to send.
        var request = new HttpRequestMessage(HttpMethod.Get,
            ep.TwilioContentApiBase + "/v1/ContentAndApprovals?PageSize=100");
        request.Headers.Authorization = ChannelHttp.Basic(settings.Get("accountSid") ?? "", settings.Get("authToken") ?? "");
        return request;
    }

    public static (List<ChannelTemplate> Templates, string? Next) ParseTwilio(string json, DateTime now)
    {
        var templates = new List<ChannelTemplate>();
        using var document = JsonDocument.Parse(json);

        foreach (var item in ChannelHttp.Arr(document.RootElement, "contents"))
        {
            var sid = ChannelHttp.Str(item, "sid");
            // Falls back to the sid, so a template with no friendly name is still listed under its
            // id.
            var name = ChannelHttp.Str(item, "friendly_name") ?? sid;
            if (string.IsNullOrWhiteSpace(sid) || string.IsNullOrWhiteSpace(name)) continue;

            var body = string.Empty;
            if (item.TryGetProperty("types", out var types) && types.ValueKind == JsonValueKind.Object)
            {
                // The first type with a text body is used. A template with
                // no text body (media only, say) keeps an empty body.
                foreach (var type in types.EnumerateObject())
                {
                    var text = ChannelHttp.Str(type.Value, "body");
                    if (!string.IsNullOrEmpty(text)) { body = text!; break; }
                }
            }

            // Twilio templates never submitted for approval come back as "unsubmitted", which
            // ValidateVariables then refuses as not approved.
            string? status = null, category = null;
            if (item.TryGetProperty("approval_requests", out var approval) && approval.ValueKind == JsonValueKind.Object)
            {
                status = ChannelHttp.Str(approval, "status");
                category = ChannelHttp.Str(approval, "category");
            }

            // Language defaults to "en" when Twilio gives none.
            templates.Add(Make(name, ChannelHttp.Str(item, "language") ?? "en", category,
                status ?? "unsubmitted", body, sid, now));
        }

        var next = ChannelHttp.Str(document.RootElement, "meta", "next_page_url");
        return (templates, next);
    }

    public static HttpRequestMessage BuildTwilioSend(ChannelEndpoints ep, InboxSettings settings, string to, OutboundTemplate template)
    {
        var sid = settings.Get("accountSid") ?? "";

        // Twilio's ContentVariables is a map keyed by the placeholder
        // number as a string. The values are sent in order, numbered from 1.
        var variables = new Dictionary<string, string>();
        // Example: values ["Ann", "42"] serialise as {"1":"Ann","2":"42"}.
        for (var i = 0; i < template.Variables.Count; i++)
            variables[(i + 1).ToString(CultureInfo.InvariantCulture)] = template.Variables[i];

        var fields = new List<KeyValuePair<string, string>>
        {
            new("To", "whatsapp:" + to),
            new("ContentSid", template.ProviderRef ?? "")
        };
        if (variables.Count > 0)
            fields.Add(new KeyValuePair<string, string>("ContentVariables", JsonSerializer.Serialize(variables)));

        var service = settings.Get("messagingServiceSid");
        var from = settings.Get("fromNumber");
        // A messaging service takes precedence over a from number; with neither, no sender field
        // is sent.
        if (service != null)
            fields.Add(new KeyValuePair<string, string>("MessagingServiceSid", service));
        else if (from != null)
            fields.Add(new KeyValuePair<string, string>("From",
                from.StartsWith("whatsapp:", StringComparison.OrdinalIgnoreCase) ? from : "whatsapp:" + from));

        var request = new HttpRequestMessage(HttpMethod.Post,
            ep.TwilioApiBase + "/2010-04-01/Accounts/" + Uri.EscapeDataString(sid) + "/Messages.json")
        {
            Content = new FormUrlEncodedContent(fields)
        };
        request.Headers.Authorization = ChannelHttp.Basic(sid, settings.Get("authToken") ?? "");
        return request;
    }

    // ----------------------------------------------------------- Fetch list

    public static async Task<(List<ChannelTemplate>? Templates, string? Error)> FetchAsync(
        ChannelContext context, string? channelType, InboxSettings settings, CancellationToken ct)
    {
        // Any channel type other than "whatsapp" is fetched as Twilio.
        var meta = channelType == "whatsapp";

        // For Meta the WhatsApp Business Account ID is a separate property
        // from the phone number ID the inbox uses to send, and the template
        // list cannot be fetched without it.
        if (meta && settings.Get("businessAccountId") == null)
            return (null, "set the WhatsApp Business Account ID on this inbox first (Meta Business Suite > WhatsApp accounts)");

        var all = new List<ChannelTemplate>();
        var request = meta ? BuildMetaList(context.Endpoints, settings) : BuildTwilioList(context.Endpoints, settings);
        var page = 0;

        // With MaxPages at 10 and 100 rows a page, at most about 1000 templates are collected;
        // further pages are silently not fetched and no error is returned.
        while (request != null && page < MaxPages)
        {
            string? next;
            // Disposes each page's request before the next is built.
            using (request)
            {
                var (status, body, error) = await ChannelHttp.SendAsync(context.Http, request, ct);
                // A null status means no answer at all; an error on any page discards the pages
                // already collected.
                if (status == null) return (null, "could not reach the provider: " + error);
                if (status != System.Net.HttpStatusCode.OK)
                    return (null, $"the provider answered {(int)status}: {Trim(body)}");

                try
                {
                    var (rows, nextPage) = meta ? ParseMeta(body, DateTime.UtcNow) : ParseTwilio(body, DateTime.UtcNow);
                    all.AddRange(rows);
                    next = nextPage;
                }
                catch (JsonException)
                {
                    return (null, "the provider's answer was not the expected JSON");
                }
            }

            // Cleared first, so a missing or rejected next link ends the loop.
            request = null;
            // The next page link is followed only if it is still on the
            // provider's own host, otherwise a crafted page body would have
            // the server request arbitrary URLs with our credentials.
            if (!string.IsNullOrWhiteSpace(next) && Uri.TryCreate(next, UriKind.Absolute, out var uri) && context.Endpoints.IsProviderHost(uri))
            {
                request = new HttpRequestMessage(HttpMethod.Get, uri);
                // Later pages need the same credentials as the first, rebuilt per provider.
                request.Headers.Authorization = meta
                    ? new AuthenticationHeaderValue("Bearer", settings.Get("accessToken") ?? "")
                    : ChannelHttp.Basic(settings.Get("accountSid") ?? "", settings.Get("authToken") ?? "");
            }

            // Counted after the request, so the first page counts toward MaxPages.
            page++;
        }

        return (all, null);
    }

    // --------------------------------------------------------------- Internals

    private static ChannelTemplate Make(string name, string language, string? category, string? status,
        string body, string? providerRef, DateTime now) => new()
    {
        Name = Clamp(name, 200),
        Language = Clamp(language, 20),
        Category = category == null ? null : Clamp(category.ToUpperInvariant(), 40),
        Status = Clamp((status ?? "unknown").ToLowerInvariant(), 30),
        Body = body,
        VariableCount = CountVariables(body),
        ProviderRef = providerRef == null ? null : Clamp(providerRef, 100),
        SyncedAt = now
    };

    /// <summary>
    /// Clamps to fit the stored field lengths; shorter values pass unchanged.
    /// </summary>
    private static string Clamp(string value, int max) => value.Length > max ? value[..max] : value;

    /// <summary>
    /// Flattens line breaks and keeps 300 characters so a provider error body fits in a one-line
    /// message.
    /// </summary>
    private static string Trim(string body)
    {
        body = (body ?? "").Replace('\r', ' ').Replace('\n', ' ');
        return body.Length > 300 ? body[..300] : body;
    }
}
