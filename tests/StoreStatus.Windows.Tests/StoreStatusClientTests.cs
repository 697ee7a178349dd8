/*
 * Runs StoreStatusClient against a local TestServer that replies with a fixed status and body. The
 * tests check the enroll request it sends and how error replies become exception types and
 * messages. They also check that a relative or non-http server URL is refused, and that
 * authenticated calls fail without sending anything when no token is stored. Each client gets
 * fresh AppSettings with only ServerUrl set.
 */
using System.Text.Json;
using Xunit;

namespace StoreStatus.Windows.Tests;

public class StoreStatusClientTests
{
    // As App.OnStartup joins them; on Linux the credential store holds no token.
    private static StoreStatusClient Client(string serverUrl) => new(new AppSettings { ServerUrl = serverUrl }, CredentialStore.Instance);

    [Fact]
    public async Task Enroll_PostsTheTrimmedCodeWithoutTokenAndReturnsTheIssuedIdentity()
    {
        using var server = new TestServer(200, """{"client_id":"client-7","device_token":"token-7"}""");
        var response = await Client(server.Url).Enroll("  DEMO-1 \n");
        var request = Assert.Single(server.Requests);
        // Enrolment sends no Authorization header, so the recorded value is null.
        Assert.Equal(("POST", "/api/v1/clients/enroll", (string?)null), (request.Method, request.Path, request.Authorization));
        // The code is trimmed before sending, so "  DEMO-1 \n" goes out as "DEMO-1".
        Assert.Equal("DEMO-1", JsonDocument.Parse(request.Body).RootElement.GetProperty("enrollment_code").GetString());
        Assert.Equal(new EnrollmentResponse("client-7", "token-7"), response);
    }

    [Theory]
    [InlineData(401, "", typeof(ClientRevokedException), "设备已被吊销，请重新注册")]
    [InlineData(400, """{"error":"注册码无效或已被使用"}""", typeof(InvalidOperationException), "注册码无效或已被使用")]
    [InlineData(500, "<html>Internal Server Error</html>", typeof(InvalidOperationException), "HTTP 500")]
    public async Task ServerErrors_BecomeTheMessagesTheWindowsShow(int status, string body, Type type, string message)
    {
        using var server = new TestServer(status, body);
        // ThrowsAnyAsync also accepts derived types, which lets ClientRevokedException through;
        // the exact type is compared on the next line.
        var error = await Assert.ThrowsAnyAsync<InvalidOperationException>(() => Client(server.Url).Enroll("DEMO-1"));
        Assert.Equal((type, message), (error.GetType(), error.Message));
    }

    [Theory]
    [InlineData("store-status.example")]
    [InlineData("ftp://localhost/")]
    public async Task ServerUrl_ThatIsNotAnAbsoluteHttpAddress_IsRefused(string serverUrl)
    {
        // No server is started for these URLs, because they are refused with their own message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Client(serverUrl).Enroll("DEMO-1"));
        Assert.Equal("服务器地址无效", error.Message);
    }

    [Fact]
    public async Task AuthenticatedCalls_WithoutAStoredToken_FailBeforeSending()
    {
        using var server = new TestServer(200, "{}");
        var client = Client(server.Url);
        foreach (var call in new Func<Task>[] { () => client.FetchPeers(), () => client.Heartbeat(), () => client.Restart("peer-1") })
            Assert.Equal("当前设备尚未注册", (await Assert.ThrowsAsync<InvalidOperationException>(call)).Message);
        // An empty log shows that none of the three calls reached the server.
        Assert.Empty(server.Requests);
    }
}
