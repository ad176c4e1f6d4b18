/*
 * Holds fixed settings for the app's services: server and update endpoints, an HTTP timeout in
 * seconds, base64 hash pins, and the running app version.
 */
namespace TaxiDriverApp.Services;

public static class AppConfig
{
    public const string BaseUrl = "https://203.0.113.10:5443";
    public const string ApiKey = "<API_KEY>";
    public const string UpdateVersionUrl = "https://updates.example/versionTaxi.txt";
    public const string UpdateApkUrl = "https://updates.example/TaxiDriver.apk";
    public const int HttpTimeoutSeconds = 30;

    /// <summary>
    /// Read from MAUI AppInfo on every access instead of being stored.
    /// </summary>
    public static string AppVersion =>
        Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString;

    public static readonly string[] PinnedSpkiSha256 =
    {
        "9JK5t/IUUreL019m8RGicOgVL4/ZgmwW33OewQ0Csv8=",
    };
}
