/*
 * Backs the mentions page, which loads mentions (or only unread ones) and reloads whenever the
 * presence service raises InboxChanged. Opening an unread mention marks it read first, then goes
 * to its conversation. Dispose removes the handler that OnInitializedAsync added.
 */
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace SelriTo.Dashboard.Pages
{
    [Authorize]
    [Route("/mentions")]
    public partial class Mentions : IDisposable
    {
        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private AgentPresenceService Presence { get; set; } = default!;
        [Inject] private ApiClient Api { get; set; } = default!;

        private List<MentionInfo>? _mentions;
        private bool _unreadOnly;
        private string? _errorMessage;

        protected override async Task OnInitializedAsync()
        {
            Presence.InboxChanged += OnPush;
            await ReloadAsync();
        }

        /// <summary>
        /// The event can come from outside the renderer, so the reload and re-render run through
        /// InvokeAsync. Because ReloadAsync catches its own errors, the discarded task does not
        /// fault.
        /// </summary>
        private void OnPush()
        {
            _ = InvokeAsync(async () =>
            {
                await ReloadAsync();
                StateHasChanged();
            });
        }

        private async Task ReloadAsync()
        {
            try
            {
                _errorMessage = null;
                // Passing _unreadOnly as true requests only unread mentions, and the error message
                // is cleared before each attempt.
                _mentions = await Api.GetMentionsAsync(_unreadOnly);
            }
            catch ( Exception ex ) { _errorMessage = ex.Message; }
        }

        private async Task OpenAsync(MentionInfo m)
        {
            // Opening it counts as having seen it, but the conversation still
            // needs to open even if the mark-read call fails.
            if (m.ReadAt == null)
            {
                try
                {
                    await Api.MarkMentionReadAsync(m.MentionId);
                    MentionsBadge.Refresh();
                }
                catch ( Exception ) { /* still open the conversation */ }
            }
            Nav.NavigateTo($"sessions?open={m.SessionId}");
        }

        private async Task MarkAllAsync()
        {
            try
            {
                // If marking all read fails, the badge refresh and the reload are both skipped and
                // only the error is shown.
                await Api.MarkAllMentionsReadAsync();
                MentionsBadge.Refresh();
                await ReloadAsync();
            }
            catch ( Exception ex ) { _errorMessage = ex.Message; }
        }

        /// <summary>
        /// Unsubscribes so the service stops reloading a page that has been disposed.
        /// </summary>
        public void Dispose()
            => Presence.InboxChanged -= OnPush;
    }
}
