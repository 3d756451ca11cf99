/*
 * Serves the Linear integration over HTTP: administrator settings and a connection test, a status
 * readout, team listing, and per-conversation issue links that can be listed, drafted, created,
 * linked and removed. Settings live in the settings store under two keys, "Linear.ApiKey" (passed
 * through the protector) and "Linear.Config" (serialized LinearSettings), and every endpoint
 * re-reads them through LoadAsync. Conversation endpoints first resolve the session and the
 * caller's access through ConversationAsync; those that change links also require Full access.
 * Created, linked and removed issues, and saved settings, are written to the audit log.
 */
using System.Linq;
using System.Security.Claims;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Channels;
using SelriTo.Web.Integrations.Linear;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace SelriTo.Web.Controllers
{
    /// <summary>
    /// The Linear integration: connecting Linear (admins), listing a conversation's linked
    /// issues, and creating or linking issues. Creating, linking and listing teams are
    /// Premium and refused without the licence.
    /// </summary>
    [ApiController]
    [Authorize]
    public class LinearController : ControllerBase
    {
        /// <summary>
        /// Key-value store for both the protected API key ("Linear.ApiKey") and the serialized
        /// config ("Linear.Config"); the controller writes the two keys separately.
        /// </summary>
        private readonly ISettingsRepository _settings;
        /// <summary>
        /// Wraps the key before it is stored and unwraps it on every load; no response shown here
        /// returns the key itself, only whether one exists.
        /// </summary>
        private readonly ChannelSecretProtector _protector;
        /// <summary>
        /// Licence check for PaidFeature.Linear, asked again on each request rather than
        /// remembered.
        /// </summary>
        private readonly IFeatureGate _gate;
        /// <summary>
        /// Linear calls return a result together with an error string, which each endpoint inspects
        /// to choose its response.
        /// </summary>
        private readonly LinearApi _api;
        private readonly AuditLogService _audit;

        public LinearController(
            ISettingsRepository settings, ChannelSecretProtector protector,
            IFeatureGate gate, LinearApi api, AuditLogService audit)
        {
            _settings = settings;
            _protector = protector;
            _gate = gate;
            _api = api;
            _audit = audit;
        }

        /// <summary>
        /// Reads both settings keys fresh on each call, so a change saved by SaveSettings takes
        /// effect on the very next request.
        /// </summary>
        private Task<LinearSettings.Loaded> LoadAsync(CancellationToken ct)
            => LinearSettings.LoadAsync(_settings, _protector, ct);

        // ==================== Admin: settings + connection test ====================

        [HttpGet("api/v1/integrations/linear/settings")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> GetSettings(CancellationToken ct)
        {
            // Licence and completeness are reported separately: a complete key and config without
            // the licence gives licensed=false and active=false, so the page can tell the two
            // causes apart.
            var s = await LoadAsync(ct);
            return Ok(new
            {
                enabled = s.Settings.Enabled,
                defaultTeamId = s.Settings.DefaultTeamId,
                hasApiKey = !string.IsNullOrEmpty(s.ApiKey),
                licensed = _gate.IsEnabled(PaidFeature.Linear),
                active = s.IsComplete && _gate.IsEnabled(PaidFeature.Linear)
            });
        }

        /// <summary>
        /// The API key is a secret an administrator cannot read back: blank means
        /// "keep the saved key", ClearApiKey removes it.
        /// </summary>
        [HttpPut("api/v1/integrations/linear/settings")]
        [Authorize(Roles = "Admin")]
        [Auth.DenyAccessTokens]
        public async Task<IActionResult> SaveSettings([FromBody] SaveRequest request, CancellationToken ct)
        {
            // The body is checked before anything is stored, so a missing body changes nothing.
            if (request == null) return BadRequest(new { error = "Request body is required." });
            // The licence is checked only when switching on, so an unlicensed administrator can
            // still save a disabled config or change or remove the key.
            if (request.Enabled)
            {
                var locked = PaidFeatureResponse.Check(_gate, PaidFeature.Linear);
                if (locked != null) return locked;
            }
            // The limit applies to the untrimmed key; with a null ApiKey the lifted comparison is
            // false and the check passes.
            if (request.ApiKey?.Length > 500) return BadRequest(new { error = "The API key is too long." });
            // A blank team id is stored as null; otherwise it is trimmed before the length check,
            // so "  ENG  " counts as 3 characters.
            var team = string.IsNullOrWhiteSpace(request.DefaultTeamId) ? null : request.DefaultTeamId.Trim();
            if (team?.Length > 64) return BadRequest(new { error = "The team id is too long." });

            // ClearApiKey wins over any ApiKey in the same request; a blank ApiKey leaves the
            // stored key untouched. The key is written here, before the config and before the
            // completeness check below.
            if (request.ClearApiKey)
                await _settings.SaveSettingAsync("Linear.ApiKey", "", ct);
            else if (!string.IsNullOrWhiteSpace(request.ApiKey))
                await _settings.SaveSettingAsync("Linear.ApiKey",
                    _protector.Protect(request.ApiKey.Trim()), ct);

            var settings = new LinearSettings
            {
                Enabled = request.Enabled,
                DefaultTeamId = team
            };
            // The key is read back from the store after the write, so completeness reflects what
            // is actually saved; for example Enabled=true with a blank ApiKey passes when a key
            // was saved earlier.
            var saved = new LinearSettings.Loaded(
                settings, _protector.Unprotect(await _settings.LoadSettingAsync("Linear.ApiKey", ct)));
            // Switching the integration ON needs a saved key: the flag and the credential
            // are one switch, so the integration is never left half-on.
            if (settings.Enabled && !saved.IsComplete)
                return BadRequest(new { error = "To switch Linear on, paste a Linear API key." });

            // The config is written only after the completeness check, so a refused request leaves
            // the previously saved config in place.
            await _settings.SaveSettingAsync("Linear.Config", settings.Serialize(), ct);
            // The audit detail records only the switch and whether the key was removed, never the
            // key.
            await _audit.RecordAsync(HttpContext, "linear.settings", "linear",
                $"enabled={settings.Enabled}" + (request.ClearApiKey ? ", key removed" : ""), ct);
            // credentialSaved is the completeness of the saved key and this config together.
            return Ok(new { saved = true, credentialSaved = saved.IsComplete });
        }

        /// <summary>
        /// Confirms the saved key opens a Linear API and lists its teams, without creating
        /// anything. Usable before the switch is on, so an administrator can test a freshly
        /// saved key.
        /// </summary>
        [HttpPost("api/v1/integrations/linear/test")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> Test(CancellationToken ct)
        {
            // Neither the licence nor the Enabled switch is checked here; a non-empty saved key is
            // enough to run the test.
            var s = await LoadAsync(ct);
            if (string.IsNullOrEmpty(s.ApiKey))
                return BadRequest(new { error = "Save a Linear API key first." });

            // A failed viewer call is reported as 200 with ok=false, not an error status, so the
            // page can show Linear's message; the teams call is then skipped.
            var (viewer, organization, error) = await _api.ViewerAsync(s.ApiKey, ct);
            if (error != null) return Ok(new { ok = false, error });

            // After a successful viewer call, ok depends only on the teams call; viewer and
            // organization are returned either way.
            var (teams, teamsError) = await _api.TeamsAsync(s.ApiKey, ct);
            return Ok(new
            {
                ok = teamsError == null,
                viewer, organization,
                teams = teams.Select(t => new { id = t.Id, name = t.Name, key = t.Key }),
                error = teamsError
            });
        }

        // ==================== Every authenticated user ====================

        /// <summary>
        /// The integration's state for the conversation UI: whether the widget shows up.
        /// Nothing secret is returned.
        /// </summary>
        [HttpGet("api/v1/integrations/linear/status")]
        public async Task<IActionResult> Status(CancellationToken ct)
        {
            // Open to every authenticated user and not gated, so the widget can explain why Linear
            // is unavailable; configured looks only at the key, enabled also needs a complete
            // config and the licence.
            var s = await LoadAsync(ct);
            return Ok(new
            {
                configured = !string.IsNullOrEmpty(s.ApiKey),
                enabled = s.IsComplete && _gate.IsEnabled(PaidFeature.Linear),
                licensed = _gate.IsEnabled(PaidFeature.Linear)
            });
        }

        /// <summary>
        /// Order of refusals: licence first, then 409 when the key and config are not complete,
        /// then 502 when Linear itself fails.
        /// </summary>
        [HttpGet("api/v1/integrations/linear/teams")]
        public async Task<IActionResult> Teams(CancellationToken ct)
        {
            var locked = PaidFeatureResponse.Check(_gate, PaidFeature.Linear);
            if (locked != null) return locked;
            var s = await LoadAsync(ct);
            if (!s.IsComplete)
                return Conflict(new { error = "Linear is not connected. An administrator can connect it on the Integrations page." });

            var (teams, error) = await _api.TeamsAsync(s.ApiKey, ct);
            if (error != null) return StatusCode(502, new { error });
            return Ok(new
            {
                teams = teams.Select(t => new { id = t.Id, name = t.Name, key = t.Key }),
                defaultTeamId = s.Settings.DefaultTeamId
            });
        }

        /// <summary>
        /// Loads the conversation and the caller's access to it; the error is NotFound for
        /// an unknown conversation and Forbid when the caller has no access.
        /// </summary>
        private async Task<(SupportSession session, ConversationAccess access, IActionResult error)> ConversationAsync(
            int sessionId, CancellationToken ct)
        {
            // Repositories are resolved from the request's services here rather than injected into
            // the constructor.
            var services = HttpContext.RequestServices;
            var session = await services.GetRequiredService<ISessionRepository>().GetByIdAsync(sessionId, ct);
            // An unknown session yields NotFound with access None, and the access check is
            // skipped.
            if (session == null) return (null, ConversationAccess.None, NotFound());

            var access = await services.GetRequiredService<ConversationService>().GetAccessAsync(User, session, ct);
            // A null error means some access, not necessarily Full; endpoints that change links
            // test for Full themselves.
            return (session, access, access == ConversationAccess.None ? Forbid() : null);
        }

        /// <summary>
        /// Response shape shared by Links, Create and Link; Create and Link pass live=true because
        /// the fields come straight from Linear.
        /// </summary>
        private static object LinkDto(LinearIssueLink l, bool live) => new
        {
            id = l.LinkId,
            issueId = l.IssueId,
            identifier = l.Identifier,
            title = l.Title,
            url = l.Url,
            status = l.StateName,
            statusType = l.StateType,
            created = l.Created,
            createdBy = l.CreatedBy,
            createdAt = l.CreatedAt,
            // False when Linear could not be asked about the issue — the widget then
            // shows the stored snapshot only.
            live
        };

        [HttpGet("api/v1/sessions/{sessionId:int}/linear")]
        public async Task<IActionResult> Links(int sessionId, [FromServices] ILinearIssueRepository links, CancellationToken ct)
        {
            // Reading links needs any access to the conversation, and the licence is not checked;
            // without the licence the stored snapshots are still returned with active=false.
            var (_, access, error) = await ConversationAsync(sessionId, ct);
            if (error != null) return error;

            var list = await links.GetBySessionAsync(sessionId, ct);
            var s = await LoadAsync(ct);
            bool active = s.IsComplete && _gate.IsEnabled(PaidFeature.Linear);
            string fetchError = null;
            var live = new HashSet<int>();

            // With the integration inactive or no links, Linear is not called: fetchError stays
            // null and every item is returned with live=false.
            if (active && list.Count > 0)
            {
                // One batched call for all linked issue ids; issues missing from the returned map
                // keep their stored snapshot and stay live=false, while fetchError carries any
                // error text.
                var (issues, e) = await _api.IssuesAsync(s.ApiKey, list.Select(l => l.IssueId).ToList(), ct);
                fetchError = e;
                foreach (var l in list)
                {
                    // Only issues Linear returned are marked live and refreshed.
                    if (!issues.TryGetValue(l.IssueId, out var issue)) continue;
                    live.Add(l.LinkId);
                    // Keep the snapshot current so a reload shows a moved state immediately.
                    if (issue.Title != l.Title || issue.StateName != l.StateName
                        || issue.StateType != l.StateType || issue.Url != l.Url)
                    {
                        // The store is written only when one of the four tracked fields differs,
                        // so an unchanged issue costs no write.
                        await links.UpdateStateAsync(l.LinkId, issue.Title, issue.StateName,
                            issue.StateType, issue.Url, ct);
                    }
                    // Reflect the live fields in the response itself (not only the store).
                    l.Title = issue.Title;
                    l.StateName = issue.StateName;
                    l.StateType = issue.StateType;
                    l.Url = issue.Url;
                }
            }

            // canEdit needs both an active integration and Full access, matching the checks in
            // Create and Link.
            return Ok(new
            {
                active,
                // Changes need full access to the conversation.
                canEdit = active && access == ConversationAccess.Full,
                fetchError,
                items = list.Select(l => LinkDto(l, live.Contains(l.LinkId)))
            });
        }

        /// <summary>
        /// The expanded view's editable starting point, rendered server-side by LinearRules
        /// (title, description with the transcript and a link back to the dashboard,
        /// priority) rather than hand-built strings in the page.
        /// </summary>
        [HttpGet("api/v1/sessions/{sessionId:int}/linear/draft")]
        public async Task<IActionResult> Draft(int sessionId,
            [FromServices] IMessageRepository messages,
            [FromServices] ChannelService channels,
            CancellationToken ct)
        {
            // Any access to the conversation is enough for a draft, and no licence or connection
            // check is made; defaultTeamId comes from whatever config is saved.
            var (session, _, error) = await ConversationAsync(sessionId, ct);
            if (error != null) return error;

            // The transcript passed to LinearRules is capped at 200 messages.
            var transcript = await messages.GetBySessionIdAsync(sessionId, maxMessages: 200, ct);
            var configured = await channels.GetPublicBaseAsync(ct);
            var dashboardBase = string.IsNullOrWhiteSpace(configured)
                ? $"{Request.Scheme}://{Request.Host}{Request.PathBase}" : configured;

            var s = await LoadAsync(ct);
            return Ok(new
            {
                title = LinearRules.DefaultTitle(session, transcript),
                description = LinearRules.DefaultDescription(session, transcript, dashboardBase),
                priority = LinearRules.DefaultPriority(SelriTo.Core.Conversations.ConversationState.EffectivePriority(session)),
                defaultTeamId = s.Settings.DefaultTeamId
            });
        }

        [HttpPost("api/v1/sessions/{sessionId:int}/linear/issues")]
        public async Task<IActionResult> Create(int sessionId, [FromBody] CreateRequest request,
            [FromServices] ILinearIssueRepository links, CancellationToken ct)
        {
            // The gate first, like every Premium write: refusing an unlicensed request must
            // not create a Linear issue behind the scenes.
            var locked = PaidFeatureResponse.Check(_gate, PaidFeature.Linear);
            if (locked != null) return locked;
            // The body is checked after the licence, so an unlicensed caller gets the licence
            // refusal even with no body.
            if (request == null) return BadRequest(new { error = "Request body is required." });

            var (_, access, convoError) = await ConversationAsync(sessionId, ct);
            if (convoError != null) return convoError;
            if (access != ConversationAccess.Full) return Forbid();  // same write seam as the conversation

            var s = await LoadAsync(ct);
            if (!s.IsComplete)
                return Conflict(new { error = "Linear is not connected. An administrator can connect it on the Integrations page." });

            // A null title becomes empty and is refused; the title is trimmed but the description
            // is kept exactly as sent.
            var title = (request.Title ?? "").Trim();
            if (title.Length == 0) return BadRequest(new { error = "The issue needs a title." });
            if (title.Length > LinearRules.MaxTitleLength) return BadRequest(new { error = $"The title must be {LinearRules.MaxTitleLength} characters or fewer." });
            var description = request.Description ?? "";
            if (description.Length > LinearRules.MaxDescriptionLength) return BadRequest(new { error = $"The description must be {LinearRules.MaxDescriptionLength} characters or fewer." });
            var teamId = (request.TeamId ?? "").Trim();
            // A team id is required here even though SaveSettings may store a default; the
            // 64-character limit matches the one SaveSettings applies.
            if (teamId.Length == 0 || teamId.Length > 64) return BadRequest(new { error = "Choose a Linear team." });
            // A missing priority counts as "none"; an unrecognised value makes ParsePriority
            // return null, and the refusal lists LinearRules.Priorities.
            var priority = LinearRules.ParsePriority(request.Priority ?? "none");
            if (priority == null)
                return BadRequest(new { error = "priority must be one of: " + string.Join(", ", LinearRules.Priorities) + "." });

            // The issue is created in Linear before the link row is stored, so the stored link
            // always refers to an issue Linear returned.
            var (issue, error) = await _api.CreateIssueAsync(s.ApiKey, teamId, title, description, priority.Value, ct);
            // Only a null issue is treated as failure, and Linear's error text is passed on inside
            // the 502 body.
            if (issue == null) return StatusCode(502, new { error = "Linear did not create the issue: " + error });

            // Created=true marks an issue made from this conversation, as opposed to one linked
            // later; the title is clipped to 300 characters, for example 350 characters becomes
            // the first 300.
            var link = await links.AddAsync(new LinearIssueLink
            {
                SessionId = sessionId,
                IssueId = issue.Id,
                Identifier = issue.Identifier,
                Title = Clip(issue.Title, 300),
                Url = issue.Url,
                StateName = issue.StateName,
                StateType = issue.StateType,
                Created = true,
                CreatedBy = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier),
                CreatedAt = DateTime.UtcNow
            }, ct);
            // The audit target is the conversation id and the detail is the Linear identifier.
            await _audit.RecordAsync(HttpContext, "linear.issue.create", sessionId.ToString(), issue.Identifier, ct);
            return Ok(LinkDto(link, live: true));
        }

        [HttpPost("api/v1/sessions/{sessionId:int}/linear/link")]
        public async Task<IActionResult> Link(int sessionId, [FromBody] LinkRequest request,
            [FromServices] ILinearIssueRepository links, CancellationToken ct)
        {
            var locked = PaidFeatureResponse.Check(_gate, PaidFeature.Linear);
            if (locked != null) return locked;

            // The identifier is normalized before the conversation is loaded; the null-conditional
            // access means a missing body is refused here as an unusable identifier.
            var identifier = LinearRules.NormalizeIdentifier(request?.Identifier);
            if (identifier == null)
                return BadRequest(new { error = "Enter an issue identifier like ENG-123 (or paste the issue's Linear address)." });

            var (_, access, convoError) = await ConversationAsync(sessionId, ct);
            if (convoError != null) return convoError;
            if (access != ConversationAccess.Full) return Forbid();

            var s = await LoadAsync(ct);
            if (!s.IsComplete)
                return Conflict(new { error = "Linear is not connected. An administrator can connect it on the Integrations page." });

            var (issue, error) = await _api.IssueAsync(s.ApiKey, identifier, ct);
            // A missing issue is told apart by its error text: exactly "No such issue." or
            // anything containing "not found" in any case gives 404; every other error gives 502.
            if (issue == null)
                return error == "No such issue." || error?.Contains("not found", StringComparison.OrdinalIgnoreCase) == true
                    ? NotFound(new { error = "Linear has no issue " + identifier + " that this key can see." })
                    : StatusCode(502, new { error });

            // Same snapshot as in Create, but Created=false marks an existing issue that was
            // linked.
            var link = await links.AddAsync(new LinearIssueLink
            {
                SessionId = sessionId,
                IssueId = issue.Id,
                Identifier = issue.Identifier,
                Title = Clip(issue.Title, 300),
                Url = issue.Url,
                StateName = issue.StateName,
                StateType = issue.StateType,
                Created = false,
                CreatedBy = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier),
                CreatedAt = DateTime.UtcNow
            }, ct);
            await _audit.RecordAsync(HttpContext, "linear.issue.link", sessionId.ToString(), issue.Identifier, ct);
            return Ok(LinkDto(link, live: true));
        }

        [HttpDelete("api/v1/sessions/{sessionId:int}/linear/{linkId:int}")]
        public async Task<IActionResult> Unlink(int sessionId, int linkId,
            [FromServices] ILinearIssueRepository links, CancellationToken ct)
        {
            // Unlinking checks neither the licence nor the connection, only Full access to the
            // conversation.
            var (_, access, convoError) = await ConversationAsync(sessionId, ct);
            if (convoError != null) return convoError;
            if (access != ConversationAccess.Full) return Forbid();

            // Removes the link only — the issue in Linear, and whatever it holds, is untouched.
            var deleted = await links.DeleteAsync(sessionId, linkId, ct);
            // The delete is scoped by conversation as well as link id, so a link id from another
            // conversation removes nothing and yields NotFound.
            if (!deleted) return NotFound();
            await _audit.RecordAsync(HttpContext, "linear.issue.unlink", sessionId.ToString(), linkId.ToString(), ct);
            return Ok(new { deleted = true });
        }

        /// <summary>
        /// Keeps the first max characters through a range slice; a string already at or under max
        /// is returned as it is.
        /// </summary>
        private static string Clip(string s, int max) => s.Length <= max ? s : s[..max];

        // ==================== Request shapes ====================

        public sealed class SaveRequest
        {
            /// <summary>
            /// False skips the licence check in SaveSettings; true also requires a saved or
            /// supplied key.
            /// </summary>
            public bool Enabled { get; set; }
            public string ApiKey { get; set; }
            /// <summary>
            /// When true, any ApiKey in the same request is ignored and the stored key is emptied.
            /// </summary>
            public bool ClearApiKey { get; set; }
            /// <summary>
            /// Blank or whitespace is stored as null; otherwise trimmed and limited to 64
            /// characters.
            /// </summary>
            public string DefaultTeamId { get; set; }
        }

        public sealed class CreateRequest
        {
            /// <summary>
            /// Required by Create, trimmed and limited to 64 characters; the saved default team is
            /// not filled in automatically.
            /// </summary>
            public string TeamId { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            /// <summary>
            /// Parsed by LinearRules.ParsePriority; null is treated as "none".
            /// </summary>
            public string Priority { get; set; }
        }

        public sealed class LinkRequest
        {
            /// <summary>
            /// Normalized by LinearRules.NormalizeIdentifier, which takes either an identifier or
            /// the issue's Linear address.
            /// </summary>
            public string Identifier { get; set; }
        }
    }
}
