using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace StoreStatus.Windows;

public sealed class StoreStatusClient
{
    private sealed record ApiError(string Error);

    private AppSettings settings; private CredentialStore credentials;
    private readonly HttpClient _http;
    public StoreStatusClient(AppSettings settings, CredentialStore credentials)
    { this.settings = settings; this.credentials = credentials; _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) }; }

    private Uri Endpoint(string path)
    {
        if (!Uri.TryCreate(settings.ServerUrl.TrimEnd('/') + path, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidOperationException("服务器地址无效");
        return uri;
    }

    private HttpRequestMessage Request(HttpMethod method, string path, bool authenticated = true)
    {
        var request = new HttpRequestMessage(method, Endpoint(path));
        if (authenticated)
        {
            // Authenticated calls fail before any network use when no token is stored.
            var token = credentials.Read() ?? throw new InvalidOperationException("当前设备尚未注册");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        return request;
    }

    /// <summary>
    /// A 401 becomes ClientRevokedException so callers can tell a revoked token apart from other
    /// errors.
    /// </summary>
    private async Task<T> Send<T>(HttpRequestMessage request, CancellationToken cancellationToken = default)
    {
        using var response = await _http.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw new ClientRevokedException();
            ApiError? error = null;
            // An error body that is not JSON is ignored, and the message falls back to the status
            // code, e.g. "HTTP 500".
            try { error = await response.Content.ReadFromJsonAsync<ApiError>(cancellationToken); } catch { }
            throw new InvalidOperationException(error?.Error ?? $"HTTP {(int)response.StatusCode}");
        }
        return (await response.Content.ReadFromJsonAsync<T>(cancellationToken))!;
    }

    public async Task<EnrollmentResponse> Enroll(string code, CancellationToken cancellationToken = default)
    {
        // Enrolment is the one unauthenticated call, because no token exists yet.
        var request = Request(HttpMethod.Post, "/api/v1/clients/enroll", false);
        request.Content = JsonContent.Create(new { enrollment_code = code.Trim(), name = Environment.MachineName,
            device_name = Environment.MachineName, version = "1.0.1", os_name = Environment.OSVersion.VersionString,
            architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant() });
        return await this.Send<EnrollmentResponse>(request, cancellationToken);
    }

    /// <summary>
    /// A peer that appears in several groups is kept once, by first occurrence of its id. The
    /// result is then sorted by name, ignoring case.
    /// </summary>
    public async Task<List<StorePeer>> FetchPeers(CancellationToken cancellationToken = default)
        => (await this.Send<StoreResponse>(this.Request(HttpMethod.Get, "/api/v1/stores"), cancellationToken))
            .Groups.SelectMany(group => group.Peers).DistinctBy(peer => peer.Id).OrderBy(peer => peer.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    public async Task Heartbeat(CancellationToken cancellationToken = default)
    {
        var request = Request(HttpMethod.Post, "/api/v1/clients/heartbeat");
        request.Content = JsonContent.Create(new { version = "1.0.1", os_name = Environment.OSVersion.VersionString,
            architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant() });
        await this.Send<object>(request, cancellationToken);
    }

    public Task<RestartResponse> Restart(string peerId, CancellationToken cancellationToken = default)
    {
        // The id is escaped so characters such as '/' or '?' cannot change the request path.
        var request = Request(HttpMethod.Post, $"/api/v1/stores/{Uri.EscapeDataString(peerId)}/restart");
        request.Content = JsonContent.Create(new { });
        return this.Send<RestartResponse>(request, cancellationToken);
    }
}
