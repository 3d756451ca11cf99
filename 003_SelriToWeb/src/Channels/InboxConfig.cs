using System.Text.Json;
using SelriTo.Core.Domain;

namespace SelriTo.Web.Channels;

/// <summary>
/// Reads and writes an inbox's stored connection settings. Secret values are
/// kept encrypted in ConfigJson and are never sent to the browser.
/// </summary>
public static class InboxConfig
{
    /// <summary>The value the browser shows in place of a stored secret.</summary>
    public const string Masked = "********";

    /// <summary>
    /// Enforced in Apply on the trimmed value, so 2000 characters pass and 2001 are rejected.
    /// </summary>
    public const int MaxValueLength = 2000;

    /// <summary>The stored settings, encrypted form and all.</summary>
    public static Dictionary<string, string> ReadRaw(string? json)
    {
        // Ordinal keys are case-sensitive, so "appSecret" and "AppSecret" would be separate
        // settings.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json)) return result;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A root that is an array or a scalar gives empty settings, not an error. Members
            // whose value is not a string are also dropped.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
            foreach (var p in doc.RootElement.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String)
                    result[p.Name] = p.Value.GetString() ?? "";
        }
        catch (JsonException)
        {
            // corrupted settings - treated as empty so the admin can fix it
            result.Clear();
        }
        return result;
    }

    /// <summary>The runtime view: secrets decrypted.</summary>
    public static InboxSettings Decrypt(Inbox inbox, ChannelSecretProtector protector)
    {
        // For an unknown channel type no field counts as secret, so every stored value passes
        // through exactly as stored.
        var type = ChannelTypes.Get(inbox.ChannelType);
        var raw = ReadRaw(inbox.ConfigJson);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in raw)
        {
            var field = type?.Fields.FirstOrDefault(f => f.Key == key);
            if (field?.Secret == true)
            {
                // A secret that cannot be decrypted is left out of the runtime view rather than
                // passed on in its encrypted form.
                var clear = protector.Unprotect(value);
                if (clear != null) values[key] = clear;
            }
            else values[key] = value;
        }
        return new InboxSettings(inbox.InboxId, inbox.ChannelType, values);
    }

    /// <summary>
    /// Applies an admin edit. A secret submitted as the mask, or left blank, keeps
    /// its current value; a non-empty secret is encrypted before it is stored.
    /// Generates any generated secrets that are missing. Returns the first problem.
    /// </summary>
    public static string? Apply(Inbox inbox, IReadOnlyDictionary<string, string?>? incoming,
        ChannelSecretProtector protector, out Dictionary<string, string> generated)
    {
        generated = new Dictionary<string, string>(StringComparer.Ordinal);
        var type = ChannelTypes.Get(inbox.ChannelType);
        if (type == null) return "unknown channel type";

        var raw = ReadRaw(inbox.ConfigJson);
        // A null form counts as empty. Plain values stay unchanged, stored secrets are kept, and
        // missing generated secrets are still created.
        incoming ??= new Dictionary<string, string?>();

        foreach (var field in type.Fields)
        {
            incoming.TryGetValue(field.Key, out var raw_);
            var value = raw_?.Trim();
            if (value != null && value.Length > MaxValueLength)
                return field.Label + " is too long";

            if (field.Secret)
            {
                if (!string.IsNullOrEmpty(value) && value != Masked)
                    raw[field.Key] = protector.Protect(value);
                // This runs after the admin's value is applied, so a submitted secret wins. A
                // token is generated only when nothing is stored or the stored value no longer
                // decrypts. The caller shows the clear token from generated.
                if (field.Generated && (!raw.TryGetValue(field.Key, out var cur) || protector.Unprotect(cur) == null))
                {
                    var token = ChannelSecretProtector.NewToken(24);
                    raw[field.Key] = protector.Protect(token);
                    generated[field.Key] = token;
                }
            }
            else
            {
                // only keys the admin actually submitted change - a key that is
                // absent from the form (optionally-hidden field) keeps its value
                if (!incoming.ContainsKey(field.Key)) continue;
                // Submitting a blank value deletes the setting. Options are checked only for a
                // non-empty value.
                if (string.IsNullOrEmpty(value))
                    raw.Remove(field.Key);
                else
                {
                    if (field.Options != null && !field.Options.Contains(value))
                        return field.Label + " must be one of: " + string.Join(", ", field.Options);
                    raw[field.Key] = value;
                }
            }
        }

        // This checks the merged result, so a required value already stored passes even when the
        // form omits it. Any early return leaves inbox.ConfigJson untouched.
        foreach (var field in type.Fields.Where(f => f.Required))
        {
            if (!raw.TryGetValue(field.Key, out var v) || string.IsNullOrWhiteSpace(v) ||
                (field.Secret && protector.Unprotect(v) == null))
                return field.Label + " is required";
        }

        // keep only known keys so a crafted form cannot smuggle extra settings in
        var known = type.Fields.Select(f => f.Key).ToHashSet(StringComparer.Ordinal);
        // ToList copies the keys first; removing entries while enumerating raw.Keys would throw.
        foreach (var key in raw.Keys.Where(k => !known.Contains(k)).ToList()) raw.Remove(key);

        inbox.ConfigJson = JsonSerializer.Serialize(raw);
        return null;
    }

    /// <summary>Rotates a generated secret, returning the new clear value to show once.</summary>
    public static string? Rotate(Inbox inbox, string key, ChannelSecretProtector protector)
    {
        var type = ChannelTypes.Get(inbox.ChannelType);
        var field = type?.Fields.FirstOrDefault(f => f.Key == key);
        // Only generated secrets rotate, and null means the request was refused. The old value
        // stops working as soon as the inbox is saved.
        if (field == null || !field.Secret || !field.Generated) return null;
        var raw = ReadRaw(inbox.ConfigJson);
        var token = ChannelSecretProtector.NewToken(24);
        raw[key] = protector.Protect(token);
        inbox.ConfigJson = JsonSerializer.Serialize(raw);
        return token;
    }

    /// <summary>What the browser is allowed to see, plus a masked map of the secrets.</summary>
    public static (Dictionary<string, string> Plain, Dictionary<string, string> Secrets) View(
        Inbox inbox, ChannelSecretProtector protector)
    {
        var type = ChannelTypes.Get(inbox.ChannelType);
        var raw = ReadRaw(inbox.ConfigJson);
        var plain = new Dictionary<string, string>(StringComparer.Ordinal);
        var secrets = new Dictionary<string, string>(StringComparer.Ordinal);
        // An unknown channel type yields two empty maps.
        foreach (var field in type?.Fields ?? Array.Empty<ChannelField>())
        {
            raw.TryGetValue(field.Key, out var v);
            if (field.Secret)
            {
                // the browser never gets the value; it only learns whether one is set
                secrets[field.Key] = v == null ? "missing" : protector.Unprotect(v) == null ? "unreadable" : "set";
            }
            else if (v != null)
            {
                // an optionally-hidden setting with no value is simply absent
                plain[field.Key] = v;
            }
        }
        return (plain, secrets);
    }
}
