using SelriTo.Infrastructure.AI;
using SelriTo.Infrastructure.Data;

namespace SelriTo.Web.HelpCenter;

public static class HelpCenterSetup
{
    /// <summary>Registers the help-center serving components and background services.</summary>
    public static IServiceCollection AddHelpCenter(this IServiceCollection services)
    {
        services.AddSingleton<HelpCenterState>();
        services.AddSingleton<HelpCenterSite>();
        services.AddSingleton<HelpCenterViewCounter>();
        // The hosted service resolves the registered singleton, so the background loop and other
        // consumers share one counter instance.
        services.AddHostedService(sp => sp.GetRequiredService<HelpCenterViewCounter>());
        // A factory is used because the knowledge base service is optional. GetService returns
        // null when it is not registered, and the sync then does nothing.
        services.AddSingleton(sp => new HelpCenterKnowledgeSync(
            sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetRequiredService<HelpCenterState>(),
            sp.GetRequiredService<SchemaBootstrapState>(),
            sp.GetRequiredService<ILogger<HelpCenterKnowledgeSync>>(),
            sp.GetService<KnowledgeBaseService>()));
        services.AddHostedService(sp => sp.GetRequiredService<HelpCenterKnowledgeSync>());
        return services;
    }

    /// <summary>
    /// Maps the sub-site at <c>/hc/{**rest}</c> for GET, HEAD and POST.
    ///
    /// Anonymous by design (public reads), with anti-forgery validation turned off.
    /// </summary>
    public static void MapHelpCenter(this WebApplication app)
    {
        // Resolved once when the route is mapped; the singleton serves every request.
        var site = app.Services.GetRequiredService<HelpCenterSite>();

        app.MapMethods("/hc/{**rest}", new[] { "GET", "HEAD", "POST" }, site.HandleHcPathAsync)
           .AllowAnonymous()
           .DisableAntiforgery();
    }
}
