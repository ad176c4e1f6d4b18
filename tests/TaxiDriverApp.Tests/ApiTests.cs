using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TaxiDriverApp.Pages;
using TaxiDriverApp.Services;

namespace TaxiDriverApp.Tests;

public class ApiTests
{
    [Fact]
    public async Task AServerErrorReachesTheResultWithItsCodeMessageAndRetryDelay()
    {
        using var rig = new Rig();
        rig.Start().At("//car");
        // The card step sets CardVerified, without which the server refuses details, and details
        // store the phone that the otp step requires; the results of these two setup calls are not
        // checked.
        var id = (await rig.Api.VerifyCarAsync("1002", "37410")).Value!.RegistrationId;
        await rig.Api.VerifyRfidAsync(id, "04B7C8D9E0F1A2");
        await rig.Api.SaveDetailsAsync(id, "KMH1234567", "12", "07701234567");
        Assert.True((await rig.Api.SendOtpAsync(id)).IsSuccess);

        // The server answers 60 minus the whole seconds since the first code was issued, so an
        // immediate resend gives 60, or 59 a second later, which keeps RetryAfterSeconds within 1
        // to 60.
        var again = await rig.Api.SendOtpAsync(id);
        Assert.Equal(429, again.Status);
        Assert.False(again.IsSuccess);
        Assert.Equal("otp_rate_limited", again.Error!.Code);
        Assert.Equal("A code was sent a moment ago.", again.Message);
        Assert.InRange(again.Error.RetryAfterSeconds!.Value, 1, 60);
    }

    [Fact]
    public async Task NoReplyGivesStatusZeroAndTheNoInternetText()
    {
        using var rig = new Rig();
        rig.Start().At("//car");
        // With the server stopped no HTTP reply arrives, and the result reports status 0 instead
        // of an HTTP code.
        rig.StopServer();
        var result = await rig.Api.GetStatusAsync();
        Assert.Equal(0, result.Status);
        Assert.Equal(Strings.NoInternet, result.Message);
    }

    [Fact]
    public async Task AnHttpsServerWhoseKeyIsNotPinnedIsRefused()
    {
        // The self-signed certificate is valid from a day ago to a day ahead, and is exported with
        // the password that the Kestrel settings below pass back to the server.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var pfx = Path.Combine(Directory.CreateTempSubdirectory().FullName, "server.pfx");
        await File.WriteAllBytesAsync(pfx, certificate.Export(X509ContentType.Pfx, "test"));
        // Port 0 leaves the choice of port to the system, so the test reaches the server only
        // through rig.Url.
        using var rig = new Rig("--urls=https://127.0.0.1:0",
            $"--Kestrel:Certificates:Default:Path={pfx}", "--Kestrel:Certificates:Default:Password=test");

        // The server does answer over https, to a client that takes any certificate.
        using var anyCertificate = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true,
        });
        Assert.Equal("1.0.0", await anyCertificate.GetStringAsync(rig.Url + "/versionTaxi.txt"));

        // The app treats the refused connection like no reply at all, showing the no-internet text
        // with its retry button.
        var screen = rig.Start().WaitFor(Strings.NoInternet);
        Assert.Contains("RetryButton", screen);
    }

    [Fact]
    public async Task ANewerVersionIsFoundAndDownloadedWithProgress()
    {
        using var rig = new Rig("--UpdateVersion=1.0.1", "--ApkSize=500000");
        // The phone's parts without the app, whose own start would fetch the same update.
        PhoneHost.Device.Install(rig.Home, _ => { });
        var updates = new UpdateService();
        var (version, url) = (await updates.CheckAsync())!.Value;
        Assert.Equal("1.0.1", version);

        var reports = new List<UpdateService.Progress>();
        var path = await updates.DownloadAsync(url, reports.Add);
        Assert.Equal(500000, new FileInfo(path!).Length);
        // More than one report shows progress was reported during the download, not only at its
        // end.
        Assert.True(reports.Count > 1);
        Assert.All(reports, p => Assert.Equal(500000, p.TotalBytes));
        Assert.Equal(500000, reports[^1].BytesRead);
    }

    [Fact]
    public async Task AnEqualVersionOrNoUpdateServerMeansNoUpdate()
    {
        using var rig = new Rig("--UpdateVersion=1.0.0");
        PhoneHost.Device.Install(rig.Home, _ => { });
        Assert.Null(await new UpdateService().CheckAsync());
        // No reply from the update server also gives null, the same as an equal version.
        rig.StopServer();
        Assert.Null(await new UpdateService().CheckAsync());
    }

    [Fact]
    public void TheSignatureIsAnHmacOfTheCanonicalForm()
    {
        var body = Encoding.UTF8.GetBytes("{\"uid\":\"04A1\"}");
        // The lowercase method comes back upper-cased, then path and query, timestamp, nonce and
        // the lowercase hex SHA-256 of the body, joined by newlines, the same form the server
        // rebuilds in CheckSignatureAsync.
        var canonical = RequestSigner.BuildCanonicalString("post", "/api/x?a=1", "1700000000", "n1", body);
        var bodyHash = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        Assert.Equal($"POST\n/api/x?a=1\n1700000000\nn1\n{bodyHash}", canonical);

        var secret = Convert.ToBase64String(Encoding.UTF8.GetBytes("device-secret"));
        // The secret is base64 and its decoded bytes are the HMAC key; Sign makes its own nonce,
        // so the expected value is rebuilt from signed.Nonce, and the timestamp is Unix seconds.
        var signed = RequestSigner.Sign("dev1", secret, "post", "/api/x?a=1", body, DateTimeOffset.FromUnixTimeSeconds(1700000000));
        Assert.Equal(("dev1", "1700000000"), (signed.DeviceId, signed.Timestamp));
        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes("device-secret"),
            Encoding.UTF8.GetBytes(RequestSigner.BuildCanonicalString("POST", "/api/x?a=1", "1700000000", signed.Nonce, body)));
        Assert.Equal(Convert.ToBase64String(expected), signed.Signature);
    }

    [Fact]
    public void TheUpdatePageShowsPercentSizeSpeedAndTimeLeft()
    {
        using var rig = new Rig();
        var phone = rig.Start();
        var labels = phone.Ui.Invoke(() =>
        {
            var page = new UpdatePage("1.0.1");
            var texts = () => string.Join("|", ((Layout)page.Content).Children.OfType<Label>().Select(l => l.Text));
            // 3 MiB read of 4 MiB at 1 MiB a second gives 75%, "3.0 / 4.0 MB", "1.0 MB/s" and 1
            // MiB left, matching one second left.
            page.Report(new UpdateService.Progress(3 * 1048576, 4 * 1048576, 1048576));
            var known = texts();
            // Without a total, the size label shows only the bytes read, while the expected text
            // keeps the percent and time-left labels at their earlier values.
            page.Report(new UpdateService.Progress(5 * 1048576, null, 512 * 1024));
            return (known, unknown: texts());
        });
        Assert.Contains("|75%|3.0 / 4.0 MB|1.0 MB/s|1 چرکە ماوە|", labels.known);
        Assert.Contains("|75%|5.0 MB|512 KB/s|1 چرکە ماوە|", labels.unknown);
    }
}
