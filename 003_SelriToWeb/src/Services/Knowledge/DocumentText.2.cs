using System.IO.Compression;
using System.Text;
using SelriTo.Core.AI.Knowledge;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace SelriTo.Web.Services.Knowledge;

/// <summary>Raised when the readable text of an uploaded knowledge document can't be extracted.</summary>
public sealed class DocumentTextException : Exception
{
    public DocumentTextException(string message) : base(message) {}
}

/// <summary>One extracted document: <c>Label</c> is "&lt;file name&gt;[, page N]" so retrieved chunks
/// can cite exactly where an answer came from.</summary>
public sealed record DocumentPage(string Label, string Text);

/// <summary>Text extraction for the knowledge-document formats:
/// PDF, DOCX, plain text / Markdown and CSV. One <see cref="DocumentPage"/> per PDF page / whole
/// text file. A PDF with no text layer (a scanned image) yields nothing.</summary>
public static class DocumentText
{
    public const long MaxBytes = 10L * 1024 * 1024;

    /// <summary>Safety cap on extracted text: stops a pathological upload (a huge export saved
    /// as CSV) eating memory.</summary>
    private const int MaxChars = 5_000_000;

    /// <summary>CSV rows beyond this are skipped: that's a dump, not a knowledge document.</summary>
    private const int MaxCsvRows = 20_000;

    /// <summary>The accepted file extensions, lowercase with the dot.</summary>
    public static readonly string[] Extensions = { ".pdf", ".docx", ".txt", ".md", ".csv" };

    public static IReadOnlyList<DocumentPage> Extract(string fileName, byte[] bytes)
    {
        // The extension decides the parser; the content is not sniffed.
        var ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
        if (!Extensions.Contains(ext))
            throw new DocumentTextException("Unsupported file type. Upload a PDF, DOCX, TXT, MD or CSV file.");
        if (bytes.Length == 0)
            throw new DocumentTextException("The file is empty.");
        // Example: MaxBytes is 10 * 1024 * 1024 = 10,485,760 bytes, reported as "10 MB".
        if (bytes.Length > MaxBytes)
            throw new DocumentTextException($"The file is larger than {MaxBytes / 1024 / 1024} MB.");

        var name = Path.GetFileNameWithoutExtension(fileName);
        // Keeps the page label ("name, page N") short; the cut is by UTF-16 units, so it can split
        // a surrogate pair.
        if (name.Length > 150) name = name[..150];

        List<DocumentPage> pages = ext switch
        {
            ".pdf" => Pdf(name, bytes),
            ".docx" => Docx(name, bytes),
            ".csv" => new() { new(name, Csv(Utf8(bytes))) },
            _ => new() { new(name, KnowledgeText.Normalize(Cap(Utf8(bytes)))) },
        };

        // Drop pages that extracted to nothing (image-only PDF pages, blank documents).
        pages = pages.Where(p => !string.IsNullOrWhiteSpace(p.Text)).ToList();
        if (pages.Count == 0)
            throw new DocumentTextException(ext == ".pdf"
                ? "No text found in this PDF (a scanned image needs OCR first)."
                : "No text found in this file.");

        return pages;
    }

    private static string Utf8(byte[] bytes)
    {
        // Strip a UTF-8 BOM so it doesn't land inside the first chunk's text.
        var s = Encoding.UTF8.GetString(bytes);
        // Only a single leading U+FEFF is removed; invalid UTF-8 has already become replacement
        // characters.
        return s.Length > 0 && s[0] == '\uFEFF' ? s[1..] : s;
    }

    private static string Cap(string s) => s.Length > MaxChars ? s[..MaxChars] : s;

    private static List<DocumentPage> Pdf(string name, byte[] bytes)
    {
        try
        {
            using var doc = PdfDocument.Open(bytes);
            var pages = new List<DocumentPage>();
            var total = 0;
            foreach (var page in doc.GetPages())
            {
                // Text is normalised before counting, so MaxChars applies to the stored length.
                var text = KnowledgeText.Normalize(ContentOrderTextExtractor.GetText(page));
                total += text.Length;
                // The page that crosses the cap is left out whole, not cut off. Example: pages of
                // 3M and 2.5M chars give only the first page.
                if (total > MaxChars) break;
                pages.Add(new DocumentPage($"{name}, page {page.Number}", text));
            }
            return pages;
        }
        catch (Exception ex) when (ex is not DocumentTextException)
        {
            // A .pdf that doesn't parse (or is password-protected) — present as a
            // clean message rather than a 500 with a stack trace.
            throw new DocumentTextException("This PDF could not be read (it may be damaged or password-protected).");
        }
    }

    private static List<DocumentPage> Docx(string name, byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            // MaxCharactersInPart limits how large an XML part the OpenXml reader will accept,
            // guarding against a tiny zip that inflates to a huge part.
            using var doc = WordprocessingDocument.Open(stream, false, new OpenSettings { MaxCharactersInPart = 20_000_000 });
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body is null) return new();

            var sb = new StringBuilder();
            foreach (var paragraph in body.Descendants<Paragraph>())
            {
                var line = paragraph.InnerText; // text across its runs (and runs inside tables)
                // Empty paragraphs are skipped so blank spacer lines in Word don't turn into runs
                // of blank paragraphs.
                if (string.IsNullOrWhiteSpace(line)) continue;
                sb.Append(line).Append("\n\n");
                if (sb.Length > MaxChars) break;
            }
            return new() { new(name, KnowledgeText.Normalize(sb.ToString())) };
        }
        catch (Exception ex) when (ex is not DocumentTextException)
        {
            throw new DocumentTextException("This Word document could not be read (only .docx is supported, and it may be damaged).");
        }
    }

    /// <summary>CSV → one paragraph per row, "column: value" pairs joined, so retrieval can match a
    /// question against the actual cell contents instead of bare delimiters.</summary>
    private static string Csv(string text)
    {
        // Takes one more than MaxCsvRows because the first row is the header, giving up to 20,000
        // data rows.
        var rows = ParseCsv(Cap(text)).Take(MaxCsvRows + 1).ToList();
        if (rows.Count == 0) return string.Empty;

        // Blank headers become "column N", numbered from 1, so every value keeps a label.
        var header = rows[0].Select((h, i) => string.IsNullOrWhiteSpace(h) ? $"column {i + 1}" : h.Trim()).ToList();
        var sb = new StringBuilder();
        foreach (var row in rows.Skip(1))
        {
            // Cells beyond the header width are labelled by position; empty cells are dropped, so
            // a row made only of blanks adds nothing.
            var cells = row.Select((v, i) => (Name: i < header.Count ? header[i] : $"column {i + 1}", Value: v.Trim()))
                .Where(x => x.Value.Length > 0)
                .Select(x => x.Name + ": " + x.Value.Replace("\r", "").Replace('\n', ' '));
            var line = string.Join("\n", cells);
            if (line.Length > 0) sb.Append(line).Append("\n\n");
        }
        return sb.ToString().Trim();
    }

    /// <summary>A small RFC 4180 reader (quoted fields, embedded delimiters and newlines, "" escapes).
    /// Rows are yielded lazily; blank lines are skipped.</summary>
    private static IEnumerable<List<string>> ParseCsv(string text)
    {
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c == '"')
                {
                    // A doubled quote inside a quoted field is a literal quote; any other quote
                    // ends the quoting.
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else field.Append(c);
                continue;
            }
            switch (c)
            {
                // A quote opens quoting only at the start of a field; in mid-field it is kept as
                // an ordinary character.
                case '"' when field.Length == 0: quoted = true; break;
                case ',': row.Add(field.ToString()); field.Clear(); break;
                case '\n':
                    row.Add(field.ToString()); field.Clear();
                    // Rows whose fields are all empty, including blank lines, are not yielded.
                    if (row.Any(f => f.Length > 0)) yield return row;
                    row = new();
                    break;
                case '\r': break; // swallow; a \r\n line ending ends the row at its \n
                default: field.Append(c); break;
            }
        }
        // Flushes the last row when the text doesn't end with a newline.
        row.Add(field.ToString());
        if (row.Any(f => f.Length > 0)) yield return row;
    }
}
