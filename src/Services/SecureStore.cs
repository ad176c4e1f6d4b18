/*
 * Stores the device identity and the current registration id in MAUI SecureStorage under four
 * fixed keys. SaveIdentityAsync writes the installation id, device id and secret together.
 * ClearIdentity removes all four keys, including the registration id, which can also be saved or
 * cleared on its own. HasIdentityAsync counts the device as set up only when both the device id
 * and the secret are non-empty; the installation id is not checked.
 */
namespace TaxiDriverApp.Services;

/// <summary>
/// Device identity kept in OS-encrypted storage (SecureStorage).
/// </summary>
public sealed class SecureStore
{
    private const string KeyInstallationId = "installation_id";
    private const string KeyDeviceId = "device_id";
    private const string KeyDeviceSecret = "device_secret";
    private const string KeyRegistrationId = "registration_id";

    /// <summary>
    /// Each getter yields null when its key was never stored or has been removed.
    /// </summary>
    public async Task<string?> GetInstallationIdAsync() =>
        await SecureStorage.Default.GetAsync(KeyInstallationId);

    public async Task<string?> GetDeviceIdAsync() =>
        await SecureStorage.Default.GetAsync(KeyDeviceId);

    public async Task<string?> GetDeviceSecretAsync() =>
        await SecureStorage.Default.GetAsync(KeyDeviceSecret);

    public async Task<string?> GetRegistrationIdAsync() =>
        await SecureStorage.Default.GetAsync(KeyRegistrationId);

    public async Task SaveIdentityAsync(string installationId, string deviceId, string deviceSecret)
    {
        // The writes run one after another. If a later write throws, the earlier values stay
        // stored, and HasIdentityAsync reports false while the secret is still missing.
        await SecureStorage.Default.SetAsync(KeyInstallationId, installationId);
        await SecureStorage.Default.SetAsync(KeyDeviceId, deviceId);
        await SecureStorage.Default.SetAsync(KeyDeviceSecret, deviceSecret);
    }

    public Task SaveRegistrationIdAsync(string registrationId) =>
        SecureStorage.Default.SetAsync(KeyRegistrationId, registrationId);

    /// <summary>
    /// Removes only the registration key, so the identity stays in place and the device still
    /// counts as set up.
    /// </summary>
    public void ClearRegistrationId() =>
        SecureStorage.Default.Remove(KeyRegistrationId);

    public void ClearIdentity()
    {
        SecureStorage.Default.Remove(KeyInstallationId);
        SecureStorage.Default.Remove(KeyDeviceId);
        SecureStorage.Default.Remove(KeyDeviceSecret);
        SecureStorage.Default.Remove(KeyRegistrationId);
    }

    public async Task<bool> HasIdentityAsync() =>
        !string.IsNullOrEmpty(await GetDeviceIdAsync())
        && !string.IsNullOrEmpty(await GetDeviceSecretAsync());
}
