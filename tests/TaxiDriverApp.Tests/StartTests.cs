/*
 * Covers app startup against the server: device registration into secure storage, the no-internet
 * screen with retry, a device the server no longer knows, a blocked device, and a newer version
 * downloaded and handed to the installer. Stored reads the phone's secure-storage file directly
 * from Rig.Home.
 */
using System.Text.Json.Nodes;
using TaxiDriverApp.Services;

namespace TaxiDriverApp.Tests;

public class StartTests
{
    private static JsonObject Stored(Rig rig) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(rig.Home, "secure-storage.json")))!.AsObject();

    [Fact]
    public void NewPhoneRegistersAndReachesTheCarPage()
    {
        using var rig = new Rig();
        var phone = rig.Start();
        phone.At("//car");
        Assert.True(Stored(rig).ContainsKey("device_id"));
        // The server's version is the app's own: no update is offered.
        Assert.DoesNotContain(phone.Log, line => line.Contains("installer"));
    }

    [Fact]
    public void ServerDownShowsNoInternetAndRetry()
    {
        using var rig = new Rig();
        rig.StopServer();
        var screen = rig.Start().WaitFor(Strings.NoInternet);
        Assert.Contains("[button RetryButton:", screen);
    }

    [Fact]
    public void UnknownDeviceClearsTheIdentity()
    {
        using var rig = new Rig();
        rig.Start().At("//car");
        // A new server forgets the device, so the next start clears device_id and offers retry,
        // which registers the device again.
        rig.StartServer();
        var phone = rig.Start();
        phone.WaitFor("[button RetryButton:");
        Assert.False(Stored(rig).ContainsKey("device_id"));
        phone.Do("tap RetryButton");
        phone.At("//car");
    }

    [Fact]
    public void BlockedDeviceGetsNoRetry()
    {
        using var rig = new Rig();
        rig.Start().At("//car");
        // Blocks the device by the id the phone stored on its first start; the blocked text then
        // appears without a retry button.
        rig.Post($"/office/devices/{(string)Stored(rig)["device_id"]!}/block");
        var screen = rig.Start().WaitFor(Strings.BlockedDevice);
        Assert.DoesNotContain("RetryButton", screen);
    }

    [Fact]
    public void NewerVersionIsDownloadedAndHandedToTheInstaller()
    {
        using var rig = new Rig("--UpdateVersion=9.0.0", "--ApkSize=300000");
        var phone = rig.Start();
        phone.At("//car");
        // Closing the update screen lets the start page appear again; that must not start a
        // second download and install.
        phone.Run("wait 1");
        // Exactly one installer call is logged, carrying the file name, the size set on the server
        // and the Android package MIME type, and the route is back on the car page.
        var installer = Assert.Single(phone.Log, line => line.Contains("installer"));
        Assert.Contains("TaxiDriver.apk (300000 bytes, application/vnd.android.package-archive)", installer);
        Assert.Equal("//car", phone.Route);
    }
}
