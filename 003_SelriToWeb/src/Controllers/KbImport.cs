using System;
using System.Linq;

namespace SelriTo.Web.Controllers
{
    public static class KbImport
    {
        // Turn one uploaded file into (title, markdown body). The title comes from a leading "# " heading or
        // the file name; everything else passes through for the editor (and the agent's review) to finish.
        // A leading U+FEFF (byte order mark) is stripped so a saved-from-editor .md/.txt doesn't place an
        // invisible glyph before its first heading.
        public static (string Title, string Body) Split(string content, string fileBaseName)
        {
            // CRLF is normalized before the BOM strip and split, so a Windows file yields no stray
            // '\r' at line ends and "# " detection still matches.
            content = content.Replace("\r\n", "\n").TrimStart('\uFEFF');
            var lines = content.Split('\n');
            var first = Array.FindIndex(lines, l => !string.IsNullOrWhiteSpace(l));
            if (first >= 0 && lines[first].StartsWith("# ", StringComparison.Ordinal))
            {
                var t = lines[first].Substring(2).Trim().TrimEnd('#').Trim();
                // A heading that is empty after trimming (e.g. "# ##") or longer than 200 chars
                // falls back to the file name; the whole content, heading included, then becomes
                // the body.
                if (t.Length is > 0 and <= 200)
                    return (t, string.Join("\n", lines.Skip(first + 1)).Trim());
            }
            var baseName = fileBaseName.Replace('_', ' ').Replace('-', ' ').Trim();
            // "my_first-guide" becomes "My first guide"; an empty or separator-only name becomes
            // "Imported article".
            var name = baseName.Length == 0 ? "Imported article"
                       : char.ToUpperInvariant(baseName[0]) + baseName.Substring(1);
            return (name.Length > 200 ? name.Substring(0, 200) : name, content.Trim());
        }
    }
}
