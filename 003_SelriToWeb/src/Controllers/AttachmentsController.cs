/*
 * Lets an anonymous chat widget upload a file tied to a live connection and later fetch it through
 * a URL holding two random hex values. Upload checks the declared type, per-type size, connection
 * key, extension and leading magic bytes, in that order. It then writes the data as "<id><ext>"
 * plus "<id>.token" and "<id>.name" sidecar files under App_Data/uploads/chat. Download validates
 * both hex values and compares the token with the sidecar in fixed time. It then locates the data
 * file by id while skipping the sidecars, and streams it under the stored name. Both actions send
 * no-store headers.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SelriTo.Web.Util;
using SelriTo.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// The "Widget" CORS policy and this route prefix apply to both actions.
/// </summary>
[ApiController]
[Route("api/v1/[controller]")]
[EnableCors("Widget")]
public class AttachmentsController : ControllerBase
{
    /// <summary>
    /// Works out to 25 × 1024 × 1024 bytes (25 MiB). The upload's request limit adds 131,072 bytes
    /// on top, so the whole multipart body may exceed this figure slightly. The per-type limit from
    /// AttachmentTypes.MaxBytes is checked separately.
    /// </summary>
    const long MaxUploadBytes = 26214400;
    private const string TokenExtension = ".token";
    private const string NameExtension = ".name";
    readonly ChatPortalService _portalService;
    readonly IWebHostEnvironment _environment;

    public AttachmentsController(ChatPortalService portalService, IWebHostEnvironment environment)
    {
        _portalService = portalService;
        _environment = environment;
    }

    // Upload chat attachment from widget (anonymous)
    [RequestSizeLimit(MaxUploadBytes + 131_072)]
    [HttpPost("chat")]
    [AllowAnonymous]
    public async Task<IActionResult> UploadChatAttachment([FromForm] IFormFile file, [FromForm] string placeName, [FromForm] string connectionId, [FromForm] string connectionKey, CancellationToken ct)
    {
        // Set first so that error responses also carry the no-store and nosniff headers.
        ApplyNoStoreHeaders(Response);
        if (file == null || file.Length == 0)
        {
            return BadRequest(new { error = "File is required." });
        }

        // Canonical returns null for a type outside the allowed set, and that is rejected just
        // below.
        string contentType = AttachmentTypes.Canonical(file.ContentType);
        if (contentType == null)
        {
            return BadRequest(new { error = "File type is not allowed." });
        }

        // The limit depends on the canonical type, so the type check must run first.
        if (file.Length > AttachmentTypes.MaxBytes(contentType))
        {
            return BadRequest(new { error = "File must be " + AttachmentTypes.MaxLabel(contentType) + " or smaller." });
        }

        // A malformed key gets the same 401 and message as a wrong one.
        if (!Guid.TryParse(connectionKey, out Guid sessionKey))
        {
            return Unauthorized(new { error = "Invalid chat session." });
        }

        var place = _portalService.Portal.GetPlace(placeName);
        // The null-conditional means an unknown place and an unknown connection both end in the
        // same 401 below.
        var conn = place?.FindConnection(connectionId);
        if (conn == null || conn.ConnectionKey != sessionKey)
        {
            return Unauthorized(new { error = "Invalid chat session." });
        }

        // The sanitized name feeds the extension check, the .name sidecar and the returned URL.
        string originalName = SanitizeFileName(file.FileName);
        string extension = Path.GetExtension(originalName);
        // The stored file takes the extension returned here, not the client's raw extension. A
        // null result means the two disagree.
        var safeExtension = AttachmentTypes.SafeExtension(contentType, extension);
        if (safeExtension == null)
        {
            return BadRequest(new { error = "File extension does not match the uploaded file type." });
        }

        // Only the first 16 bytes are sniffed. A shorter file passes just the bytes actually read.
        bool contentMatches = await ContentTypeMatchesMagicBytesAsync(file, contentType, ct);
        if (!contentMatches)
        {
            return BadRequest(new { error = "File contents do not match the declared file type." });
        }

        // Two separate GUIDs: the id names the files on disk, and the token gates download. The
        // "N" format gives 32 hex characters, which is exactly what IsHexToken accepts.
        string storedId = Guid.NewGuid().ToString("N");
        string downloadToken = Guid.NewGuid().ToString("N");
        string storedName = storedId + safeExtension;
        string uploadsRoot = Path.Combine(_environment.ContentRootPath, "App_Data", "uploads", "chat");
        // Does nothing if the folder already exists.
        Directory.CreateDirectory(uploadsRoot);

        var storedPath = Path.Combine(uploadsRoot, storedName);
        // The data file is written before its sidecars. A file whose token sidecar was never
        // written answers 404 on download.
        await using (FileStream fileStream = System.IO.File.Create(storedPath))
        {
            await file.CopyToAsync(fileStream, ct);
        }

        await System.IO.File.WriteAllTextAsync(GetTokenPath(uploadsRoot, storedId), downloadToken, ct);
        await System.IO.File.WriteAllTextAsync(GetNamePath(uploadsRoot, storedId), originalName, ct);

        // The trailing name segment is escaped for the URL. On download it is used only when the
        // .name sidecar is missing.
        string url = $"{Request.Scheme}://{Request.Host}{Request.PathBase}/api/v1/attachments/chat/{storedId}/{downloadToken}/{Uri.EscapeDataString(originalName)}";
        return Ok(new
        {
            url,
            fileName = originalName,
            contentType = contentType,
            size = file.Length
        });
    }

    // Download chat attachment (anonymous, secret per-file)
    [HttpGet("chat/{id}/{token}/{fileName}")]
    [AllowAnonymous]
    public IActionResult DownloadChatAttachment(string id, string token, string fileName)
    {
        // Hex-only checks run before any disk access, so both values can only be 32 hex characters
        // when joined into paths.
        if (!IsHexToken(id) || !IsHexToken(token))
        {
            return NotFound();
        }

        string uploadsRoot = Path.Combine(_environment.ContentRootPath, "App_Data", "uploads", "chat");
        string tokenPath = GetTokenPath(uploadsRoot, id);
        if (!System.IO.File.Exists(tokenPath))
        {
            return NotFound();
        }

        // Both sides are trimmed or lowercased so hex case does not matter. FixedTimeEquals
        // returns false when the lengths differ.
        string expectedToken = System.IO.File.ReadAllText(tokenPath).Trim();
        bool matches = CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expectedToken.ToLowerInvariant()),
            Encoding.ASCII.GetBytes(token.ToLowerInvariant()));
        if (!matches)
        {
            return NotFound();
        }

        // The "id.*" pattern matches the data file and both sidecars, so the filter below must
        // exclude the .token and .name extensions.
        var candidates = Directory.Exists(uploadsRoot)
            ? Directory.EnumerateFiles(uploadsRoot, id + ".*")
            : Enumerable.Empty<string>();
        string storedPath = candidates.FirstOrDefault(path => !string.Equals(Path.GetExtension(path), TokenExtension, StringComparison.OrdinalIgnoreCase)
                                        && !string.Equals(Path.GetExtension(path), NameExtension, StringComparison.OrdinalIgnoreCase));
        if (storedPath == null)
        {
            return NotFound();
        }

        // The served type comes from the stored extension, which the upload derived from the
        // validated type.
        string contentType = AttachmentTypes.ContentTypeForExtension(Path.GetExtension(storedPath));
        ApplyNoStoreHeaders(Response);
        // The name sidecar wins; the URL's fileName segment is used only when the sidecar is
        // absent.
        string downloadName = TryReadStoredFileName(uploadsRoot, id) ?? SanitizeFileName(fileName);
        // Range requests are enabled only for media types, letting players seek.
        return PhysicalFile(storedPath, contentType, downloadName, enableRangeProcessing: AttachmentTypes.IsMedia(contentType));
    }

    static void ApplyNoStoreHeaders(HttpResponse response)
    {
        response.Headers.CacheControl = "no-store, no-cache, max-age=0";
        response.Headers.Pragma = "no-cache";
        response.Headers.Expires = "0";
        response.Headers.XContentTypeOptions = "nosniff";
    }

    /// <summary>
    /// Matches the 32-character "N" GUID format; any other length or a non-hex character is
    /// rejected.
    /// </summary>
    static bool IsHexToken(string value)
        => value.Length == 32 && value.All(Uri.IsHexDigit);

    static string GetTokenPath(string uploadsRoot, string id)
        => Path.Combine(uploadsRoot, id + TokenExtension);

    static string GetNamePath(string uploadsRoot, string id)
        => Path.Combine(uploadsRoot, id + NameExtension);

    /// <summary>
    /// Returns null when there is no sidecar. Text read back from disk is sanitized again.
    /// </summary>
    static string TryReadStoredFileName(string uploadsRoot, string id)
    {
        var namePath = GetNamePath(uploadsRoot, id);
        if (!System.IO.File.Exists(namePath))
        {
            return null;
        }

        var raw = System.IO.File.ReadAllText(namePath);
        return SanitizeFileName(raw);
    }

    static string SanitizeFileName(string fileName) => AttachmentFileName.Sanitize(fileName);

    /// <summary>
    /// Reads from a fresh stream opened from the form file, separate from the one CopyToAsync uses
    /// to save it.
    /// </summary>
    static async Task<bool> ContentTypeMatchesMagicBytesAsync(IFormFile file, string contentType, CancellationToken ct)
    {
        await using var stream = file.OpenReadStream();
        byte[] head = new byte[16];
        int read = await stream.ReadAsync(head.AsMemory(0, head.Length), ct);
        return ContentSniffer.MatchesMagicBytes(contentType, head.AsSpan(0, read));
    }
}
