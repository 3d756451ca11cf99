using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IWidgetSiteRepository
{
    Task<IReadOnlyList<WidgetSite>> GetAllAsync(CancellationToken ct = default);
    Task<WidgetSite?> GetAsync(int siteId, CancellationToken ct = default);
    /// <summary>Inserts a site with SiteId 0, else updates the stored site of that id.</summary>
    Task<WidgetSite> SaveAsync(WidgetSite site, CancellationToken ct = default);
    Task DeleteAsync(int siteId, CancellationToken ct = default);
}
