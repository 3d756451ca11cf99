using Microsoft.Extensions.DependencyInjection;

namespace SelriTo.Web.Import;

/// <summary>Registering the import's outbound HTTP client.</summary>
public static class ImportRegistration
{
    /// <summary>Registers the named client for importing from Chatwoot with the given primary handler, keeping every other HTTP client as it was and redacting every logged header.</summary>
    public static IHttpClientBuilder AddChatwootImportClient(this IServiceCollection services, Func<HttpMessageHandler> primaryHandler)
        => services.AddHttpClient("import-chatwoot", c => c.Timeout = TimeSpan.FromSeconds(30))
            .ConfigurePrimaryHttpMessageHandler(primaryHandler)
            .RedactLoggedHeaders(_ => true);
}
