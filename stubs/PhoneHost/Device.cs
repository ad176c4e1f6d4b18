// Stand-ins for what the phone's OS gives the app: secure storage, app info, files,
// installer, haptics, NFC, and the platform handlers that join MAUI's elements to the screen.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Handlers;
using TaxiDriverApp.Services;

namespace PhoneHost;

public static class Device
{
    /// <summary>Hands the stand-ins to MAUI Essentials through the setters a platform uses; gives
    /// back the camera, for the person's <c>photo</c> command.</summary>
    public static PhoneCamera Install(string home, Action<string> say)
    {
        var camera = new PhoneCamera(Path.Combine(home, "cache"), say);
        Directory.CreateDirectory(Path.Combine(home, "cache"));
        Set(typeof(SecureStorage), "SetDefault", new FileSecureStorage(Path.Combine(home, "secure-storage.json")));
        Set(typeof(AppInfo), "SetCurrent", new PhoneAppInfo());
        Set(typeof(FileSystem), "SetCurrent", new PhoneFileSystem(home));
        Set(typeof(MediaPicker), "SetDefault", camera);
        Set(typeof(Launcher), "SetDefault", new Installer(say));
        Set(typeof(HapticFeedback), "SetDefault", new NoHaptics());
        return camera;
    }

    private static void Set(Type type, string setter, object value) =>
        type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [value]);

    /// <summary>Kept in a file, so the phone's identity survives a restart.</summary>
    private sealed class FileSecureStorage(string path) : ISecureStorage
    {
        private Dictionary<string, string> Load() =>
            File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))! : [];

        /// <summary>
        /// Values are written as plain JSON text, unlike MAUI's platform SecureStorage, which
        /// encrypts them.
        /// </summary>
        private void Save(Dictionary<string, string> values) => File.WriteAllText(path, JsonSerializer.Serialize(values));

        public Task<string?> GetAsync(string key)
        {
            lock (this)
                return Task.FromResult(Load().GetValueOrDefault(key));
        }

        public Task SetAsync(string key, string value)
        {
            lock (this)
            {
                var values = Load();
                values[key] = value;
                Save(values);
            }
            return Task.CompletedTask;
        }

        public bool Remove(string key)
        {
            lock (this)
            {
                var values = Load();
                var removed = values.Remove(key);
                Save(values);
                return removed;
            }
        }

        public void RemoveAll()
        {
            lock (this)
                Save([]);
        }
    }

    private sealed class PhoneAppInfo : IAppInfo
    {
        private static readonly Version AppVersion = typeof(TaxiDriverApp.App).Assembly.GetName().Version!;

        public string PackageName => "TaxiDriverApp";
        public string Name => Strings.AppName;
        public string VersionString => AppVersion.ToString(3);
        public Version Version => AppVersion;
        public string BuildString => AppVersion.Revision.ToString();
        /// <summary>
        /// Does nothing here, unlike MAUI, which opens the app's system settings page.
        /// </summary>
        public void ShowSettingsUI() { }
        /// <summary>
        /// Fixed to Light and, two lines below, to right-to-left, unlike MAUI, which reports the
        /// phone's own theme and layout direction.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.RightToLeft;
    }

    private sealed class PhoneFileSystem(string home) : IFileSystem
    {
        public string CacheDirectory => Path.Combine(home, "cache");
        public string AppDataDirectory => home;
        /// <summary>
        /// Nothing is packaged here: opening throws and the check gives false, unlike MAUI, which
        /// reads files bundled in the app.
        /// </summary>
        public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
    }

    /// <summary>Stands in for the package installer: says which file it was handed.</summary>
    private sealed class Installer(Action<string> say) : ILauncher
    {
        /// <summary>
        /// Every URI is reported as not openable, unlike MAUI's Launcher, which asks the OS.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(false);

        public Task<bool> OpenAsync(Uri uri) => Task.FromResult(false);

        public Task<bool> OpenAsync(OpenFileRequest request)
        {
            var file = request.File!;
            say($"installer opens {file.FullPath} ({new FileInfo(file.FullPath).Length} bytes, {file.ContentType})");
            return Task.FromResult(true);
        }

        public Task<bool> TryOpenAsync(Uri uri) => Task.FromResult(false);
    }

    private sealed class NoHaptics : IHapticFeedback
    {
        public bool IsSupported => false;
        public void Perform(HapticFeedbackType type) { }
    }
}

/// <summary>The phone's NFC reader: a card's UID typed by the person reaches the app only while it listens.</summary>
public sealed class PhoneNfc(Action<string> say) : INfcReader
{
    public NfcAvailability Availability { get; set; } = NfcAvailability.Ready;
    public bool Listening { get; private set; }
    public event EventHandler<string>? TagDetected;

    public NfcAvailability GetAvailability() => Availability;
    public void StartListening() => Listening = Availability == NfcAvailability.Ready;
    public void StopListening() => Listening = false;
    public void OpenNfcSettings() => say("NFC settings opened");

    public void Tap(string uidHex)
    {
        if (Listening)
            TagDetected?.Invoke(this, uidHex);
        else
            say("NFC is not listening: the card is not read");
    }
}

/// <summary>The least a platform handler gives: the MauiContext whose services the app built.</summary>
public sealed class PhoneHandler(IMauiContext context) : IViewHandler
{
    public IMauiContext? MauiContext { get; private set; } = context;
    public IElement? VirtualView { get; private set; }
    IView? IViewHandler.VirtualView => VirtualView as IView;
    public object? PlatformView => this;
    public object? ContainerView => null;
    public bool HasContainer { get; set; }

    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void Invoke(string command, object? args = null) { }
    public void DisconnectHandler() => VirtualView = null;
    public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
    public void PlatformArrange(Rect frame) { }
}
