using System.Text;
using SelriTo.Core.Contacts;

namespace SelriTo.Web.Util;

// Parsing contact CSV into rows.
public static class ContactCsv
{
    public const int MaxBytes = 2 * 1024 * 1024;
    public const int MaxRows = 5000;
    public const int MaxColumns = 60;
    public const int MaxCellLength = 1000;
    public const int MaxReportedErrors = 200;       // No point reporting 4000 bad rows down to the line.

    public static readonly IReadOnlyList<string> BuiltInColumns = ["name", "email", "phone", "company", "location", "country", "labels"];

    // The text as one list per non empty record. The caller uses the line for each row, because a quoted field keeps its line break
    // and shifts every later line.
    public static string? Split(string text, out List<(int Line, List<string> Fields)> records)
    {
        var output = new List<(int Line, List<string> Fields)>();
        records = output;

        var field = new StringBuilder();
        var fields = new List<string>();
        var inQuotes = false;
        var line = 1;
        var recordLine = 1;
        // Called at each line break outside quotes and once at the end. The finished list is
        // handed to the output and a new one started, so the stored rows never share a list.
        void EndRecord()
        {
            fields.Add(field.ToString());
            field.Clear();
            // A blank line is nothing, not row of one empty field.
            if (fields.Count != 1 || fields[0].Length != 0)
            {
                output.Add((recordLine, fields));
            }
            fields = [];
        }

        var i = 0;
        // A byte order mark counts only as the very first character. Anywhere else it stays in the
        // field as text.
        if (text.Length > 0 && text[0] == '\uFEFF')
        {
            i = 1;                   // A UTF8 byte order mark (Excel writes one)
        }

        for (; i < text.Length; i++)
        {
            var c = text[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    // When a quote is the last character of the text, this closes the field, with
                    // nothing to peek at.
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;                 // A doubled quote inside a quoted field is one quote
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    // The line counter still moves inside quotes, so rows after a multi-line cell
                    // report their real line.
                    if (c == '\n')
                    {
                        line++;
                    }
                    field.Append(c);         // Also inside quotes, so a name holding a comma or a line break survives.
                }

                continue;
            }

            switch (c)
            {
                // A quote opens quoting only at the start of a field. In the middle of a field, as
                // in ab"c, it is kept as a plain character.
                case '"' when field.Length == 0:
                    inQuotes = true;
                    break;

                case ',':
                    fields.Add(field.ToString());
                    field.Clear();
                    break;

                case '\r':
                    break;                       // The CR of CRLF line ends is dropped.

                case '\n':
                    EndRecord();
                    line++;
                    // The next record starts on the line after this break. A record's line is its
                    // first line, not its last.
                    recordLine = line;
                    break;

                default:
                    field.Append(c);
                    break;
            }
        }

        if (inQuotes)
        {
            // The line given is where the unclosed record began, which may be well before the end
            // of the text.
            return $"Line {recordLine}: a quoted field is never closed.";
        }

        // Text that does not end in a line break still gives its last record. Text that does end
        // in one adds nothing more here.
        if (field.Length > 0 || fields.Count > 0)
        {
            EndRecord();
        }

        return null;
    }

    // A cell value guarded with a leading apostrophe so spreadsheet software doesn't read it as a formula; the guard is dropped so the value comes back as text.
    public static string Unguard(string value)
    {
        var v = value.Trim();
        // Only these four leading characters count as guarded. A value like 'abc keeps its
        // apostrophe.
        return v.Length >= 2 && v[0] == '\'' && v[1] is '+' or '-' or '=' or '@' ? v[1..] : v;
    }

    // One row that passed validation.
    public sealed class ImportRow
    {
        public int Line { get; init; }                          // For error reporting, the first read row is 2.
        public string? Name { get; init; }
        public string? Email { get; init; }                     // As written
        public string? EmailNormalized { get; init; }
        public string? Phone { get; init; }
        public string? Company { get; init; }
        public string? Location { get; init; }
        public string? Country { get; init; }
        public List<string> Labels { get; init; } = [];
        public Dictionary<string, (string Plain, double? Number)> Attributes { get; init; } = [];
    }

    public sealed record RowError(int Line, string Reason);

    public sealed class ParseResult
    {
        public string? Error { get; init; }     // When set, the file as a whole is rejected.
        public List<ImportRow> Rows { get; } = [];
        public List<RowError> Skipped { get; } = [];               // Malformed individual rows
        public List<string> IgnoredColumns { get; } = [];          // Neither a built in nor an attribute column
    }

    public static ParseResult Parse(string text, IReadOnlyList<AttributeDefinition> definitions,
        IReadOnlyCollection<string> knownLabels)
    {
        var error = Split(text, out var records);
        if (error is not null)
        {
            return new ParseResult { Error = error };
        }

        if (records.Count == 0)
        {
            return new ParseResult { Error = "The file is empty." };
        }

        // Header names are trimmed here, but row cells are trimmed only through Unguard.
        var header = records[0].Fields.Select(h => h.Trim()).ToList();
        if (header.Count > MaxColumns)
        {
            return new ParseResult { Error = $"At most {MaxColumns} columns." };
        }

        // The header row is not counted, so a file of 5001 records holds exactly the limit of 5000
        // rows.
        if (records.Count - 1 > MaxRows)
        {
            return new ParseResult { Error = $"At most {MaxRows} rows per import; split the file." };
        }

        var result = new ParseResult();

        // First pass over the header only: every column next to its meaning.
        var builtIn = new Dictionary<int, string>();
        var mapped = new Dictionary<int, AttributeDefinition>();
        for (var c = 0; c < header.Count; c++)
        {
            var h = header[c];
            var lower = h.ToLowerInvariant();

            // `attr:tier` as well as the exact label; the prefix also keeps a key such as
            // `attr:email` from being read as a built-in column.
            var prefixed = lower.StartsWith("attr:");
            if (prefixed)
            {
                // Only the prefix is dropped. The label match below still uses the untrimmed
                // header, so "attr:Tier" does not match the label "Tier".
                lower = lower[5..];
            }

            // The first column of a built-in name wins. A second "email" column falls through to
            // the attribute lookup and is usually ignored.
            if (!prefixed && BuiltInColumns.Contains(lower) && !builtIn.ContainsValue(lower))
            {
                builtIn[c] = lower;
                continue;
            }

            // Keys are compared with the lowercased header, so a definition key with capitals
            // never matches here; labels are compared without case.
            var def = definitions.FirstOrDefault(d => d.Key == lower)
                      ?? definitions.FirstOrDefault(d => string.Equals(d.Label, h, StringComparison.OrdinalIgnoreCase));
            if (def is not null && !mapped.Values.Contains(def))
            {
                mapped[c] = def;
                continue;
            }

            if (h.Length > 0)              // An unknown or duplicate column is reported as ignored; a blank one is skipped silently.
            {
                result.IgnoredColumns.Add(h);
            }
        }

        // This check runs after the header pass, so unknown columns are found first but are not
        // returned when the file is rejected.
        if (!builtIn.ContainsValue("name") && !builtIn.ContainsValue("email"))
        {
            return new ParseResult { Error = "The header row needs a 'name' or an 'email' column." };
        }

        // Second pass over the rows: keyed to the column numbers, not to the headers' names any longer.
        foreach (var (line, fields) in records.Skip(1))
        {
            string Cell(string field)
            {
                // The default entry has key -1, which Cell treats as a missing column and turns
                // into an empty string.
                var column = builtIn.FirstOrDefault(kv => kv.Value == field, new KeyValuePair<int, string>(-1, "")).Key;
                return column < 0 || column >= fields.Count ? "" : Unguard(fields[column]);
            }

            // A row shorter than the header is accepted. Its missing cells read as empty.
            if (fields.Count > header.Count && fields.Skip(header.Count).Any(f => f.Trim().Length > 0))
            {
                // Extra cells that are all empty (a trailing comma) are allowed; extra values are not.
                result.Skipped.Add(new(line, "More cells than header columns."));
                continue;
            }

            // The length is checked on the raw cell, before trimming or unguarding.
            if (fields.Any(f => f.Length > MaxCellLength))
            {
                result.Skipped.Add(new(line, $"A cell is longer than {MaxCellLength} characters."));
                continue;
            }

            var rawEmail = Cell("email");
            var email = ContactRules.NormalizeEmail(rawEmail);
            // An empty email is allowed when there is a name. Only an email that is present and
            // invalid rejects the row.
            if (rawEmail.Length > 0 && email is null)
            {
                result.Skipped.Add(new(line, $"'{Truncate(rawEmail, 60)}' is not a valid email address."));
                continue;
            }

            var name = ContactRules.Clean(Cell("name"), 100);
            if (name is null && email is null)
            {
                result.Skipped.Add(new(line, "The row has neither a name nor an email."));
                continue;
            }

            // An attribute value that can't be normalised rejects the row rather than being saved under a spelling that doesn't match later.
            string? attributeError = null;
            var attributes = new Dictionary<string, (string Plain, double? Number)>();
            foreach (var (c, def) in mapped)
            {
                var raw = c < fields.Count ? Unguard(fields[c]) : "";
                if (raw.Length == 0)
                {
                    continue;
                }

                // Only the first failing attribute is reported for the row. The later ones are not
                // checked.
                attributeError = ContactAttributes.TryNormalizeValue(def, raw, out var stored, out var number);
                if (attributeError is not null)
                {
                    break;
                }

                if (stored is not null)
                {
                    attributes[def.Key] = (stored, number);
                }
            }

            if (attributeError is not null)
            {
                result.Skipped.Add(new(line, attributeError));
                continue;
            }

            // Labels separated by comma, semicolon or pipe, matched against the existing ones; an unknown label rejects the row.
            var labels = new List<string>();
            foreach (var raw in Cell("labels").Split([',', ';', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var match = knownLabels.FirstOrDefault(l => string.Equals(l, raw, StringComparison.OrdinalIgnoreCase));
                if (match is null)
                {
                    attributeError = $"No label is called '{Truncate(raw, 40)}'.";
                    break;
                }

                // Repeated labels that differ only in case are stored once, using the known
                // label's spelling.
                if (!labels.Contains(match))
                {
                    labels.Add(match);
                }
            }

            if (attributeError is not null)
            {
                result.Skipped.Add(new(line, attributeError));
                continue;
            }

            result.Rows.Add(new ImportRow
            {
                Line = line,
                Name = name,
                Email = email is null ? null : ContactRules.Clean(rawEmail, 254),
                EmailNormalized = email,
                Phone = ContactRules.Clean(Cell("phone"), 40),
                Company = ContactRules.Clean(Cell("company"), 120),
                Location = ContactRules.Clean(Cell("location"), 120),
                Country = ContactRules.Clean(Cell("country"), 60),
                Labels = labels,
                Attributes = attributes,
            });
        }

        return result;
    }

    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "...";
}
