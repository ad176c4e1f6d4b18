using System.Diagnostics;

namespace TaxiDriverApp.Services;

/// <summary>
/// Checks the update server for a newer APK, downloads it into the cache folder and hands it to
/// the OS installer. Any failure means "no update", so startup always goes on.
/// </summary>
public sealed class UpdateService
{
    /// <summary>TotalBytes is null when the server sends no length.</summary>
    public sealed record Progress(long BytesRead, long? TotalBytes, double BytesPerSecond);

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(AppConfig.HttpTimeoutSeconds) };

    /// <summary>The newer version and the APK's address, or null when there is none.</summary>
    public async Task<(string Version, string ApkUrl)?> CheckAsync()
    {
        try
        {
            var latest = (await _http.GetStringAsync(Url(AppConfig.UpdateVersionUrl))).Trim();
            return Version.Parse(latest) > Version.Parse(AppConfig.AppVersion)
                ? (latest, Url(AppConfig.UpdateApkUrl))
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The path of the downloaded APK, or null when the download failed.</summary>
    public async Task<string?> DownloadAsync(string url, Action<Progress> report)
    {
        try
        {
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            var path = Path.Combine(FileSystem.CacheDirectory, Path.GetFileName(new Uri(url).AbsolutePath));

            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            var clock = Stopwatch.StartNew();
            long read = 0;
            int n;
            while ((n = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, n));
                read += n;
                report(new Progress(read, total, read / Math.Max(clock.Elapsed.TotalSeconds, 0.001)));
            }

            return path;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void LaunchInstaller(string path) =>
        _ = Launcher.Default.OpenAsync(new OpenFileRequest
        {
            File = new ReadOnlyFile(path, "application/vnd.android.package-archive"),
        });

    /// <summary>TAXI_UPDATE_URL points the update files at another host, such as the stand-in on
    /// this machine; the file names stay.</summary>
    private static string Url(string url) =>
        Environment.GetEnvironmentVariable("TAXI_UPDATE_URL") is { Length: > 0 } host
            ? host.TrimEnd('/') + new Uri(url).AbsolutePath
            : url;
}
