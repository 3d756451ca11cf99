/*
 * Turns pasted or uploaded CSV text into validated company import rows. Parse splits the text with
 * ContactCsv.Split and maps each header column once to the name, the domains or an attribute
 * definition. It then checks every data row against CompanyRules and ContactAttributes. A row
 * failing any check goes to Skipped with its line number instead of Rows, while a file-level
 * problem returns a result carrying only Error.
 */
using SelriTo.Core.Contacts;

namespace SelriTo.Web.Util;

/// <summary>
/// Parses the directory CSV into company rows, validating every cell through the same rules the company form uses.
/// Built on <see cref="ContactCsv.Split"/>.
/// </summary>
public static class CompanyCsv
{
    /// <summary>Oversized bodies are rejected before parsing (uploads and pastes).</summary>
    public const int MaxBytes = 2097152;

    /// <summary>
    /// Counts data rows only; the header line is excluded from the comparison in Parse.
    /// </summary>
    public const int MaxRows = 5000;

    /// <summary>
    /// When Error is set, Parse returns a fresh instance, so Rows, Skipped and IgnoredColumns are
    /// all empty.
    /// </summary>
    public sealed class ParseResult
    {
        public string? Error { get; init; }
        public List<ImportRow> Rows { get; } = new();
        public List<ContactCsv.RowError> Skipped { get; } = new();
        public List<string> IgnoredColumns { get; } = new();
    }

    public sealed class ImportRow
    {
        public int Line { get; init; }
        public string Name { get; init; } = "";
        public List<string> Domains { get; init; } = new();
        /// <summary>key -> normalised value and its numeric form, if any.</summary>
        public Dictionary<string, (string Value, double? Number)> Attributes { get; init; } = new();
    }

    /// <summary>Accepted header spellings for the domain list.</summary>
    private static readonly string[] DomainHeaders = { "domains", "domain", "website", "web", "url" };

    public static ParseResult Parse(string text, IReadOnlyList<AttributeDefinition> definitions)
    {
        var error = ContactCsv.Split(text, out var lines);
        if (error is not null) return new ParseResult { Error = error };
        if (lines.Count == 0) return new ParseResult { Error = "The file is empty." };

        var header = lines[0].Fields.Select(h => h.Trim()).ToList();
        if (header.Count > 60) return new ParseResult { Error = "At most 60 columns." };
        // A file over the limit is refused whole rather than partly imported.
        if (lines.Count - 1 > MaxRows) return new ParseResult { Error = $"At most {MaxRows} rows per import; split the file." };

        var result = new ParseResult();
        var nameIndex = -1;
        var domainIndex = -1;
        var attributeIndex = new Dictionary<int, AttributeDefinition>();
        for (var i = 0; i < header.Count; i++)
        {
            var h = header[i];
            var lower = h.ToLowerInvariant();
            // An "attr:" prefix skips the name, domain and bookkeeping matches, so a column headed
            // "attr:name" is looked up only as an attribute whose key is "name".
            var prefixed = lower.StartsWith("attr:");
            if (prefixed) lower = lower[5..];
            // Only the first name/company column and the first domain-style column bind; later
            // duplicates fall through to attribute lookup and, with no matching definition, to
            // IgnoredColumns.
            if (!prefixed && (lower == "name" || lower == "company") && nameIndex < 0) nameIndex = i;
            else if (!prefixed && DomainHeaders.Contains(lower) && domainIndex < 0) domainIndex = i;
            else if (!prefixed && lower is "companyid" or "contacts" or "openconversations" or "lastactivityat" or "createdat")
            {
                // An export's own bookkeeping columns map to nothing on import (round-trip).
            }
            else
            {
                // The definition key is compared with the lowercased header minus any prefix; the
                // label is compared case-insensitively with the full trimmed header.
                var definition = definitions.FirstOrDefault(d => d.Key == lower)
                                 ?? definitions.FirstOrDefault(d => string.Equals(d.Label, h, StringComparison.OrdinalIgnoreCase));
                // A definition already bound to an earlier column is not bound twice; the repeat
                // is reported as ignored, while blank headers are dropped without a report.
                if (definition is not null && !attributeIndex.Values.Contains(definition)) attributeIndex[i] = definition;
                else if (h.Length > 0) result.IgnoredColumns.Add(h);
            }
        }

        if (nameIndex < 0) return new ParseResult { Error = "The header row needs a 'name' column." };

        foreach (var (line, fields) in lines.Skip(1))
        {
            // Cells past the end of a short row read as empty instead of throwing.
            string Cell(int idx) => idx < 0 || idx >= fields.Count ? "" : ContactCsv.Unguard(fields[idx]);

            // Extra trailing cells are tolerated only when blank, so with three header columns
            // "a,b,c," is accepted but "a,b,c,x" is skipped.
            if (fields.Count > header.Count && fields.Skip(header.Count).Any(f => f.Trim().Length > 0))
            {
                result.Skipped.Add(new ContactCsv.RowError(line, "More cells than header columns.")); continue;
            }
            if (fields.Any(f => f.Length > ContactCsv.MaxCellLength))
            {
                result.Skipped.Add(new ContactCsv.RowError(line, $"A cell is longer than {ContactCsv.MaxCellLength} characters.")); continue;
            }

            var name = Cell(nameIndex);
            var cleanName = CompanyRules.CleanName(name);
            if (cleanName is null) { result.Skipped.Add(new ContactCsv.RowError(line, "The row has no company name.")); continue; }
            // The length limit is checked against the trimmed raw name, not the cleaned one.
            if (name.Trim().Length > CompanyRules.MaxNameLength) { result.Skipped.Add(new ContactCsv.RowError(line, $"The name is longer than {CompanyRules.MaxNameLength} characters.")); continue; }

            var domains = CompanyRules.SplitDomains(Cell(domainIndex));
            var domainError = CompanyRules.ValidateDomains(domains, out var cleanDomains);
            if (domainError is not null) { result.Skipped.Add(new ContactCsv.RowError(line, domainError)); continue; }

            string? valueError = null;
            var attributes = new Dictionary<string, (string Value, double? Number)>();
            foreach (var (index, definition) in attributeIndex)
            {
                var raw = Cell(index);
                // An empty cell leaves the attribute unset instead of being validated.
                if (raw.Length == 0) continue;
                valueError = ContactAttributes.TryNormalizeValue(definition, raw, out var normalized, out var number);
                // The first invalid attribute value rejects the whole row, and that message is the
                // one recorded.
                if (valueError is not null) break;
                if (normalized is not null) attributes[definition.Key] = (normalized, number);
            }
            if (valueError is not null) { result.Skipped.Add(new ContactCsv.RowError(line, valueError)); continue; }

            result.Rows.Add(new ImportRow { Line = line, Name = cleanName, Domains = cleanDomains, Attributes = attributes });
        }

        return result;
    }
}
