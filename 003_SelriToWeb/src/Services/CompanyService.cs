/*
 * Suggests which company a contact belongs to from the domains of its email address. Candidate
 * domains come from CompanyRules and are checked against the repository's domain owners. An owning
 * company is returned when one matches and still loads; otherwise a new company named after the
 * last candidate domain is proposed. Attribute definitions are parsed from one stored setting.
 */
using SelriTo.Core.Contacts;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;

namespace SelriTo.Web.Services;

public sealed class CompanyService
{
    private readonly ICompanyRepository _companies;
    private readonly ISettingsRepository _settings;

    public CompanyService(ICompanyRepository companies, ISettingsRepository settings)
    {
        _companies = companies;
        _settings = settings;
    }

    public async Task<List<AttributeDefinition>> GetDefinitionsAsync(CancellationToken ct = default)
    {
        var raw = await _settings.LoadSettingAsync("Companies.AttributeDefinitions", ct);
        return ContactAttributes.Parse(raw);
    }

    public async Task<CompanySuggestion?> SuggestAsync(Contact contact, CancellationToken ct = default)
    {
        var candidates = CompanyRules.LookupDomainsForEmail(contact.EmailNormalized ?? contact.Email);
        if (candidates.Count == 0) return null;

        var owners = await _companies.FindDomainOwnersAsync(candidates, ct);
        // The normalized email is used when present, otherwise the raw one; a match counts only if
        // the owner company can still be loaded.
        if (CompanyRules.BestMatch(contact.EmailNormalized ?? contact.Email, owners) is { } ownerId
            && await _companies.GetAsync(ownerId, ct) is { } existing)
        {
            // The reported domain is the first candidate, in list order, that appears as a key in
            // the owners map.
            var matchedDomain = candidates.First(owners.ContainsKey);
            return new CompanySuggestion(existing.CompanyId, existing.Name, matchedDomain,
                contact.CompanyId == existing.CompanyId);
        }

        // No one owns it yet — propose creating the company from the most specific domain.
        var domain = candidates[^1];
        // There is no existing company here, so no id is given and the contact cannot already be
        // linked to it.
        return new CompanySuggestion(null, CompanyRules.SuggestName(domain), domain, false);
    }
}
