namespace SelriTo.Dashboard.Services;

/// <summary>A page that keyboard shortcuts and the command palette act on (the conversation workspace).</summary>
public interface IShortcutTarget
{
    /// <summary>The conversation open on the page, if any.</summary>
    int? OpenSessionId { get; }

    string? OpenSessionName { get; }

    /// <summary>False when the agent only has read access to the open conversation.</summary>
    bool CanChangeOpenSession { get; }

    /// <summary>Runs a shortcut command ("next", "previous", "search", "reply", "note", "resolve", "assign-me"); false when it did not apply.</summary>
    Task<bool> HandleShortcutAsync(string command);

    /// <summary>Reloads what the palette may have changed behind the page's back.</summary>
    Task RefreshAfterPaletteAsync();
}

/// <summary>
/// Routes keyboard shortcuts from the layout to the page that registered itself as the current
/// target; the layout listens to <see cref="Changed"/> to refresh what it shows about that page.
/// </summary>
public sealed class ShortcutService
{
    public IShortcutTarget? Target { get; private set; }

    public event Action? Changed;

    public void Register(IShortcutTarget target)
    {
        Target = target;
        Changed?.Invoke();
    }

    public void Unregister(IShortcutTarget target)
    {
        if (!ReferenceEquals(Target, target)) return;
        Target = null;
        Changed?.Invoke();
    }

    /// <summary>The target's open conversation changed.</summary>
    public void NotifyChanged() => Changed?.Invoke();

    /// <summary>Sends a command to the current target; false when there is none or it did not apply.</summary>
    public Task<bool> HandleAsync(string command) => Target?.HandleShortcutAsync(command) ?? Task.FromResult(false);
}
