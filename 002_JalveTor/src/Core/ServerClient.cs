/*
 * Talks to the licence server over HTTP and JSON. ApiClient posts JSON bodies to the activate,
 * deactivate and heartbeat paths and sends a GET to ping. Each POST returns an ApiResult instead
 * of throwing. If the caller cancels, though, the cancellation still propagates. Transport
 * failures become an ApiResult with code "timeout" or "offline" and OutcomeUnknown set. An answer
 * that cannot be read as JSON becomes "server_error". Responses are read with snake_case names.
 * TokenInfo and LicenseDisplay are plain records with positional constructors.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace JalveTor.Core;

/// <summary>
/// One answer of the licence server. <see cref="Code"/> and <see cref="Error"/> are the same
/// server error code; a request that got no answer has <see cref="OutcomeUnknown"/> set.
/// </summary>
public sealed class ApiResult
{
    public bool Ok { get; set; }
    public string? Token { get; set; }
    /// <summary>
    /// The explicit name overrides the snake_case policy, so the JSON field "error" fills Code.
    /// </summary>
    [JsonPropertyName("error")]
    public string? Code { get; set; }
    [JsonIgnore]
    public string? Error => Code;
    public string? Message { get; set; }
    public string? Plan { get; set; }
    public int? TransfersLeft { get; set; }
    public int? TransfersLeftNow { get; set; }
    public bool Replayed { get; set; }
    [JsonIgnore]
    public bool OutcomeUnknown { get; set; }

    // Licence record facts reported beside a token (display only).
    public string? LicenseExpKind { get; set; }
    public string? LicenseMetaSource { get; set; }
    public string? LicenseStatus { get; set; }
    public string? LicenseHolder { get; set; }
    public long? LicenseExp { get; set; }
    public string? LicenseProduct { get; set; }
    public string? LicenseProductName { get; set; }
    public string? LicenseDurationKind { get; set; }
    public int? LicenseDurationDays { get; set; }
    public string? LicenseCustomerEmail { get; set; }
}

/// <summary>HTTP + JSON client of the licence server named in <see cref="AppConfig.ServerUrl"/>.</summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Used only to read responses. For example, transfers_left_now fills TransfersLeftNow and
    /// license_exp_kind fills LicenseExpKind.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly HttpClient _http;

    public ApiClient(AppConfig cfg)
    {
        // When this 20-second limit expires, HttpClient throws TaskCanceledException while the
        // caller's token is not cancelled, and PostAsync reports "timeout".
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // A missing or relative ServerUrl leaves BaseAddress null. Relative request paths then
        // throw InvalidOperationException, which PostAsync maps to "offline" and PingAsync to
        // false.
        if (Uri.TryCreate(cfg.ServerUrl, UriKind.Absolute, out var uri)) _http.BaseAddress = uri;
    }

    /// <summary>A new id for a release request; a retry sends the same id so the server sees a repeat.</summary>
    public static string NewRequestId() => Guid.NewGuid().ToString("N");

    public Task<ApiResult> ActivateAsync(string key, string machineId, string deviceName,
        IReadOnlyList<string> terminals, string platform, CancellationToken ct) =>
        PostAsync("activate", new { key, device = Fingerprint.HashOf(machineId), device_name = deviceName, terminals, platform }, ct);

    public Task<ApiResult> DeactivateAsync(string key, string machineId, CancellationToken ct, string requestId) =>
        PostAsync("deactivate", new { key, device = Fingerprint.HashOf(machineId), request_id = requestId }, ct);

    public Task<ApiResult> HeartbeatAsync(string token, CancellationToken ct) =>
        PostAsync("heartbeat", new { token }, ct);

    /// <summary>True when the server answers its reachability check.</summary>
    public async Task<bool> PingAsync(CancellationToken ct)
    {
        try
        {
            using var res = await _http.GetAsync("ping", ct);
            // Any non-2xx status counts as unreachable.
            return res.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private async Task<ApiResult> PostAsync(string path, object body, CancellationToken ct)
    {
        HttpResponseMessage res;
        // The body is written with PostAsJsonAsync's default options, not Json. That is why the
        // anonymous objects spell out snake_case names such as device_name and request_id.
        try { res = await _http.PostAsJsonAsync(path, body, ct); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new ApiResult { Code = "timeout", Message = "No answer in time.", OutcomeUnknown = true };
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            return new ApiResult { Code = "offline", Message = ex.Message, OutcomeUnknown = true };
        }
        using (res)
        {
            try
            {
                // The body is read whatever the status code. So a 4xx answer with a JSON error
                // body comes back as that server result, with its Code, rather than as
                // "server_error".
                var result = await res.Content.ReadFromJsonAsync<ApiResult>(Json, ct);
                // A body that is the JSON literal null deserializes to null and falls through to
                // "server_error".
                if (result is not null) return result;
            }
            catch (JsonException) { /* not a JSON answer */ }
            // For example, an HTML 502 page gives Code "server_error" and Message "HTTP 502".
            // OutcomeUnknown stays false here, because the server did answer.
            return new ApiResult { Code = "server_error", Message = "HTTP " + (int)res.StatusCode };
        }
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Kid and Iat default to 0 when not passed. Record equality compares Terminals by reference, not
/// by its items.
/// </summary>
public sealed record TokenInfo
{
    public string Plan { get; init; }
    public long Exp { get; init; }
    public string Dev { get; init; }
    public IReadOnlyList<string> Terminals { get; init; }
    public string Nonce { get; init; }
    public long Kid { get; init; }
    public long Iat { get; init; }

    public TokenInfo(
        string Plan,
        long Exp,
        string Dev,
        IReadOnlyList<string> Terminals,
        string Nonce,
        long Kid = 0,
        long Iat = 0)
    {
        this.Plan = Plan;
        this.Exp = Exp;
        this.Dev = Dev;
        this.Terminals = Terminals;
        this.Nonce = Nonce;
        this.Kid = Kid;
        this.Iat = Iat;
    }
}

/// <summary>라이선스 조회 표시용.</summary>
public sealed record LicenseDisplay
{
    public long Kid { get; init; }
    public string? Dev { get; init; }
    public long Iat { get; init; }
    public long Exp { get; init; }
    public string? Plan { get; init; }
    public string? ExpKind { get; init; }
    public string Status { get; init; }
    public string? Holder { get; init; }
    public string? Source { get; init; }
    public long? LicenseExpiresAt { get; init; }

    // ── 선택 필드 (null 허용) ──────────────────────────────────────
    public string? Product { get; init; }
    public string? ProductName { get; init; }
    public string? DurationKind { get; init; }
    public int? DurationDays { get; init; }
    public string? CustomerEmail { get; init; }

    /// <summary>
    /// The first ten parameters are required and the last five default to null. Status is the only
    /// non-nullable string besides none of the optional fields.
    /// </summary>
    public LicenseDisplay(
        long Kid,
        string? Dev,
        long Iat,
        long Exp,
        string? Plan,
        string? ExpKind,
        string Status,
        string? Holder,
        string? Source,
        long? LicenseExpiresAt,
        string? Product = null,
        string? ProductName = null,
        string? DurationKind = null,
        int? DurationDays = null,
        string? CustomerEmail = null)
    {
        this.Kid = Kid;
        this.Dev = Dev;
        this.Iat = Iat;
        this.Exp = Exp;
        this.Plan = Plan;
        this.ExpKind = ExpKind;
        this.Status = Status;
        this.Holder = Holder;
        this.Source = Source;
        this.LicenseExpiresAt = LicenseExpiresAt;
        this.Product = Product;
        this.ProductName = ProductName;
        this.DurationKind = DurationKind;
        this.DurationDays = DurationDays;
        this.CustomerEmail = CustomerEmail;
    }
}
