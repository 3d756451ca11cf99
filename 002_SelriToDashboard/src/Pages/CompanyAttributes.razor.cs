using Microsoft.AspNetCore.Components;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// Company attribute definitions: the custom fields every company can carry -
/// a plan, an account owner, annual revenue. The same model the contact attributes use,
/// scoped to the company record.
/// Gated on contacts.manage - they're the shared company CRM record.
/// </summary>
public partial class CompanyAttributes
{
    [Inject] private CompaniesApi Companies { get; set; } = default!;

    // Editable copy of the definitions; null until the list loads.
    private List<Row>? _rows;
    // Status banner (server errors).
    private string? _errorMessage;
    private bool _busy, _saved;

    /// <summary>
    /// Mutable so the table inputs can bind to each field.
    /// </summary>
    private sealed class Row
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public string Type { get; set; } = "text";
        public string OptionsText { get; set; } = ""; // comma-separated, for `list` type
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var defs = await Companies.GetAttributesAsync();
            _rows = defs.Select(ToRow).ToList();
        }
        catch (Exception ex)
        {
            // An empty list clears the loading spinner so the error banner shows.
            _rows = new List<Row>();
            _errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Null options become an empty options box.
    /// </summary>
    private static Row ToRow(ContactAttributeDefinition d) => new()
    {
        Key = d.Key,
        Label = d.Label,
        Type = d.Type,
        OptionsText = string.Join(", ", d.Options ?? new List<string>()),
    };

    /// <summary>Save the full set (the server replaces it), then reload the saved definitions.</summary>
    private async Task SaveAsync()
    {
        // A null list means loading hasn't finished; _busy stops a second save from starting while
        // one is still running.
        if (_rows is null || _busy) return;
        _busy = true;
        // Clear the previous outcome so old banners don't linger during this attempt.
        _saved = false;
        _errorMessage = null;
        try
        {
            // Only the list type sends options, so text left over after switching to another type
            // is dropped. " Gold, ,Silver " becomes ["Gold", "Silver"].
            var dtos = _rows.Select(r => new ContactAttributeDefinition
            {
                Key = r.Key.Trim(),
                Label = r.Label.Trim(),
                Type = r.Type,
                Options = r.Type == "list"
                    ? r.OptionsText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
                    : null,
            }).ToList();
            await Companies.SaveAttributesAsync(dtos);

            // Reload from the server.
            var defs = await Companies.GetAttributesAsync();
            // Rebuilding from the server's copy shows what was actually stored, not what was
            // typed.
            _rows = defs.Select(ToRow).ToList();
            _saved = true;
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
        finally { _busy = false; }
    }
}
