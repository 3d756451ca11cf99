/*
 * Lists, reads, creates or updates, and deletes text articles stored as flat files in one
 * directory under the content root, all behind one permission policy. Get, Save and Delete first
 * check the name with KbFile.IsValidName and then pass it to ResolveSafe, which returns a full
 * path only when the file's parent directory is exactly the KB root. Save and Delete then record
 * the change through the audit service. List and Get mark their successful responses as
 * non-cacheable.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Admin-only editing of flat knowledge-base files under <c>App_Data/kb</c>, protected by an
/// authorize policy, audit logging and input validation.
///
/// The article names and the resolved path are validated independently — the name passes
/// an allow-list pattern and the resolved path is required to stay under the KB root;
/// both checks are cheap and guard against path-traversal even if one were wrong.
/// </summary>
[ApiController]
[Route("api/v1/kb")]
[Authorize(Policy = "perm:kb.manage")]
public class KbController : ControllerBase
{
    /// <summary>
    /// The limit counts characters of the string, not bytes, so a file at the limit can be larger
    /// on disk once non-ASCII text is encoded.
    /// </summary>
    private const int MaxContentLength = 200_000;

    private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _env;
    private readonly AuditLogService _audit;

    public KbController(Microsoft.AspNetCore.Hosting.IWebHostEnvironment env, AuditLogService audit)
    {
        _env = env;
        _audit = audit;
    }

    /// <summary>
    /// Built fresh on each access, and the directory may not exist yet, so List checks for it and
    /// Save creates it.
    /// </summary>
    private string KbRoot => Path.Combine(_env.ContentRootPath, "App_Data", "kb");

    // ---- List ----

    [HttpGet]
    public IActionResult List()
    {
        SetPrivateResponseHeaders(Response);

        var root = KbRoot;
        // A missing directory is treated as an empty knowledge base, not as an error.
        if (!Directory.Exists(root))
        {
            return Ok(Array.Empty<object>());
        }

        // Applying the same name check as the other actions hides files that Get, Save or Delete
        // would reject.
        var files = Directory.EnumerateFiles(root)
            .Where(p => KbFile.IsValidName(Path.GetFileName(p)))
            .Select(p => new FileInfo(p))
            .OrderBy(f => f.Name)
            .Select(f => new
            {
                name = f.Name,
                size = f.Length,
                modifiedUtc = f.LastWriteTimeUtc
            })
            .ToList();

        return Ok(files);
    }

    // ---- Get ----

    [HttpGet("{name}")]
    public async Task<IActionResult> Get(string name, CancellationToken ct)
    {
        if (!KbFile.IsValidName(name))
        {
            return BadRequest(new { error = "Invalid article name." });
        }

        var path = ResolveSafe(name);
        // A name that fails to resolve gets the same 404 as a file that does not exist.
        if (path == null || !System.IO.File.Exists(path))
        {
            return NotFound();
        }

        // Set only after validation, so error responses go out without these headers.
        SetPrivateResponseHeaders(Response);
        var content = await System.IO.File.ReadAllTextAsync(path, ct);
        return Ok(new { name, content });
    }

    // ---- Save (create or update) ----

    public record SaveRequest(string Content);

    [HttpPut("{name}")]
    public async Task<IActionResult> Save(string name, [FromBody] SaveRequest request, CancellationToken ct)
    {
        if (request is null)
        {
            return BadRequest(new { error = "Request body is required." });
        }
        if (!KbFile.IsValidName(name))
        {
            return BadRequest(new { error = "Invalid article name (use letters, digits, _ or -, ending in .md or .txt)." });
        }

        // A null Content saves an empty file.
        var content = request.Content ?? string.Empty;
        if (content.Length > MaxContentLength)
        {
            return BadRequest(new { error = $"Article must be {MaxContentLength} characters or fewer." });
        }

        var path = ResolveSafe(name);
        if (path == null)
        {
            return BadRequest(new { error = "Invalid article name." });
        }

        Directory.CreateDirectory(KbRoot);
        // This is read before the write, because afterwards the file always exists and the audit
        // could no longer tell a create from an update.
        var existed = System.IO.File.Exists(path);
        await System.IO.File.WriteAllTextAsync(path, content, ct);
        // The audit runs after the write, so a write that throws leaves no audit entry.
        await _audit.RecordAsync(HttpContext, existed ? "kb.update" : "kb.create", name, null, ct);

        return Ok(new { success = true, name });
    }

    // ---- Delete ----

    [HttpDelete("{name}")]
    public async Task<IActionResult> Delete(string name, CancellationToken ct)
    {
        if (!KbFile.IsValidName(name))
        {
            return BadRequest(new { error = "Invalid article name." });
        }

        var path = ResolveSafe(name);
        if (path == null || !System.IO.File.Exists(path))
        {
            return NotFound();
        }

        System.IO.File.Delete(path);
        await _audit.RecordAsync(HttpContext, "kb.delete", name, null, ct);
        return NoContent();
    }

    // ---- helpers ----

    /// <summary>Resolve the on-disk path for a (pre-validated) name, refusing anything that escapes the KB root.</summary>
    private string? ResolveSafe(string name)
    {
        // GetFullPath collapses "." and ".." segments before the comparison. For example,
        // "../x.md" resolves to a file whose parent is App_Data, and "a/b.md" to one whose parent
        // is kb/a; both differ from the root, so null is returned.
        var root = Path.GetFullPath(KbRoot);
        var candidate = Path.GetFullPath(Path.Combine(root, name));
        var parent = Path.GetDirectoryName(candidate);

        // Trailing separators are trimmed and case is ignored, so "kb" and "kb/" compare equal.
        if (parent == null || !string.Equals(
                parent.TrimEnd(Path.DirectorySeparatorChar),
                root.TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return candidate;
    }

    private static void SetPrivateResponseHeaders(Microsoft.AspNetCore.Http.HttpResponse response)
    {
        // These headers keep article contents out of browser and intermediary caches, and nosniff
        // stops the browser from guessing a different content type.
        response.Headers.CacheControl = "no-store, no-cache, max-age=0";
        response.Headers.Pragma = "no-cache";
        response.Headers.Expires = "0";
        response.Headers.XContentTypeOptions = "nosniff";
    }
}
