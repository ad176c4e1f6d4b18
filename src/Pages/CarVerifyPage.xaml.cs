/*
 * Checks a taxi driver's car code and car number with the API before registration continues. On
 * success the returned car goes into the shared app state, its registration id into secure
 * storage, and a summary card is shown briefly before navigating to the card route. The _busy flag
 * and SetBusy keep a second submit out while a check is in flight.
 */
using TaxiDriverApp.Services;

namespace TaxiDriverApp.Pages;

public partial class CarVerifyPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly SecureStore _store;
    /// <summary>
    /// Set and cleared only through SetBusy, so the flag and the disabled controls stay in step.
    /// </summary>
    private bool _busy;

    public CarVerifyPage(ApiClient api, SecureStore store)
    {
        InitializeComponent();
        _api = api;
        _store = store;

        HeaderHost.Content = new Controls.StepHeader(1, "زانیاری ئۆتۆمبێل", "کۆدیی شۆفێری تەکسی و ژمارەی ئۆتۆمبێلی تەکسی بنووسە");
        CodeLabel.Text = "کۆدیی شۆفێری تەکسی";
        NumberLabel.Text = "ژمارەی ئۆتۆمبێل تەکسی";
        SubmitButton.Text = "دواتر";
        AlreadyRegisteredButton.Text = "پێشتر تۆمارکراوم";
        FoundTitle.Text = "ئۆتۆمبێل دۆزرایەوە";
    }

    private async void OnAlreadyRegisteredClicked(object? sender, EventArgs e)
        => await Routes.GoAsync("//driverlogin");

    /// <summary>
    /// Any edit makes the last result stale, so errors and the found card are hidden.
    /// </summary>
    private void OnAnyTextChanged(object? sender, TextChangedEventArgs e)
    {
        HideError(CodeError, CodeFrame);
        HideError(NumberError, NumberFrame);
        GeneralError.IsVisible = false;
        FoundCard.IsVisible = false;
    }

    private async void OnSubmitClicked(object? sender, EventArgs e)
    {
        // The async void handler can be raised again while the API call is awaited, so this guard
        // drops those repeats.
        if (_busy) return;

        var code = CodeEntry.Text?.Trim() ?? "";
        var number = NumberEntry.Text?.Trim() ?? "";

        // Both fields are checked before returning, so two empty fields show both errors at once.
        var valid = true;
        if (code.Length == 0) { ShowError(CodeError, CodeFrame, "ئەم خانەیە پێویستە."); valid = false; }
        if (number.Length == 0) { ShowError(NumberError, NumberFrame, "ئەم خانەیە پێویستە."); valid = false; }
        if (!valid) return;

        SetBusy(true);
        var result = await _api.VerifyCarAsync(code, number);
        // A success with a null Value is handled as a failure.
        if (!result.IsSuccess || result.Value is null)
        {
            SetBusy(false);
            // Known error codes get fixed messages; any other or missing code falls back to
            // result.Message.
            GeneralError.Text = result.Error?.Code switch
            {
                "car_not_found" => "هیچ تاکسییەک بەم کۆد و ژمارەیە نەدۆزرایەوە.",
                "already_registered" => "ئەم ئۆتۆمبێلە پێشتر تۆمارکراوە. پەیوەندی بە نووسینگەوە بکە.",
                "registration_in_progress" => "ئەم ئۆتۆمبێلە لە مۆبایلێکی تردا لە تۆمارکردندایە. پەیوەندی بە نووسینگەوە بکە.",
                _ => result.Message,
            };
            GeneralError.IsVisible = true;
            return;
        }

        var car = result.Value;
        AppState.Current.Apply(car);
        await _store.SaveRegistrationIdAsync(car.RegistrationId);

        FoundName.Text = car.FullName ?? "";
        // Blank parts are dropped: code "12", number "345", no type and model 2015 give "12  ·
        // 345  ·  2015".
        FoundCar.Text = string.Join("  ·  ",
            new[] { car.CodeCar, car.CarNumber, car.CarType, car.CarModel?.ToString() }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        FoundCard.IsVisible = true;

        // Busy stays set during this pause, so input stays disabled until navigation.
        await Task.Delay(1200);
        SetBusy(false);
        await Routes.GoAsync("//card");
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        SubmitButton.IsEnabled = !busy;
        SubmitButton.Text = busy ? "تکایە چاوەڕێ بکە..." : "دواتر";
        CodeEntry.IsEnabled = NumberEntry.IsEnabled = !busy;
    }

    internal static void ShowError(Label label, Border frame, string message)
    {
        label.Text = message;
        label.IsVisible = true;
        frame.Stroke = (Color)Application.Current!.Resources["Destructive"];
    }

    internal static void HideError(Label label, Border frame)
    {
        label.IsVisible = false;
        frame.Stroke = (Color)Application.Current!.Resources["Border"];
    }

    /// <summary>
    /// Returning false leaves the default back navigation in place.
    /// </summary>
    protected override bool OnBackButtonPressed() => false;
}
