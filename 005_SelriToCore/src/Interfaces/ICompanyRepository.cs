/*
 * Stores companies with their web domains, typed attributes, notes, linked contacts and sessions.
 * It supports paged and capped queries and folds one company into another.
 */
using SelriTo.Core.Contacts;
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface ICompanyRepository
{
    Task<Company?> GetAsync(int companyId, CancellationToken ct = default);
    /// <summary>
    /// Resolves many company ids to names in one call.
    /// </summary>
    Task<IReadOnlyDictionary<int, string>> GetNamesAsync( IReadOnlyCollection<int> companyIds, CancellationToken ct = default);
    Task<Company?> GetByNameAsync(string name, CancellationToken ct = default);
    Task<CompanyRow?> GetRowAsync(int companyId, CancellationToken ct = default);
    Task<CompanyPage> QueryAsync(CompanyQuery query, CancellationToken ct = default);
    Task<IReadOnlyList<CompanyRow>> QueryAllAsync(CompanyQuery query, int max, CancellationToken ct = default);
    /// <summary>
    /// The company's domains are given at creation time, alongside the company itself.
    /// </summary>
    Task<Company> CreateAsync(Company company, IReadOnlyCollection<string> domains, CancellationToken ct = default);
    Task UpdateAsync(Company company, CancellationToken ct = default);
    Task SetDomainsAsync(int companyId, IReadOnlyCollection<string> domains, CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetDomainsAsync(int companyId, CancellationToken ct = default);
    /// <summary>
    /// Maps each domain to the int id of the company that owns it, for the domains found.
    /// </summary>
    Task<IReadOnlyDictionary<string, int>> FindDomainOwnersAsync( IReadOnlyCollection<string> domains, CancellationToken ct = default);
    Task<int> DeleteAsync(int companyId, CancellationToken ct = default);
    Task<IReadOnlyDictionary<string, string>> GetAttributesAsync(int companyId, CancellationToken ct = default);
    /// <summary>
    /// Batch overload that returns an attribute dictionary per company id.
    /// </summary>
    Task<IReadOnlyDictionary<int, IReadOnlyDictionary<string, string>>> GetAttributesAsync( IReadOnlyCollection<int> companyIds, CancellationToken ct = default);
    /// <summary>
    /// Each change is a text and number pair, and both values are nullable.
    /// </summary>
    Task SetAttributesAsync( int companyId, IReadOnlyDictionary<string, (string? text, double? num)> changes, CancellationToken ct = default);
    Task<CompanyNote> AddNoteAsync(CompanyNote note, CancellationToken ct = default);
    Task<IReadOnlyList<CompanyNote>> GetNotesAsync(int companyId, CancellationToken ct = default);
    Task<CompanyNote?> GetNoteAsync(int noteId, CancellationToken ct = default);
    Task DeleteNoteAsync(int noteId, CancellationToken ct = default);
    Task<IReadOnlyList<Contact>> GetContactsAsync(int companyId, int max, CancellationToken ct = default);
    /// <summary>
    /// The company id is nullable, and the call returns an int count.
    /// </summary>
    Task<int> SetContactsCompanyAsync(IReadOnlyCollection<int> contactIds, int? companyId, CancellationToken ct = default);
    /// <summary>
    /// Finds contacts with no company whose domains match, capped at max.
    /// </summary>
    Task<IReadOnlyList<Contact>> FindUnlinkedContactsByDomainsAsync( IReadOnlyCollection<string> domains, int max, CancellationToken ct = default);
    Task<IReadOnlyList<SupportSession>> GetSessionsAsync(int companyId, int max, CancellationToken ct = default);
    /// <summary>
    /// Takes the survivor company and the id being merged. It returns counts of domains, contacts,
    /// notes and attributes.
    /// </summary>
    Task<(int domains, int contacts, int notes, int attrs)> MergeAsync( Company survivor, int mergedId, CancellationToken ct = default);
}
