// Stand-in for the phone's camera and for the two things a platform gives it that the plain
// net10.0 build of MAUI only throws for: the camera permission (granted, as by the driver) and
// the reading of a captured photo's file.
using System.Reflection;
using HarmonyLib;

namespace PhoneHost;

/// <summary>Takes the picture the person has put in front of it (the <c>photo</c> command).</summary>
public sealed class PhoneCamera(string cache, Action<string> say) : IMediaPicker
{
    private string? _picture;

    static PhoneCamera()
    {
        var harmony = new Harmony("PhoneHost.Camera");
        var permission = typeof(Permissions.BasePlatformPermission);
        var granted = new HarmonyMethod(typeof(PhoneCamera), nameof(Granted));
        harmony.Patch(permission.GetMethod(nameof(Permissions.BasePlatformPermission.CheckStatusAsync)), granted);
        harmony.Patch(permission.GetMethod(nameof(Permissions.BasePlatformPermission.RequestAsync)), granted);
        harmony.Patch(typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic),
            new HarmonyMethod(typeof(PhoneCamera), nameof(OpenFile)));
    }

    private static bool Granted(ref Task<PermissionStatus> __result)
    {
        __result = Task.FromResult(PermissionStatus.Granted);
        return false;
    }

    private static bool OpenFile(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }

    /// <summary>The picture stays in front of the camera until another takes its place.</summary>
    public void Show(string file)
    {
        if (File.Exists(file))
            _picture = Path.GetFullPath(file);
        else
            say($"photo: no file {file}");
    }

    public bool IsCaptureSupported => true;

    /// <summary>A copy in the cache folder, as a camera app saves it: the app deletes it after the
    /// upload. Nothing in front of the camera is taken as the driver backing out.</summary>
    public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null)
    {
        if (_picture is null)
            return Task.FromResult<FileResult?>(null);
        var copy = Path.Combine(cache, $"photo-{Guid.NewGuid():N}{Path.GetExtension(_picture)}");
        File.Copy(_picture, copy);
        return Task.FromResult<FileResult?>(new FileResult(copy));
    }

    public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => throw new FeatureNotSupportedException();
    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) => throw new FeatureNotSupportedException();
    public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => throw new FeatureNotSupportedException();
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => throw new FeatureNotSupportedException();
    public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => throw new FeatureNotSupportedException();
}
