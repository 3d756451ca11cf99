using Microsoft.EntityFrameworkCore;
using SelriTo.Core.Contacts;
using SelriTo.Core.Domain;

namespace SelriTo.Infrastructure.Data;

public partial class ContactRepository
{
    /// <summary>
    /// A condition on one of the contact's own columns (<see cref="FieldColumns"/>), with the
    /// operators of the attribute conditions. The e-mail column is stored normalized, so its text
    /// is lowered; an unknown field leaves the query as it is.
    /// </summary>
    private IQueryable<Contact> ApplyField(IQueryable<Contact> query, ResolvedContactCondition cond)
    {
        if (!FieldColumns.TryGetValue(cond.Target, out var column)) return query;
        string text = cond.Text ?? string.Empty;
        if (column == "EmailNormalized") text = text.ToLowerInvariant();
        switch (cond.Op)
        {
            case "equals": return query.Where(c => EF.Property<string?>(c, column) == text);
            // "not_equals" also matches contacts whose column is empty.
            case "not_equals": return query.Where(c => EF.Property<string?>(c, column) == null || EF.Property<string?>(c, column) != text);
            case "contains": return query.Where(c => EF.Property<string?>(c, column) != null && EF.Property<string>(c, column).Contains(text));
            case "is_set": return query.Where(c => EF.Property<string?>(c, column) != null && EF.Property<string>(c, column) != "");
            case "is_not_set": return query.Where(c => EF.Property<string?>(c, column) == null || EF.Property<string>(c, column) == "");
            case "gt": return query.Where(c => string.Compare(EF.Property<string>(c, column), text) > 0);
            case "lt": return query.Where(c => string.Compare(EF.Property<string>(c, column), text) < 0);
            default: return query;
        }
    }
}
