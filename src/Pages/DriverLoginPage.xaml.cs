/*
 * Lets a driver sign in by holding an NFC card to the phone. When the page appears, it subscribes
 * to the reader's tag event and checks whether the adapter is available. If NFC is off or missing,
 * it shows a settings button or an error instead of listening; otherwise it listens and animates a
 * pulsing ring. A detected UID is sent to the card login API: success stores the driver in
 * DriverSession.Current and navigates to the driver info route, while failure shows the status and
 * error. Everything is undone when the page disappears.
 */
using System;
using System.Threading;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using TaxiDriverApp.Services;

namespace TaxiDriverApp.Pages;

public partial class DriverLoginPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly INfcReader _nfc;
    /// <summary>
    /// Makes OnTagDetected ignore further taps while a login request is in flight; it is changed
    /// only through SetBusy.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Cancels the running pulse loop; it is null when no loop has been started or after StopPulse.
    /// </summary>
    private CancellationTokenSource? _pulse;

    public DriverLoginPage(ApiClient api, INfcReader nfc)
    {
        InitializeComponent();

        _api = api;
        _nfc = nfc;

        TitleText.Text = "چوونەژوورەوە بە کارت";
        HintText.Text = "کارتەکەت بخە پشت مۆبایلەکە بۆ بینینی زانیارییەکانت";
        SettingsButton.Text = "کردنەوەی ڕێکخستنەکان";
        BackButton.Text = "گەڕانەوە";
    }

    // ------------------------------------------------------------------ lifecycle --

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Each appearance adds one handler, so the matching removal in OnDisappearing keeps
        // repeated visits from running the login several times per tap.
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

    // ---------------------------------------------------------------- scanning --

    /// <summary>
    /// Checks the adapter and starts listening. If the hardware is missing or
    /// switched off, we say so instead of pretending we are ready to read.
    /// </summary>
    private void StartScanning()
    {
        ErrorText.IsVisible = false;
        SettingsButton.IsVisible = false;

        NfcAvailability availability = _nfc.GetAvailability();
        NfcStateLabel.Text = availability switch
        {
            NfcAvailability.Ready => "NFC: ON",
            NfcAvailability.Disabled => "NFC: OFF",
            _ => "NFC: NOT SUPPORTED",
        };
        LastEventLabel.Text = "waiting for a card...";

        // Listening is not started in this state, so no tag events arrive until StartScanning runs
        // again.
        if (availability == NfcAvailability.Disabled)
        {
            HintText.Text = "NFC کوژاوەتەوە. تکایە لە ڕێکخستنەکان بیکەرەوە.";
            SettingsButton.IsVisible = true;
            StopPulse();
            return;
        }

        if (availability == NfcAvailability.NotSupported)
        {
            HintText.Text = "ئەم مۆبایلە NFC ی نییە. پەیوەندی بە نووسینگەوە بکە.";
            ShowError("ئەم مۆبایلە NFC ی نییە. پەیوەندی بە نووسینگەوە بکە.");
            StopPulse();
            return;
        }

        HintText.Text = "کارتەکەت بخە پشت مۆبایلەکە بۆ بینینی زانیارییەکانت";
        _nfc.StartListening();
        StartPulse();
    }

    /// <summary>
    /// A card was read. We send its UID to the server for the driver lookup.
    /// </summary>
    private async void OnTagDetected(object? sender, string uidHex)
    {
        if (_busy)
        {
            return;
        }

        SetBusy(true);
        // Two hex characters make one byte, so "04A1B2C3" is reported as 4 bytes.
        LastEventLabel.Text = $"card read ({uidHex.Length / 2} bytes) - checking...";
        try
        {
            HapticFeedback.Default.Perform(HapticFeedbackType.Click);
        }
        catch
        {
            // vibration is not essential, carry on
        }

        ApiResult<TaxiDriverInfoResponse> result = await _api.CardLoginAsync(uidHex);

        // Busy is cleared first so the driver can tap again to retry.
        if (!result.IsSuccess || result.Value is null)
        {
            SetBusy(false);
            // A status of 0 is treated as the server not being reached at all.
            LastEventLabel.Text = result.Status == 0
                ? "card read, but the server could not be reached"
                : $"card read, server replied {result.Status} ({result.Error?.Code})";
            // Only the "not_registered" code gets the fixed local text; any other failure shows
            // the message from the result.
            string cardText = result.Error?.Code == "not_registered"
                ? "ئەم کارتە وەک تاکسی تۆمارنەکراوە."
                : result.Message;
            ShowError(cardText);
            return;
        }

        // The session is set before navigating so the driver info page can read it, and scanning
        // stops so a later tap does not start a second login.
        DriverSession.Current = result.Value;
        _nfc.StopListening();
        StopPulse();
        SetBusy(false);
        await Routes.GoAsync("//driverinfo");
    }

    // --------------------------------------------------------------- UI state --

    private async void StartPulse()
    {
        // Cancels any earlier loop first, so two loops never drive the ring at once.
        StopPulse();
        _pulse = new CancellationTokenSource();
        // The token is captured locally so this loop keeps checking its own source after _pulse is
        // replaced or cleared.
        var token = _pulse.Token;

        while (!token.IsCancellationRequested)
        {
            await PulseRing.ScaleTo(1.15, 900, Easing.SinInOut);
            // Checked between the two halves so a cancelled loop does not start the shrink step.
            if (token.IsCancellationRequested)
            {
                break;
            }

            await PulseRing.ScaleTo(1.0, 900, Easing.SinInOut);
        }
    }

    private void StopPulse()
    {
        _pulse?.Cancel();
        _pulse = null;
        // The running step is cancelled and the scale reset, because a cancelled loop may stop
        // with the ring enlarged.
        PulseRing.CancelAnimations();
        PulseRing.Scale = 1.0;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        Busy.IsRunning = busy;
        Busy.IsVisible = busy;
        // Clearing busy always restores the default hint, replacing any text StartScanning set.
        HintText.Text = busy ? "تکایە چاوەڕێ بکە..." : "کارتەکەت بخە پشت مۆبایلەکە بۆ بینینی زانیارییەکانت";
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }

    // --------------------------------------------------------------- buttons --

    private void OnOpenSettingsClicked(object? sender, EventArgs e)
    {
        _nfc.OpenNfcSettings();
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        await Routes.GoAsync("//car");
    }

    protected override bool OnBackButtonPressed()
    {
        // The override is synchronous, so navigation is queued on the main thread, and returning
        // true stops the default back handling.
        MainThread.BeginInvokeOnMainThread(async () => await Routes.GoAsync("//car"));
        return true;
    }
}
