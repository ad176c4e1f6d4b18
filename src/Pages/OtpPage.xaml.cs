/*
 * Runs the phone-verification step of registration. On appearing, it asks the API to send a
 * one-time code for the registration id in AppState, then takes the typed code and verifies it,
 * moving to the documents route on success. A one-second dispatcher timer counts `_resendIn` down
 * and keeps the resend button disabled until it reaches zero. `_busy`, set through SetBusy, blocks
 * verify and resend while a request runs. A missing registration id sends the user to startup, and
 * both back paths lead to details.
 */
using TaxiDriverApp.Controls;
using TaxiDriverApp.Services;
using Microsoft.Maui.Controls;

namespace TaxiDriverApp.Pages;

public partial class OtpPage : ContentPage
{
    private readonly ApiClient _api;
    private bool _busy;
    private bool _codeSent;
    /// <summary>
    /// Seconds left before a resend is allowed; zero or less means the button is enabled. It keeps
    /// its value after the page is left so OnAppearing can resume the countdown.
    /// </summary>
    private int _resendIn;
    private Microsoft.Maui.Dispatching.IDispatcherTimer? _timer;

    public OtpPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        HeaderHost.Content = new StepHeader(4, "پشتڕاستکردنەوەی ژمارە", null);
        SentToLabel.Text = "کۆدێک نێردرا بۆ";
        CodeLabel.Text = "کۆدی پشتڕاستکردنەوە";
        VerifyButton.Text = "دواتر";
        BackButton.Text = "گەڕانەوە";
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        PhoneHintLabel.Text = AppState.Current.PhoneHint ?? "";
        // _codeSent keeps a return to this page from requesting a second code. It is only cleared
        // by a successful resend request. A countdown stopped on leaving goes on from where it was.
        if (!_codeSent)
        {
            await SendCodeAsync();
        }
        else if (_resendIn > 0)
        {
            StartResendCountdown(_resendIn);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        StopTimer();
    }

    private async Task SendCodeAsync()
    {
        var registrationId = AppState.Current.RegistrationId;
        if (string.IsNullOrEmpty(registrationId))
        {
            await Routes.GoAsync("//startup");
            return;
        }

        SetBusy(true);
        var result = await _api.SendOtpAsync(registrationId);
        SetBusy(false);

        if (!result.IsSuccess)
        {
            // A rate-limit error shows the server's wait, or 60 seconds if none is given; any
            // other failure shows the API message. The countdown starts in both cases, and
            // `_codeSent` stays false, so coming back to the page requests a code again.
            ShowError(result.Error?.Code == "otp_rate_limited"
                ? $"ناردنەوە دوای {result.Error.RetryAfterSeconds ?? 60} چرکە"
                : result.Message);
            StartResendCountdown(result.Error?.RetryAfterSeconds ?? 60);
            return;
        }

        _codeSent = true;
        // A hint returned by the server takes precedence over the one already stored.
        PhoneHintLabel.Text = result.Value?.PhoneHint ?? AppState.Current.PhoneHint ?? "";
        StartResendCountdown(result.Value?.ResendAfterSeconds ?? 60);
    }

    private void OnCodeChanged(object? sender, TextChangedEventArgs e)
    {
        CodeError.IsVisible = false;
        CodeFrame.Stroke = (Color)Application.Current!.Resources["Border"];
        // A sixth character submits automatically, while a 4- or 5-digit code needs the button.
        // Any edit first clears the previous error styling.
        if ((e.NewTextValue?.Length ?? 0) == 6 && !_busy)
        {
            OnVerifyClicked(sender, EventArgs.Empty);
        }
    }

    private async void OnVerifyClicked(object? sender, EventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var code = CodeEntry.Text?.Trim() ?? "";
        // After trimming, only 4 to 6 ASCII digits pass, so "123" or "12a45" is rejected here
        // without an API call.
        if (code.Length is < 4 or > 6 || !code.All(char.IsAsciiDigit))
        {
            ShowError("کۆدەکە هەڵەیە.");
            return;
        }

        var registrationId = AppState.Current.RegistrationId;
        if (string.IsNullOrEmpty(registrationId))
        {
            await Routes.GoAsync("//startup");
            return;
        }

        SetBusy(true);
        var result = await _api.VerifyOtpAsync(registrationId, code);
        SetBusy(false);

        if (!result.IsSuccess)
        {
            // Known error codes get specific messages; expired and missing codes share one that
            // asks for a new code.
            var message = result.Error?.Code switch
            {
                "code_incorrect" => "کۆدەکە هەڵەیە.",
                "code_expired" or "no_active_code" => "کۆدەکە بەسەرچووە. کۆدێکی نوێ بخوازە.",
                _ => result.Message,
            };
            ShowError(message);
            return;
        }

        AppState.Current.PhoneVerified = true;
        StopTimer();
        await Routes.GoAsync("//documents");
    }

    private async void OnResendClicked(object? sender, EventArgs e)
    {
        if (_resendIn > 0 || _busy)
        {
            return;
        }

        // SendCodeAsync sets `_codeSent` again only on success. A failed resend therefore leaves
        // it false, and the next OnAppearing requests a code.
        _codeSent = false;
        // Clearing the text fires OnCodeChanged, which hides any error; length zero does not
        // trigger verification.
        CodeEntry.Text = "";
        await SendCodeAsync();
    }

    private void StartResendCountdown(int seconds)
    {
        // Stopping first keeps two timers from decrementing the same counter.
        StopTimer();
        // A zero or negative wait becomes 1, so one tick still runs and StopTimer then enables the
        // button.
        _resendIn = Math.Max(seconds, 1);
        UpdateResendLabel();

        _timer = Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        // The timer comes from the page's Dispatcher, so the handler updates controls directly.
        _timer.Tick += (_, _) =>
        {
            _resendIn--;
            UpdateResendLabel();
            if (_resendIn <= 0)
            {
                StopTimer();
            }
        };
        _timer.Start();
    }

    private void UpdateResendLabel()
    {
        if (_resendIn > 0)
        {
            ResendButton.Text = $"ناردنەوە دوای {_resendIn} چرکە";
            ResendButton.TextColor = (Color)Application.Current!.Resources["MutedText"];
            ResendButton.IsEnabled = false;
        }
        else
        {
            ResendButton.Text = "ناردنەوەی کۆد";
            ResendButton.TextColor = (Color)Application.Current!.Resources["Accent"];
            ResendButton.IsEnabled = true;
        }
    }

    private void StopTimer()
    {
        _timer?.Stop();
        _timer = null;
        // When stopped mid-countdown, as on leaving the page, the button keeps its disabled
        // countdown text until the countdown resumes. It is refreshed once the count reaches zero.
        if (_resendIn > 0)
        {
            return;
        }
        UpdateResendLabel();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        VerifyButton.IsEnabled = !busy;
        VerifyButton.Text = busy ? "تکایە چاوەڕێ بکە..." : "دواتر";
        // The entry is disabled too, so no auto-submit can start while a request is in flight.
        CodeEntry.IsEnabled = !busy;
    }

    private void ShowError(string message)
    {
        CodeError.Text = message;
        CodeError.IsVisible = true;
        CodeFrame.Stroke = (Color)Application.Current!.Resources["Destructive"];
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        await Routes.GoAsync("//details");
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true cancels the default back navigation. The async route change is queued on
        // the main thread because this override must return synchronously.
        MainThread.BeginInvokeOnMainThread(async () =>
            await Routes.GoAsync("//details"));
        return true;
    }
}
