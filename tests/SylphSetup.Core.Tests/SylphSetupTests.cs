using System.Net;
using SylphSetup.Core;
using Xunit;

public class SylphSetupTests
{
    /// <summary>
    /// Test double for HttpClient: it keeps the last request and its body text so assertions can
    /// inspect what ClaimClient sent.
    /// </summary>
    private sealed class Handler(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        public HttpRequestMessage? Request;
        public string? Body;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Request = request;
            // The body is read here, while the request is still live, so the test never has to
            // read content from a request that may already be disposed.
            Body = request.Content == null ? null : await request.Content.ReadAsStringAsync(ct);
            return answer();
        }
    }

    /// <summary>
    /// Builds a response with any status code, including unnamed ones such as 418, and an empty
    /// body by default.
    /// </summary>
    private static HttpResponseMessage Answer(int status, string body = "") =>
        new((HttpStatusCode)status) { Content = new StringContent(body) };

    private static async Task<ClaimResult> Claim(Func<HttpResponseMessage> answer, CancellationToken ct = default)
    {
        using var client = new ClaimClient("http://host", new HttpClient(new Handler(answer)));
        return await client.ClaimAsync("AB12C3", ct);
    }

    [Fact]
    public void ChecksTypedCode()
    {
        Assert.Equal("AB12C3", ClaimClient.Normalize("ab-12 c3"));
        Assert.True(ClaimClient.LooksLikeCode("ab-12 c3"));
        Assert.False(ClaimClient.LooksLikeCode("AB12C"));
        Assert.False(ClaimClient.LooksLikeCode(null));
    }

    [Fact]
    public async Task ClaimsCodeAndReadsAnswer()
    {
        var handler = new Handler(() => Answer(200,
            """{"sub_url":"https://s/sub/t","device_name":"Desktop 1","happ_url":"happ://add/x","happ_min_bytes":20000000}"""));
        var http = new HttpClient(handler);
        ClaimResult result;
        using (var client = new ClaimClient("http://host/sylph", http))
        {
            result = await client.ClaimAsync("ab-12 c3");
        }
        Assert.Equal(HttpMethod.Post, handler.Request!.Method);
        // The base path "/sylph" is kept, and the endpoint is appended after it rather than
        // replacing it.
        Assert.Equal("http://host/sylph/api/desktop/claim", handler.Request.RequestUri!.ToString());
        // The code is sent normalized, so "ab-12 c3" goes out as "AB12C3".
        Assert.Equal("""{"code":"AB12C3"}""", handler.Body);
        Assert.Equal(("https://s/sub/t", "Desktop 1", "happ://add/x", 20000000L),
            (result.SubUrl, result.DeviceName, result.HappUrl, result.HappMinBytes));
        (await http.GetAsync("again")).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The first row shows that a string "detail" from the server replaces the stock 429 text. In
    /// the 422 row "detail" is an array, so the message falls back to naming the code. A 200 answer
    /// with a null body or no sub_url counts as an empty subscription, and a body that is not JSON
    /// counts as an answer that can't be understood.
    /// </summary>
    [Theory]
    [InlineData(429, "Своё слово сервера.", """{"detail":"Своё слово сервера."}""")]
    [InlineData(404, "Код не найден")]
    [InlineData(409, "уже использован")]
    [InlineData(410, "просрочен")]
    [InlineData(429, "Слишком много попыток")]
    [InlineData(503, "временно недоступен")]
    [InlineData(418, "код 418")]
    [InlineData(422, "код 422", """{"detail":[{"msg":"field required"}]}""")]
    [InlineData(400, "код 400", "\"Bad Request\"")]
    [InlineData(200, "пустой подпиской", "null")]
    [InlineData(200, "пустой подпиской", """{"device_name":"Desktop 1"}""")]
    [InlineData(200, "непонятным образом", "<html></html>")]
    public async Task FailedAnswerGetsItsMessage(int status, string expected, string body = "")
    {
        var ex = await Assert.ThrowsAsync<SylphSetupException>(() => Claim(() => Answer(status, body)));
        Assert.Contains(expected, ex.Message);
    }

    [Fact]
    public async Task TransportFailuresGetTheirMessages()
    {
        var refused = new HttpRequestException("refused");
        // Connection errors are wrapped with a message for the user, and the original exception is
        // kept as the inner one.
        var ex = await Assert.ThrowsAsync<SylphSetupException>(() => Claim(() => throw refused));
        Assert.StartsWith("Не удалось связаться с сервером", ex.Message);
        Assert.Same(refused, ex.InnerException);

        // A TaskCanceledException while the caller's token is not cancelled is treated as a
        // timeout.
        ex = await Assert.ThrowsAsync<SylphSetupException>(() => Claim(() => throw new TaskCanceledException()));
        Assert.Equal("Сервер не ответил. Проверьте интернет.", ex.Message);

        using var own = new CancellationTokenSource();
        // Once the caller's own token is cancelled, the cancellation passes through unwrapped;
        // ThrowsAnyAsync also accepts subtypes such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Claim(() =>
        {
            own.Cancel();
            throw new TaskCanceledException();
        }, own.Token));
    }

    [Fact]
    public void ChecksInstaller()
    {
        // The size limit is inclusive, so 100 of 100 passes and 99 fails. The header must begin
        // with "MZ", and an empty header is rejected.
        Assert.True(HappSetup.LooksLikeInstaller("MZ"u8.ToArray(), 100, 100));
        Assert.False(HappSetup.LooksLikeInstaller("MZ"u8.ToArray(), 99, 100));
        Assert.False(HappSetup.LooksLikeInstaller("<!DOCTYPE html>"u8.ToArray(), 1 << 30, 100));
        Assert.False(HappSetup.LooksLikeInstaller("MX"u8.ToArray(), 1 << 30, 100));
        Assert.False(HappSetup.LooksLikeInstaller("ZZ"u8.ToArray(), 1 << 30, 100));
        Assert.False(HappSetup.LooksLikeInstaller([], 1 << 30, 100));
    }

    [Fact]
    public void MakesImportLink() =>
        Assert.Equal("happ://add/https://s/sub/t", HappSetup.ImportLink("https://s/sub/t"));

    [Fact]
    public void ListsLikelyPaths() =>
        Assert.Equal(
            [Path.Join("L", "Programs", "Happ", "Happ.exe"), Path.Join("L", "Happ", "Happ.exe"), Path.Join("P", "Happ", "Happ.exe")],
            HappSetup.LikelyPaths("L", "P"));
}
