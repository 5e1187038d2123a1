using System.Net.Http;

namespace Tanuki.Services;

/// <summary>
/// The setting that points the app at the local stand-in for the sources' web services
/// (stubs/web): with TANUKI_WEB_STANDIN=http://127.0.0.1:PORT set, https://HOST/PATH?QUERY is sent
/// to http://127.0.0.1:PORT/HOST/PATH?QUERY. Unset, nothing changes.
/// </summary>
public static class WebStandIn
{
    public static string? Base { get; } = Environment.GetEnvironmentVariable("TANUKI_WEB_STANDIN")?.TrimEnd('/');

    public static string Rewrite(string url)
    {
        if (string.IsNullOrWhiteSpace(Base) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) || uri.IsLoopback)
            return url;
        return Base + "/" + uri.Host + uri.PathAndQuery;
    }

    /// <summary>The one HttpClient of the app.</summary>
    public static HttpClient CreateClient() => new(new Redirect(new HttpClientHandler()));

    private sealed class Redirect(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request.RequestUri != null) request.RequestUri = new Uri(Rewrite(request.RequestUri.AbsoluteUri));
            return base.SendAsync(request, ct);
        }
    }
}
