using System.IO.Compression;
using System.Text;
using SelriTo.Core.AI.Knowledge;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace SelriTo.Web.Services.Knowledge;

/// <summary>
/// A knowledge document reduced to reference text.
///
/// Pages keep their place because they cost nothing and the source then reads "report, page 12"
/// instead of a bare file name: the answerer sees which <i>page</i> backed an answer, and a large
/// PDF imports as many small sections instead of one large one.
/// </summary>
/// <param name="Title">The document name, with the page appended for PDFs.</param>
/// <param name="Text">Already <see cref="KnowledgeText.Normalize"/>d.</param>
public sealed record DocumentPage(string Title, string Text);

/// <summary>Why a document cannot become knowledge, phrased for the admin who sees it.</summary>
public sealed class DocumentTextException(string message) : Exception(message);

/// <summary>
/// Turns an uploaded document into text the answerer can be grounded in.
///
/// Every format runs with an upper bound, so a pathological document fails cleanly instead of
/// exhausting the heap.
/// </summary>
public static class DocumentText
{
    /// <summary>Largest accepted upload — sized for a handbook or a spec, not a data lake.</summary>
    public const long MaxBytes = 10L * 1024 * 1024;

    /// <summary>What the extractors keep, however large the document.</summary>
    private const int MaxChars = 5_000_000;

    /// <summary>CSV rows kept for a knowledge document — one source, not a logfile archive.</summary>
    private const int MaxCsvRows = 20_000;

    public static readonly string[] Extensions = [".pdf", ".docx", ".txt", ".md", ".csv"];

    public static IReadOnlyList<DocumentPage> Extract(string fileName, byte[] bytes)
    {
        var ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
        if (!Extensions.Contains(ext)) throw new DocumentTextException("Unsupported file type. Upload a PDF, DOCX, TXT, MD or CSV file.");
        if (bytes.Length == 0) throw new DocumentTextException("The file is empty.");
        // MaxBytes / 1024 / 1024 is 10, so the message reads "larger than 10 MB".
        if (bytes.Length > MaxBytes) throw new DocumentTextException($"The file is larger than {MaxBytes / 1024 / 1024} MB.");

        // Any directory part of the upload name is dropped along with the extension. The 150 cap
        // applies before ", page N" is appended.
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        if (baseName.Length > 150) baseName = baseName[..150];

        var pages = ext switch
        {
            ".pdf" => Pdf(baseName, bytes),
            ".docx" => Docx(baseName, bytes),
            ".csv" => new List<DocumentPage> { new(baseName, Csv(Utf8(bytes))) },
            // .txt and .md are already text; no structure to recover.
            _ => new List<DocumentPage> { new(baseName, KnowledgeText.Normalize(Cap(Utf8(bytes)))) },
        };

        // Pages with no text are dropped, so an image-only PDF reaches here with an empty list.
        pages = pages.Where(p => !string.IsNullOrWhiteSpace(p.Text)).ToList();
        if (pages.Count == 0)
            throw new DocumentTextException(ext == ".pdf"
                ? "No text found in this PDF (a scanned image needs OCR first)."
                : "No text found in this file.");
        return pages;
    }

    /// <summary>UTF-8 with any byte-order mark removed — documents come from Word, Excel,
    /// editors on Windows, so a BOM is the normal case rather than an exotic one, and a
    /// "\uFEFF" left at the front of the text would travel into every chunk built from it.</summary>
    private static string Utf8(byte[] bytes)
    {
        var s = Encoding.UTF8.GetString(bytes);
        // Encoding.UTF8.GetString keeps a BOM as a leading U+FEFF, so it is removed by hand.
        return s.Length > 0 && s[0] == '\uFEFF' ? s[1..] : s;
    }

    private static string Cap(string s) => s.Length <= MaxChars ? s : s[..MaxChars];

    /// <summary>Each PDF page becomes its own section, read in content order; pages past
    /// <see cref="MaxChars"/> are left out.</summary>
    private static List<DocumentPage> Pdf(string name, byte[] bytes)
    {
        try
        {
            using var doc = PdfDocument.Open(bytes);
            var pages = new List<DocumentPage>();
            var total = 0;
            foreach (var page in doc.GetPages())
            {
                var text = KnowledgeText.Normalize(ContentOrderTextExtractor.GetText(page));
                // The running total includes the page being read, so a page that would cross
                // MaxChars is left out whole. If the first page alone is over, no pages remain and
                // Extract reports no text.
                total += text.Length;
                if (total > MaxChars) break; // keep what fits; the admin already sees the page count
                pages.Add(new($"{name}, page {page.Number}", text));
            }
            return pages;
        }
        catch (System.Exception ex) when (ex is not DocumentTextException)
        {
            // A damaged or encrypted PDF is the normal reason to land here; report it plainly
            // rather than as a stack trace.
            throw new DocumentTextException("This PDF could not be read (it may be damaged or password-protected).");
        }
    }

    /// <summary>
    /// Word body text, keeping paragraph breaks.
    /// A package without a main document part yields no pages; anything the SDK cannot open is
    /// reported as a <see cref="DocumentTextException"/>.
    /// </summary>
    private static List<DocumentPage> Docx(string name, byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            using var doc = WordprocessingDocument.Open(stream, isEditable: false, new OpenSettings { MaxCharactersInPart = 20_000_000 });
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body is null) return new();
            var sb = new StringBuilder();
            foreach (var p in body.Descendants<Paragraph>())
            {
                var t = p.InnerText;
                if (string.IsNullOrWhiteSpace(t)) continue;
                sb.Append(t).Append("\n\n");
                // The check runs after appending, so the text can exceed MaxChars by one
                // paragraph.
                if (sb.Length > MaxChars) break;
            }
            return new() { new(name, KnowledgeText.Normalize(sb.ToString())) };
        }
        catch (System.Exception ex) when (ex is not DocumentTextException)
        {
            throw new DocumentTextException("This Word document could not be read (only .docx is supported, and it may be damaged).");
        }
    }

    /// <summary>
    /// Rows as "column: value" lines — plain comma-splitting would lose which cell belongs to
    /// which header, and the headers are what make the values answerable.
    /// </summary>
    private static string Csv(string text)
    {
        // MaxCsvRows + 1 keeps the header row plus 20,000 data rows.
        var rows = ParseCsv(Cap(text)).Take(MaxCsvRows + 1).ToList();
        if (rows.Count == 0) return string.Empty;

        // A blank header is named by its 1-based position, so the third one becomes "column 3".
        var header = rows[0].Select((h, i) => string.IsNullOrWhiteSpace(h) ? $"column {i + 1}" : h.Trim()).ToList();
        var sb = new StringBuilder();
        foreach (var row in rows.Skip(1))
        {
            // Cells past the header get the same positional name. Empty cells are left out, and a
            // row with nothing left adds nothing.
            var cells = row.Select((v, i) => (k: i < header.Count ? header[i] : $"column {i + 1}", v: v.Trim()))
                .Where(x => x.v.Length > 0)
                .Select(x => $"{x.k}: {x.v.Replace("\r", "").Replace('\n', ' ')}");
            var line = string.Join("\n", cells);
            if (line.Length > 0) sb.Append(line).Append("\n\n");
        }
        return sb.ToString().Trim();
    }

    /// <summary>Minimal RFC 4180: quotes, embedded commas and quotes-as-"".</summary>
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
                // Inside quotes, "" is one literal quote. A lone quote ends the quoted part, and
                // later characters are appended as they are.
                if (c == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; } else quoted = false; }
                else field.Append(c);
            }
            else if (c == '"' && field.Length == 0) quoted = true;
            else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (c == '\n') { row.Add(field.ToString()); field.Clear(); if (row.Any(f => f.Length > 0)) yield return row; row = new(); }
            else if (c != '\r') field.Append(c);
        }
        // The last row has no trailing newline to flush it.
        row.Add(field.ToString());
        if (row.Any(f => f.Length > 0)) yield return row;
    }
}
