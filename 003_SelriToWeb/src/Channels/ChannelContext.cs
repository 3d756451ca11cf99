/*
 * Immutable bundle of two HTTP clients, the provider endpoints, a service provider and one flag,
 * all set once by the constructor and only read afterward.
 */
namespace SelriTo.Web.Channels;

public sealed class ChannelContext
{
    public ChannelContext(HttpClient http, HttpClient mediaHttp, ChannelEndpoints endpoints, IServiceProvider services, bool allowPrivateTargets)
    { Http = http; MediaHttp = mediaHttp; Endpoints = endpoints; Services = services; AllowPrivateTargets = allowPrivateTargets; }
    public HttpClient Http { get; }
    public HttpClient MediaHttp { get; }
    public ChannelEndpoints Endpoints { get; }
    public IServiceProvider Services { get; }
    public bool AllowPrivateTargets { get; }
}
