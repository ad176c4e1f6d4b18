using System.Net.Http.Json;
using System.Text.Json.Nodes;
using PhoneHost;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TaxiDriverApp.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaxiDriverApp.Tests;

/// <summary>
/// The server stand-in on a loopback port and a phone stand-in whose app is pointed at it. The
/// app, its shell and AppState are one per process, so tests run one at a time.
/// </summary>
public sealed class Rig : IDisposable
{
    private readonly string[] _settings;
    private WebApplication? _server;

    public string Home { get; } = Directory.CreateTempSubdirectory("taxi-phone").FullName;
    public string Url { get; private set; } = "";
    public HttpClient Office { get; private set; } = new();
    public Phone? Phone { get; private set; }

    public Rig(params string[] settings)
    {
        _settings = settings;
        StartServer();
    }

    /// <summary>A new server: what the old one knew (devices, registrations) is gone.</summary>
    public void StartServer()
    {
        StopServer();
        _server = RegistrationServer.Build(["--urls", "http://127.0.0.1:0", .. _settings]);
        _server.StartAsync().GetAwaiter().GetResult();
        Url = _server.Urls.First();
        Office = new HttpClient { BaseAddress = new Uri(Url) };
        Environment.SetEnvironmentVariable("TAXI_API_URL", Url);
        Environment.SetEnvironmentVariable("TAXI_UPDATE_URL", Url);
    }

    public void StopServer()
    {
        _server?.StopAsync().GetAwaiter().GetResult();
        _server = null;
    }

    /// <summary>Starts the app on the phone, as a fresh process with the phone's stored data.</summary>
    public Phone Start()
    {
        Phone?.Dispose();
        return Phone = new Phone(Home, TextWriter.Null);
    }

    public ApiClient Api => Phone!.Services.GetRequiredService<ApiClient>();

    public JsonArray Get(string path) => Office.GetFromJsonAsync<JsonArray>(path).GetAwaiter().GetResult()!;

    public void Post(string path, object? body = null) =>
        Office.PostAsJsonAsync(path, body ?? new { }).GetAwaiter().GetResult().EnsureSuccessStatusCode();

    /// <summary>The last code in the SMS outbox, waiting for it to be sent.</summary>
    public string Sms(int count = 1)
    {
        for (var i = 0; i < 200; i++)
        {
            var outbox = Get("/office/sms");
            if (outbox.Count >= count)
                return (string)outbox[^1]!["code"]!;
            Thread.Sleep(50);
        }
        throw new TimeoutException("no SMS was sent");
    }

    public string RegistrationId => (string)Get("/office/registrations")[^1]!["registrationId"]!;

    public void Dispose()
    {
        Phone?.Dispose();
        StopServer();
    }
}

/// <summary>Walks the phone through the steps that a test does not look at.</summary>
public static class Walk
{
    public static string At(this Phone phone, string route) => phone.WaitFor($"== {route}\n");

    public static void Listening(this Phone phone)
    {
        for (var i = 0; i < 200 && !phone.Nfc.Listening; i++)
            Thread.Sleep(50);
    }

    public static void ToCard(Phone phone)
    {
        phone.At("//car");
        phone.Do("type CodeEntry 1001");
        phone.Do("type NumberEntry 45821");
        phone.Do("tap SubmitButton");
        phone.At("//card");
        phone.Listening();
    }

    public static void ToDetails(Phone phone)
    {
        ToCard(phone);
        phone.Do("nfc 04A1B2C3D4E5F6");
        phone.At("//details");
    }

    public static void ToOtp(Phone phone, string next = "//otp")
    {
        ToDetails(phone);
        phone.Do("type ChassisEntry JTD1234567");
        phone.Do("type SequenceEntry 7788");
        phone.Do("type PhoneEntry 0750 123 4567");
        phone.Do("tap SubmitButton");
        phone.At(next);
    }

    /// <summary>A submitted registration, then the app restarted onto the status page.</summary>
    public static Phone Submitted(Rig rig, bool sms = true)
    {
        var phone = rig.Start();
        ToOtp(phone, sms ? "//otp" : "//documents");
        if (sms)
        {
            phone.Do($"type CodeEntry {rig.Sms()}");
            phone.At("//documents");
        }
        // The photos go through the app's own ApiClient: this test does not look at the camera.
        foreach (var docType in DocumentTypes.All)
        {
            var result = rig.Api.UploadDocumentAsync(rig.RegistrationId, docType, new MemoryStream([1, 2, 3]), DateTime.UtcNow)
                .GetAwaiter().GetResult();
            Assert.True(result.IsSuccess, result.Message);
        }
        Assert.True(rig.Api.SubmitAsync(rig.RegistrationId).GetAwaiter().GetResult().IsSuccess);
        phone = rig.Start();
        phone.At("//status");
        return phone;
    }
}
