/*
 * Runs the fuel card scan step: on appearing it subscribes to the reader's tag event and checks
 * NFC availability, then shows a settings prompt or an error, or starts listening and loops a hint
 * animation. A detected tag UID is sent to the API along with the stored registration id. A
 * failure shows a message chosen by error code. On success it saves the holder name and verified
 * flag in shared app state, stops listening, pauses, then opens the details route. Leaving the
 * page undoes all of this, so each visit starts a fresh scan.
 */
using Microsoft.Maui.Devices;
using TaxiDriverApp.Services;

namespace TaxiDriverApp.Pages;

public partial class NfcScanPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly INfcReader _nfc;
    /// <summary>
    /// Set during a request and the pause after success, so repeated tag events from one card don't
    /// send more requests.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Null when no animation loop runs; StartPulse replaces it and StopPulse cancels and clears
    /// it.
    /// </summary>
    private CancellationTokenSource? _pulse;

    public NfcScanPage(ApiClient api, INfcReader nfc)
    {
        InitializeComponent();
        _api = api;
        _nfc = nfc;
        HeaderHost.Content = new Controls.StepHeader(2, "کارتی سووتەمەنی");
        InstructionText.Text = "کارتەکە بخە پشت مۆبایلەکە";
        SettingsButton.Text = "کردنەوەی ڕێکخستنەکان";
        BackButton.Text = "گەڕانەوە";
        ResultTitle.Text = "کارت پەسەندکرا";
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Removed again in OnDisappearing, so the handler is attached only while the page is
        // shown.
        _nfc.TagDetected += OnTagDetected;
        StartScanning();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _nfc.TagDetected -= OnTagDetected;
        _nfc.StopListening();
        StopPulse();
    }

    private void StartScanning()
    {
        ErrorText.IsVisible = false;
        ResultCard.IsVisible = false;
        SettingsButton.IsVisible = false;

        // Disabled shows the settings button, NotSupported shows an error, and any other value
        // starts listening.
        var availability = _nfc.GetAvailability();
        if (availability == NfcAvailability.Disabled)
        {
            InstructionText.Text = "NFC کوژاوەتەوە. تکایە لە ڕێکخستنەکان بیکەرەوە.";
            SettingsButton.IsVisible = true;
            StopPulse();
            return;
        }

        if (availability == NfcAvailability.NotSupported)
        {
            InstructionText.Text = "ئەم مۆبایلە NFC ی نییە. پەیوەندی بە نووسینگەوە بکە.";
            ShowError("ئەم مۆبایلە NFC ی نییە. پەیوەندی بە نووسینگەوە بکە.");
            StopPulse();
            return;
        }

        InstructionText.Text = "کارتەکە بخە پشت مۆبایلەکە";
        _nfc.StartListening();
        StartPulse();
    }

    private async void OnTagDetected(object? sender, string uidHex)
    {
        if (_busy) return;
        var registrationId = AppState.Current.RegistrationId;
        // Without a registration id no request can be made, so the flow returns to startup.
        if (string.IsNullOrEmpty(registrationId))
        {
            await Routes.GoAsync("//startup");
            return;
        }

        SetBusy(true);
        // A haptic failure is swallowed so verification still goes ahead.
        try { HapticFeedback.Default.Perform(HapticFeedbackType.Click); } catch { }

        var result = await _api.VerifyRfidAsync(registrationId, uidHex);

        if (!result.IsSuccess || result.Value is null)
        {
            // Busy is cleared first so the next card tap can retry, since listening is still
            // active.
            SetBusy(false);
            // Two known codes get their own text; any other or missing code uses the result's own
            // message.
            var msg = result.Error?.Code switch
            {
                "card_not_found" => "ئەم کارتە لە سیستەمدا نییە.",
                "card_already_used" => "ئەم کارتە پێشتر بۆ ئۆتۆمبێلێکی تر تۆمارکراوە.",
                _ => result.Message,
            };
            ShowError(msg);
            return;
        }

        // Written before navigating so the details step can read the holder name and verified
        // flag.
        AppState.Current.CardHolderName = result.Value.CardHolderName;
        AppState.Current.RfidVerified = true;
        ResultName.Text = result.Value.CardHolderName ?? "";
        ResultCard.IsVisible = true;
        ErrorText.IsVisible = false;

        _nfc.StopListening();
        StopPulse();
        // The success card stays visible for 1.2 s, and busy stays set so another tag can't start
        // a second request.
        await Task.Delay(1200);
        SetBusy(false);
        await Routes.GoAsync("//details");
    }

    private async void StartPulse()
    {
        StopPulse();
        // The token is kept locally, so the loop still stops at its next check after StopPulse
        // nulls the field.
        _pulse = new CancellationTokenSource();
        var token = _pulse.Token;

        // Each cycle moves in (1100 ms), starts two ripples 220 ms apart, waits 700 ms, moves out
        // (650 ms) and rests 350 ms.
        while (!token.IsCancellationRequested)
        {
            await Task.WhenAll(
                MovingCard.TranslateTo(6, 6, 1100, Easing.CubicOut),
                MovingHand.TranslateTo(60, 50, 1100, Easing.CubicOut),
                MovingCard.RotateTo(0, 1100, Easing.CubicOut),
                MovingHand.RotateTo(0, 1100, Easing.CubicOut));

            if (token.IsCancellationRequested) break;

            NfcSpot.FadeTo(0.95, 200);
            _ = RippleAsync(Wave1, token);
            await Task.Delay(220);
            _ = RippleAsync(Wave2, token);

            await Task.Delay(700);
            if (token.IsCancellationRequested) break;

            NfcSpot.FadeTo(0.25, 250);

            await Task.WhenAll(
                MovingCard.TranslateTo(96, 52, 650, Easing.CubicIn),
                MovingHand.TranslateTo(150, 96, 650, Easing.CubicIn),
                MovingCard.RotateTo(-14, 650, Easing.CubicIn),
                MovingHand.RotateTo(-14, 650, Easing.CubicIn));
            if (token.IsCancellationRequested) break;

            await Task.Delay(350);
        }
    }

    private static async Task RippleAsync(VisualElement wave, CancellationToken token)
    {
        if (token.IsCancellationRequested) return;
        wave.Scale = 0.5;
        wave.Opacity = 0.8;
        await Task.WhenAll(
            wave.ScaleTo(2.1, 900, Easing.CubicOut),
            wave.FadeTo(0, 900, Easing.CubicOut));
    }

    private void StopPulse()
    {
        _pulse?.Cancel();
        _pulse = null;
        // Running moves and fades are cancelled too, or they would end away from the resting pose.
        MovingCard.CancelAnimations(); MovingHand.CancelAnimations(); NfcSpot.CancelAnimations();
        Wave1.CancelAnimations(); Wave2.CancelAnimations();
        // These match the outward pose at the end of a cycle, so a stopped animation rests where
        // the next loop starts.
        MovingCard.TranslationX = 96; MovingCard.TranslationY = 52; MovingCard.Rotation = -14;
        MovingHand.TranslationX = 150; MovingHand.TranslationY = 96; MovingHand.Rotation = -14;
        NfcSpot.Opacity = 0.25;
        Wave1.Opacity = 0;
        Wave2.Opacity = 0;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        Busy.IsRunning = busy;
        Busy.IsVisible = busy;
        InstructionText.Text = busy ? "تکایە چاوەڕێ بکە..." : "کارتەکە بخە پشت مۆبایلەکە";
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }

    private void OnOpenSettingsClicked(object? sender, EventArgs e) => _nfc.OpenNfcSettings();
    private async void OnBackClicked(object? sender, EventArgs e) =>
        await Routes.GoAsync("//car");
    protected override bool OnBackButtonPressed()
    {
        // Returning true blocks the default back action; navigation is posted to the main thread
        // because this override can't await.
        MainThread.BeginInvokeOnMainThread(async () => await Routes.GoAsync("//car"));
        return true;
    }
}
