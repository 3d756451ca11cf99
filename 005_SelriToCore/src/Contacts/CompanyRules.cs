using System.Text.RegularExpressions;

namespace SelriTo.Core.Contacts;

/// <summary>
/// What to propose for a contact without a company: an existing company owning the email's
/// domain (CompanyId set), or a new one to create from the domain (CompanyId null).
/// </summary>
public sealed record CompanySuggestion(int? CompanyId, string Name, string Domain, bool AlreadyLinked);

/// <summary>Links a conversation to its contact, creating the contact when needed.</summary>
public interface IContactLinker
{
    /// <summary>The linked contact id, or null when the conversation does not exist.</summary>
    Task<int?> LinkSessionAsync(int sessionId, CancellationToken ct = default);
}

/// <summary>Rules of a company's name and its domains, and of matching an email to them.</summary>
public static class CompanyRules
{
    public const int MaxNameLength = 120, MaxDomains = 20;

    /// <summary>Mailbox providers: an address there names a person, never their employer.</summary>
    private static readonly HashSet<string> FreeEmailDomains = new(StringComparer.Ordinal)
    {
        "gmail.com", "googlemail.com", "yahoo.com", "yahoo.co.uk", "yahoo.fr", "yahoo.de", "ymail.com",
        "hotmail.com", "hotmail.co.uk", "hotmail.fr", "hotmail.de", "outlook.com", "live.com", "msn.com",
        "icloud.com", "me.com", "mac.com", "aol.com", "gmx.de", "gmx.net", "gmx.com", "web.de", "t-online.de",
        "mail.com", "mail.ru", "yandex.ru", "yandex.com", "proton.me", "protonmail.com", "zoho.com",
        "fastmail.com", "qq.com", "163.com", "126.com", "naver.com", "free.fr", "orange.fr", "libero.it",
    };

    /// <summary>Second-level public suffixes: under these, the company's domain has three labels.</summary>
    private static readonly HashSet<string> TwoLabelSuffixes = new(StringComparer.Ordinal)
    {
        "co.uk", "org.uk", "ac.uk", "gov.uk", "me.uk", "com.au", "net.au", "org.au", "co.nz", "co.jp", "co.in",
        "co.za", "co.kr", "com.br", "com.cn", "com.mx", "com.tr", "com.sg", "com.hk", "com.ar", "co.il",
    };

    private static readonly Regex Label = new("^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$", RegexOptions.CultureInvariant);

    public static string? CleanName(string? name) => ContactRules.Clean(name, MaxNameLength);

    /// <summary>The domains written in one cell, separated by commas, semicolons, pipes or spaces.</summary>
    public static List<string> SplitDomains(string? cell)
        => (cell ?? "").Split(new[] { ',', ';', '|', ' ', '\t', '\n' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>A bare host name from a domain, an address or a URL: lower case, without www.; null when it is none.</summary>
    public static string? NormalizeDomain(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var d = raw.Trim().ToLowerInvariant();
        var scheme = d.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) d = d[(scheme + 3)..];
        var at = d.LastIndexOf('@');
        if (at >= 0) d = d[(at + 1)..];
        var end = d.IndexOfAny(new[] { '/', '?', '#', ':' });
        if (end >= 0) d = d[..end];
        d = d.TrimEnd('.');
        if (d.StartsWith("www.", StringComparison.Ordinal)) d = d[4..];
        var labels = d.Split('.');
        if (d.Length > 253 || labels.Length < 2 || !labels.All(Label.IsMatch) || labels[^1].All(char.IsDigit)) return null;
        return d;
    }

    /// <summary>Cleans a domain list (a null list is empty); refuses a bad or free-mail domain and more than the limit.</summary>
    public static string? ValidateDomains(IEnumerable<string?>? input, out List<string> domains)
    {
        domains = new();
        foreach (var raw in input ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var domain = NormalizeDomain(raw);
            if (domain is null) return $"'{raw.Trim()}' is not a domain.";
            if (FreeEmailDomains.Contains(domain)) return $"{domain} is a free email provider, not a company's domain.";
            if (!domains.Contains(domain)) domains.Add(domain);
        }
        return domains.Count > MaxDomains ? $"Up to {MaxDomains} domains." : null;
    }

    /// <summary>
    /// The domains an email may belong to, from the company's own domain to the full host, e.g.
    /// acme.com then eu.acme.com for bob@eu.acme.com. Empty for no address or a free-mail address.
    /// </summary>
    public static IReadOnlyList<string> LookupDomainsForEmail(string? email)
    {
        var key = ContactRules.NormalizeEmail(email);
        if (key is null) return Array.Empty<string>();
        var host = NormalizeDomain(key[(key.IndexOf('@') + 1)..]);
        if (host is null || FreeEmailDomains.Contains(host)) return Array.Empty<string>();

        var labels = host.Split('.');
        var baseLabels = labels.Length >= 3 && TwoLabelSuffixes.Contains(string.Join('.', labels[^2..])) ? 3 : 2;
        if (labels.Length < baseLabels) return Array.Empty<string>();
        var result = new List<string>();
        for (var n = baseLabels; n <= labels.Length; n++)
            result.Add(string.Join('.', labels[^n..]));
        return result;
    }

    /// <summary>The owner of the most specific of the email's domains that has one, or null.</summary>
    public static int? BestMatch(string? email, IReadOnlyDictionary<string, int> owners)
    {
        foreach (var domain in LookupDomainsForEmail(email).Reverse())
            if (owners.TryGetValue(domain, out var companyId)) return companyId;
        return null;
    }

    /// <summary>A company name from a domain: "acme-tools.co.uk" becomes "Acme Tools".</summary>
    public static string SuggestName(string domain)
    {
        var labels = domain.Split('.');
        var baseLabels = labels.Length >= 3 && TwoLabelSuffixes.Contains(string.Join('.', labels[^2..])) ? 3 : 2;
        var word = labels.Length >= baseLabels ? labels[^baseLabels] : labels[0];
        var name = string.Join(' ', word.Split('-', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
        return CleanName(name) ?? domain;
    }
}
