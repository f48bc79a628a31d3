using System.Net;

namespace TelvoRix.Ai;

/// <summary>
/// The single HTTP client shared by every provider call. Redirects are not
/// followed, and timeouts are left to the caller's cancellation token.
/// </summary>
internal static class AiHttp
{
    private static readonly HttpClient SharedClient = Create();

    public static HttpClient Client => SharedClient;

    private static HttpClient Create()
    {
        // One shared client reuses the connection pool; the five-minute lifetime forces
        // connections to be recreated so DNS changes are picked up.
        var client = new HttpClient(
            new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                ConnectTimeout = TimeSpan.FromSeconds(15),
                AutomaticDecompression = DecompressionMethods.All,
                AllowAutoRedirect = false
            },
            disposeHandler: true);
        // Infinite timeout means a call with no cancellation token can wait forever; callers must
        // supply one.
        client.Timeout = Timeout.InfiniteTimeSpan;
        return client;
    }
}
