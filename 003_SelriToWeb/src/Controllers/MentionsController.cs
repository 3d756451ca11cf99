/*
 * Serves the caller's mention inbox, scoped to the user id from the NameIdentifier claim: a list,
 * an unread count, and marking one or all mentions read. List enriches each mention with its note
 * and conversation by fetching them one at a time.
 */
using System.Security.Claims;
using SelriTo.Core.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>The agent's inbox of conversations where a supervisor left an @-mention note (M8 / D185).</summary>
[ApiController]
[Route("api/v1/mentions")]
[Authorize]
public class MentionsController : ControllerBase
{
    private readonly IConversationRepository _repo;
    private readonly ISessionRepository _sessions;

    public MentionsController(IConversationRepository repo, ISessionRepository sessions)
    {
        _repo = repo;
        _sessions = sessions;
    }

    private string Me => User.FindFirstValue(ClaimTypes.NameIdentifier) ?? string.Empty;

    [HttpGet]
    public async Task<IActionResult> List([FromQuery] bool unreadOnly = false, [FromQuery] int top = 50, CancellationToken ct = default)
    {
        // unreadOnly and top are passed straight to the repository; any bound on top is left to
        // it.
        var mentions = await _repo.GetMentionsAsync(Me, unreadOnly, top, ct);
        var result = new List<object>(mentions.Count);
        foreach (var m in mentions)
        {
            // Two sequential lookups per mention, so a page of 50 makes up to 100 extra queries; a
            // missing note or session leaves the related fields null rather than dropping the
            // mention.
            var note = await _repo.GetNoteAsync(m.NoteId, ct);
            var session = await _sessions.GetByIdAsync(m.SessionId, ct);
            // notePreview keeps the first 200 characters of the body, so a 350-character note is
            // cut to 200.
            result.Add(new
            {
                mentionId = m.MentionId,
                sessionId = m.SessionId,
                noteId = m.NoteId,
                mentionedBy = m.MentionedBy,
                mentionedByName = note?.AuthorName,
                createdAt = m.CreatedAt,
                readAt = m.ReadAt,
                notePreview = note == null ? null : (note.Body.Length <= 200 ? note.Body : note.Body[..200]),
                conversationName = session?.DisplayName
            });
        }
        return Ok(result);
    }

    [HttpGet("unread-count")]
    public async Task<IActionResult> UnreadCount(CancellationToken ct) =>
        Ok(new { count = await _repo.CountUnreadMentionsAsync(Me, ct) });

    [HttpPost("{id:int}/read")]
    public async Task<IActionResult> MarkRead(int id, CancellationToken ct)
    {
        // The repository receives the caller's id along with the mention id, and a false result
        // becomes 404.
        var ok = await _repo.MarkMentionReadAsync(id, Me, ct);
        return ok ? Ok(new { success = true }) : NotFound();
    }

    /// <summary>
    /// Returns whatever count the repository reports as updated.
    /// </summary>
    [HttpPost("read-all")]
    public async Task<IActionResult> MarkAllRead(CancellationToken ct) =>
        Ok(new { updated = await _repo.MarkAllMentionsReadAsync(Me, ct) });
}
