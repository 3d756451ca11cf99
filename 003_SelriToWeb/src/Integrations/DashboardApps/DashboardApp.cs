/*
 * One registered dashboard app: its id, tab name, address and UTC creation time.
 */
namespace SelriTo.Web.Integrations.DashboardApps;

public sealed class DashboardApp
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
