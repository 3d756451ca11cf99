namespace SelriTo.Web.Util;

/// RFC 4180 field escaping for the CSV export. Quote the field when it holds a comma, quote, or line break,
/// doubling any embedded quote. The public export path also neutralizes spreadsheet formula prefixes.
public static class Csv
{
    public static string Escape(string value)
    {
        // Both null and empty produce an empty cell.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // A cell starting with =, +, - or @ gets a leading apostrophe so spreadsheets show it as
        // text. This happens before quoting, so "=1,2" becomes "'=1,2" wrapped in quotes.
        if (StartsWithSpreadsheetFormula(value)) value = "'" + value;
        var needsQuoting = value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0;
        return needsQuoting ? $"\"{value.Replace("\"", "\"\"")}\"" : value;
    }

    private static bool StartsWithSpreadsheetFormula(string value)
        => value[0] is '=' or '+' or '-' or '@';
}
