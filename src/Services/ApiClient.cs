using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using TaxiDriverApp.Models;

namespace TaxiDriverApp.Services;

/// <summary>
/// The outcome of one API call: the HTTP status (0 when no reply came), the reply on success, the
/// server's error otherwise.
/// </summary>
public sealed class ApiResult<T>
{
    public int Status { get; init; }
    public T? Value { get; init; }
    public ApiError? Error { get; init; }

    public bool IsSuccess => Status is >= 200 and < 300;

    /// <summary>The server's own message; without one, the no-internet text when no reply came at
    /// all, else the generic error text.</summary>
    public string Message =>
        !string.IsNullOrWhiteSpace(Error?.Message) ? Error.Message
        : Status == 0 ? Strings.NoInternet
        : Strings.GenericError;
}

public sealed class ApiError
{
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("retryAfterSeconds")]
    public int? RetryAfterSeconds { get; set; }
}

/// <summary>
/// The registration server's client. Every call but the device registration is signed with the
/// stored device secret (RequestSigner); the signature covers the exact body bytes sent.
/// </summary>
public sealed class ApiClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly SecureStore _store;
    private readonly HttpClient _http;

    public ApiClient(SecureStore store)
    {
        _store = store;
        var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = IsPinned };
        _http = new HttpClient(handler)
        {
            // TAXI_API_URL points the app at another server, such as the stand-in on this machine.
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("TAXI_API_URL") is { Length: > 0 } url
                ? url
                : AppConfig.BaseUrl),
            Timeout = TimeSpan.FromSeconds(AppConfig.HttpTimeoutSeconds),
        };
    }

    /// <summary>The server is trusted by its pinned public key alone, not by a certificate chain.</summary>
    private static bool IsPinned(HttpRequestMessage request, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors) =>
        certificate is not null && AppConfig.PinnedSpkiSha256.Contains(
            Convert.ToBase64String(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo())));

    /// <summary>
    /// True at once when this phone already has an identity; else registers a new installation and
    /// stores the device id and secret the server hands back. False when that fails.
    /// </summary>
    public async Task<bool> EnsureRegisteredAsync()
    {
        if (await _store.HasIdentityAsync())
            return true;

        var installationId = Guid.NewGuid().ToString("N");
        var result = await SendAsync<DeviceRegistrationResponse>(HttpMethod.Post, "/api/devices/register",
            new { installationId, apiKey = AppConfig.ApiKey }, signed: false);
        if (!result.IsSuccess || result.Value is null)
            return false;

        await _store.SaveIdentityAsync(installationId, result.Value.DeviceId, result.Value.DeviceSecret);
        return true;
    }

    public Task<ApiResult<RegistrationStatusResponse>> GetStatusAsync() =>
        SendAsync<RegistrationStatusResponse>(HttpMethod.Get, "/api/registration");

    public Task<ApiResult<VerifyCarResponse>> VerifyCarAsync(string codeCar, string carNumber) =>
        SendAsync<VerifyCarResponse>(HttpMethod.Post, "/api/registration/car", new { codeCar, carNumber });

    public Task<ApiResult<VerifyRfidResponse>> VerifyRfidAsync(string registrationId, string uidHex) =>
        SendAsync<VerifyRfidResponse>(HttpMethod.Post, Step(registrationId, "card"), new { uid = uidHex });

    public Task<ApiResult<SaveDetailsResponse>> SaveDetailsAsync(
        string registrationId, string chassisNumber, string carSequence, string phone) =>
        SendAsync<SaveDetailsResponse>(HttpMethod.Post, Step(registrationId, "details"),
            new { chassisNumber, carSequence, phone });

    public Task<ApiResult<SendOtpResponse>> SendOtpAsync(string registrationId) =>
        SendAsync<SendOtpResponse>(HttpMethod.Post, Step(registrationId, "otp"), new { });

    public Task<ApiResult<JsonElement>> VerifyOtpAsync(string registrationId, string code) =>
        SendAsync<JsonElement>(HttpMethod.Post, Step(registrationId, "otp/verify"), new { code });

    public async Task<ApiResult<JsonElement>> UploadDocumentAsync(
        string registrationId, string docType, Stream photo, DateTime capturedAtUtc)
    {
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(docType), "docType");
        form.Add(new StringContent(capturedAtUtc.ToString("O")), "capturedAtUtc");
        var file = new StreamContent(photo);
        file.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        form.Add(file, "file", docType + ".jpg");

        // The form is turned into bytes first, so the signed bytes are the ones that are sent.
        var body = await form.ReadAsByteArrayAsync();
        return await SendAsync<JsonElement>(HttpMethod.Post, Step(registrationId, "documents"), body, form.Headers.ContentType);
    }

    public Task<ApiResult<SubmitResponse>> SubmitAsync(string registrationId) =>
        SendAsync<SubmitResponse>(HttpMethod.Post, Step(registrationId, "submit"), new { });

    public Task<ApiResult<TaxiDriverInfoResponse>> CardLoginAsync(string uidHex) =>
        SendAsync<TaxiDriverInfoResponse>(HttpMethod.Post, "/api/driver/card-login", new { uid = uidHex });

    private static string Step(string registrationId, string step) =>
        $"/api/registration/{Uri.EscapeDataString(registrationId)}/{step}";

    private Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, object? payload = null, bool signed = true) =>
        SendAsync<T>(method, path, payload is null ? null : JsonSerializer.SerializeToUtf8Bytes(payload, Json),
            new MediaTypeHeaderValue("application/json"), signed);

    private async Task<ApiResult<T>> SendAsync<T>(
        HttpMethod method, string path, byte[]? body, MediaTypeHeaderValue? contentType, bool signed = true)
    {
        var uri = new Uri(_http.BaseAddress!, path);
        using var request = new HttpRequestMessage(method, uri);
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = contentType;
        }

        try
        {
            if (signed)
            {
                var headers = RequestSigner.Sign(
                    await _store.GetDeviceIdAsync() ?? "",
                    await _store.GetDeviceSecretAsync() ?? "",
                    method.Method, uri.PathAndQuery, body ?? []);
                request.Headers.Add("X-Device-Id", headers.DeviceId);
                request.Headers.Add("X-Timestamp", headers.Timestamp);
                request.Headers.Add("X-Nonce", headers.Nonce);
                request.Headers.Add("X-Signature", headers.Signature);
            }

            using var response = await _http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            var status = (int)response.StatusCode;
            return response.IsSuccessStatusCode
                ? new ApiResult<T> { Status = status, Value = Read<T>(text) }
                : new ApiResult<T> { Status = status, Error = Read<ApiError>(text) };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // No reply: no connection, a refused certificate or the timeout.
            return new ApiResult<T>();
        }
    }

    /// <summary>An empty or unreadable body gives the default, so the caller sees no value.</summary>
    private static T? Read<T>(string text)
    {
        try
        {
            return text.Length == 0 ? default : JsonSerializer.Deserialize<T>(text, Json);
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
