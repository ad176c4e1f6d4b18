using TaxiDriverApp.Services;

namespace TaxiDriverApp.Pages;

/// <summary>
/// First screen. Ensures the phone has an identity, then decides where the driver
/// goes: the status page, or back into the registration flow.
/// </summary>
public partial class StartupPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly SecureStore _store;
    private readonly UpdateService _updates;

    public StartupPage(ApiClient api, SecureStore store, UpdateService updates)
    {
        InitializeComponent();
        _api = api;
        _store = store;
        _updates = updates;

        TitleText.Text = "Contoso Fuel Authority";
        StatusText.Text = "ئامادەکردنی بەرنامە...";
        RetryButton.Text = "دووبارە هەوڵبدەرەوە";
    }

    /// <summary>
    /// Set while a start runs from OnAppearing; closing the update screen makes this page appear
    /// again, and that must not start a second check, download and install.
    /// </summary>
    private bool _starting;

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_starting)
        {
            return;
        }

        _starting = true;
        try
        {
            await StartAsync();
        }
        finally
        {
            _starting = false;
        }
    }

    /// <summary>
    /// Asks the server whether a newer APK exists before routing the driver. If one
    /// does, a modal screen opens, the file downloads behind it, and the system
    /// installer takes over.
    /// </summary>
    private async Task TryUpdateAsync()
    {
        var available = await _updates.CheckAsync();
        if (!available.HasValue)
        {
            return;
        }

        var page = new UpdatePage(available.Value.Version);
        await Navigation.PushModalAsync(page, false);

        // The progress callback can fire off the UI thread, so each report is marshalled to the
        // main thread before it touches the page.
        var path = await _updates.DownloadAsync(available.Value.ApkUrl, p =>
            MainThread.BeginInvokeOnMainThread(() => page.Report(p)));

        await Navigation.PopModalAsync(false);

        // A null path means the download produced no file; startup then goes on with the installed
        // version.
        if (path is not null)
        {
            UpdateService.LaunchInstaller(path);
        }
    }

    private async Task StartAsync()
    {
        SetBusy(true, "ئامادەکردنی بەرنامە...");

        await TryUpdateAsync();

        // Update check runs before registration and is awaited, so routing waits until any update
        // download finishes and its modal closes.
        if (!await _api.EnsureRegisteredAsync())
        {
            SetBusy(false, "پەیوەندی ئینتەرنێت نییە.");
            return;
        }

        var result = await _api.GetStatusAsync();

        // Status 204 is checked before IsSuccess, so an empty reply means "no registration yet"
        // rather than an error.
        if (result.Status == 204)
        {
            // No registration on this phone yet — start the flow.
            await Routes.GoAsync("//car");
            return;
        }

        if (!result.IsSuccess || result.Value is null)
        {
            if (result.Error?.Code == "unknown_device")
            {
                // The server no longer knows this phone; drop the identity.
                _store.ClearIdentity();
                SetBusy(false, "دووبارە هەوڵبدەرەوە");
                return;
            }

            if (result.Error?.Code == "device_blocked")
            {
                SetBusy(false, "ئەم مۆبایلە ڕێگەی پێنەدراوە. پەیوەندی بە نووسینگەوە بکە.");
                // Comes after SetBusy, which always shows the retry button, so a blocked phone is
                // left without a way to retry.
                RetryButton.IsVisible = false;
                return;
            }

            SetBusy(false, result.Message);
            return;
        }

        var reg = result.Value;
        // The registration id is saved and app state is filled in before navigating, so the next
        // page can read them.
        await _store.SaveRegistrationIdAsync(reg.RegistrationId);
        AppState.Current.Apply(reg);

        await Routes.GoAsync(NextRouteFor(reg));
    }

    private static string NextRouteFor(RegistrationStatusResponse reg)
    {
        // Anything past the draft stage is shown on the status page.
        // A draft goes back to wherever it stopped.
        if (reg.Status != "Draft")
        {
            return "//status";
        }

        if (!reg.CarVerified)
        {
            return "//car";
        }

        if (!reg.RfidVerified)
        {
            return "//card";
        }

        if (string.IsNullOrWhiteSpace(reg.ChassisNumber))
        {
            return "//details";
        }

        // The phone step applies only when the server asks for an OTP.
        if (reg.OtpRequired && !reg.PhoneVerified)
        {
            return "//otp";
        }

        return "//documents";
    }

    private void SetBusy(bool busy, string message)
    {
        Busy.IsRunning = busy;
        Busy.IsVisible = busy;
        StatusText.Text = message;
        RetryButton.IsVisible = !busy;
    }

    /// <summary>
    /// async void is required by the event signature; StartAsync reports its own failures on
    /// screen.
    /// </summary>
    private async void OnRetryClicked(object sender, EventArgs e) => await StartAsync();
}
