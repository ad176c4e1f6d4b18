/*
 * Collects the chassis number, car sequence and mobile number for the registration whose id
 * AppState holds, checks them on the phone, then saves them through ApiClient.SaveDetailsAsync.
 * Editing any field clears every error mark through CarVerifyPage's shared helpers. While the save
 * runs, SetBusy locks the fields and button and _busy turns repeat submits away. On success the
 * reply goes into AppState before navigating, and both Back paths lead to the card route.
 */
using TaxiDriverApp.Services;

namespace TaxiDriverApp.Pages;

/// <summary>
/// Step 3: chassis number, car sequence and mobile number. The server answers whether the phone
/// number still needs an SMS code, which decides the next step.
/// </summary>
public partial class DetailsPage : ContentPage
{
    private readonly ApiClient _api;
    /// <summary>
    /// True only between the two SetBusy calls around the save, so a second submit during that
    /// await returns at once.
    /// </summary>
    private bool _busy;

    public DetailsPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;

        HeaderHost.Content = new Controls.StepHeader(3, "زانیاری زیاتر");
        ChassisLabel.Text = "ژ.لاشە(رقم الشاصي)";
        ChassisHelper.Text = "ژمارەی لاشە لەسەر دەفتەری ئۆتۆمبێل نووسراوە.";
        SequenceLabel.Text = "ژمارەی زنجیرەی ئۆتۆمبێل";
        PhoneLabel.Text = "ژمارەی مۆبایل";
        PhoneEntry.Placeholder = "07XX XXX XXXX";
        PhoneHelper.Text = "کۆدێک بۆ ئەم ژمارەیە دەنێردرێت.";
        SubmitButton.Text = "دواتر";
        BackButton.Text = "گەڕانەوە";
    }

    /// <summary>Any edit clears all errors, as on the car step.</summary>
    private void OnAnyTextChanged(object? sender, TextChangedEventArgs e)
    {
        CarVerifyPage.HideError(ChassisError, ChassisFrame);
        CarVerifyPage.HideError(SequenceError, SequenceFrame);
        CarVerifyPage.HideError(PhoneError, PhoneFrame);
        GeneralError.IsVisible = false;
    }

    private async void OnSubmitClicked(object? sender, EventArgs e)
    {
        // The Done key on the phone field calls this handler too.
        if (_busy) return;

        var chassis = ChassisEntry.Text?.Trim() ?? "";
        var sequence = SequenceEntry.Text?.Trim() ?? "";
        // Chassis and sequence are only trimmed, but the phone loses every space, so a spaced
        // entry like "0750 123 4567" becomes "07501234567".
        var phone = (PhoneEntry.Text ?? "").Replace(" ", "");

        // Every check runs, so all bad fields are marked at once, not just the first.
        var valid = true;
        if (chassis.Length == 0) { CarVerifyPage.ShowError(ChassisError, ChassisFrame, "ئەم خانەیە پێویستە."); valid = false; }
        else if (chassis.Length < 6) { CarVerifyPage.ShowError(ChassisError, ChassisFrame, "ژمارەی لاشە زۆر کورتە."); valid = false; }
        if (sequence.Length == 0) { CarVerifyPage.ShowError(SequenceError, SequenceFrame, "ئەم خانەیە پێویستە."); valid = false; }
        if (phone.Length == 0) { CarVerifyPage.ShowError(PhoneError, PhoneFrame, "ئەم خانەیە پێویستە."); valid = false; }
        else if (phone.Length != 11 || !phone.StartsWith("07") || !phone.All(char.IsAsciiDigit))
        {
            CarVerifyPage.ShowError(PhoneError, PhoneFrame, "ژمارەی مۆبایل دروست نییە.");
            valid = false;
        }
        if (!valid) return;

        var registrationId = AppState.Current.RegistrationId;
        // Without an id from the car step there is nothing to save against, so the flow restarts
        // at startup without calling the server.
        if (string.IsNullOrEmpty(registrationId))
        {
            await Routes.GoAsync("//startup");
            return;
        }

        SetBusy(true);
        // ApiClient turns no connection, a refused certificate or a timeout into a result with
        // status 0 rather than an exception, so SetBusy(false) is reached and the fields reopen
        // for corrections.
        var result = await _api.SaveDetailsAsync(registrationId, chassis, sequence, phone);
        SetBusy(false);

        // A success status with an empty or unreadable body also lands here; Error is then null
        // and status is not 0, so Message gives the generic error text.
        if (!result.IsSuccess || result.Value is null)
        {
            GeneralError.Text = result.Message;
            GeneralError.IsVisible = true;
            return;
        }

        AppState.Current.PhoneHint = result.Value.PhoneHint;
        AppState.Current.OtpRequired = result.Value.OtpRequired;
        await Routes.GoAsync(result.Value.OtpRequired ? "//otp" : "//documents");
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        SubmitButton.IsEnabled = !busy;
        // The idle text must match the constructor's label, since this restores it.
        SubmitButton.Text = busy ? "تکایە چاوەڕێ بکە..." : "دواتر";
        ChassisEntry.IsEnabled = SequenceEntry.IsEnabled = PhoneEntry.IsEnabled = !busy;
    }

    private async void OnBackClicked(object? sender, EventArgs e) => await Routes.GoAsync("//card");

    protected override bool OnBackButtonPressed()
    {
        // The override must answer synchronously; returning true keeps the system from leaving the
        // page while the navigation is queued.
        MainThread.BeginInvokeOnMainThread(async () => await Routes.GoAsync("//card"));
        return true;
    }
}
