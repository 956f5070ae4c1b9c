using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SylphSetup.Core;

/// What a successful claim hands back: subscription URL, device name, optional Happ
/// import link and the installer size threshold.
public sealed class ClaimResult
{
    public string SubUrl { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string HappUrl { get; set; } = "";

    /// The Happ installer size gate; a smaller "installer" is an HTML download page
    /// served with the right filename and must never be installed.
    public long HappMinBytes { get; set; }
}

/// The one transport. Sends POST <base>/api/desktop/claim.
public sealed class ClaimClient : IDisposable
{
    /// <summary>
    /// SnakeCaseLower maps SubUrl to "sub_url" and HappMinBytes to "happ_min_bytes" in the response
    /// body.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;
    private readonly bool _own;

    public ClaimClient(string baseUrl, HttpClient? http = null)
    {
        _own = http == null;
        _http = http ?? new HttpClient();
        _http.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
        _http.Timeout = TimeSpan.FromSeconds(20);
    }

    /// Upper-cases the typed code and drops everything but letters and digits.
    public static string Normalize(string? typed) =>
        new((typed ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Example: "ab-12 c3" normalizes to "AB12C3", which has six characters and passes.
    /// </summary>
    public static bool LooksLikeCode(string? typed) => Normalize(typed).Length == 6;

    public async Task<ClaimResult> ClaimAsync(string code, CancellationToken ct = default)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsJsonAsync("api/desktop/claim", new { code = Normalize(code) }, JsonOptions, ct)
                .ConfigureAwait(false);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Reached only when the 20-second timeout fired. A cancel from the caller's token
            // passes this filter and propagates unchanged.
            throw new SylphSetupException("Сервер не ответил. Проверьте интернет.", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new SylphSetupException("Не удалось связаться с сервером: " + ex.Message, ex);
        }

        if (!response.IsSuccessStatusCode)
        {
            // The server's own "detail" text wins over the generic status description.
            throw new SylphSetupException(await DescribeAsync(response, ct).ConfigureAwait(false), null);
        }
        try
        {
            var result = await response.Content.ReadFromJsonAsync<ClaimResult>(JsonOptions, ct).ConfigureAwait(false);
            // A literal "null" body deserializes to null, and a missing sub_url leaves "". Both
            // count as an empty subscription.
            if (result == null || string.IsNullOrWhiteSpace(result.SubUrl))
            {
                throw new SylphSetupException("Сервер ответил пустой подпиской.", null);
            }
            return result;
        }
        catch (JsonException ex)
        {
            throw new SylphSetupException("Сервер ответил непонятным образом.", ex);
        }
    }

    public static string Describe(int status) => status switch
    {
        404 => "Код не найден. Проверьте символы и получите новый в боте.",
        409 => "Этот код уже использован. Получите новый в боте.",
        410 => "Код просрочен — он живёт 15 минут. Получите новый в боте.",
        429 => "Слишком много попыток. Подождите час или попробуйте позже.",
        >= 500 => "Сервер временно недоступен. Попробуйте через пару минут.",
        _ => $"Не получилось (код {status}).",
    };

    private static async Task<string> DescribeAsync(HttpResponseMessage r, CancellationToken ct)
    {
        try
        {
            // An empty or non-JSON error body throws JsonException, which is caught below, and a
            // body that is not an object or a "detail" that is not a string is skipped, so the
            // status-code text is used instead.
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("detail", out var detail)
                && detail.ValueKind == JsonValueKind.String)
            {
                var text = detail.GetString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
        }
        catch (JsonException)
        {
        }
        return Describe((int)r.StatusCode);
    }

    public void Dispose()
    {
        // Only a client created in the constructor is disposed. A supplied one stays with its
        // owner.
        if (_own)
        {
            _http.Dispose();
        }
    }
}

/// The apply path after a successful claim: importing the subscription into Happ.
public static class HappSetup
{
    /// What to tell the user when the subscription has to be added by hand.
    public const string ManualSteps =
        "В Happ: «+» → «Добавить по ссылке» → вставить из буфера обмена → «Сохранить».";

    /// Fails in size OR type. A 200 OK whose body is an HTML download page served with the
    /// right file name must never be installed.
    public static bool LooksLikeInstaller(byte[] head, long size, long minBytes) =>
        size >= minBytes && head.Length >= 2 && head[0] == 0x4D && head[1] == 0x5A;

    /// `happ://add/<subscription URL>`.
    public static string ImportLink(string subUrl) => "happ://add/" + subUrl;

    /// Every location worth checking for an existing install, including Program Files.
    public static IEnumerable<string> LikelyPaths(string localAppData, string programFiles)
    {
        yield return Path.Combine(localAppData, "Programs", "Happ", "Happ.exe");
        yield return Path.Combine(localAppData, "Happ", "Happ.exe");
        yield return Path.Combine(programFiles, "Happ", "Happ.exe");
    }
}
