/*
 * Shows the driver's registration status: on each appearance or refresh tap it fetches the status,
 * copies it into the shared AppState and redraws the badge, text, buttons and summary rows. A 204
 * reply sends the user back to the car screen. A failed reply shows only its message. Start over
 * clears the stored registration id and AppState before going to the car screen.
 */
using TaxiDriverApp.Services;

namespace TaxiDriverApp.Pages;

/// <summary>
/// The "waiting for approval" screen. Loads the registration status each
/// time the page appears or when refresh is tapped.
/// </summary>
public partial class StatusPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly SecureStore _store;
    /// <summary>
    /// Set while a status request is in flight, so overlapping calls from OnAppearing and refresh
    /// taps are dropped.
    /// </summary>
    private bool _busy;

    public StatusPage(ApiClient api, SecureStore store)
    {
        InitializeComponent();
        _api = api;
        _store = store;

        // localized here rather than hardcoded in XAML
        RefreshButton.Text = "نوێکردنەوە";
        StartOverButton.Text = "دەستپێکردنەوە";
        MyInfoButton.Text = "زانیاری من";
    }

    private async void OnMyInfoClicked(object sender, EventArgs e)
    {
        await Routes.GoAsync("//driverlogin");
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_busy) return;
        SetBusy(true);

        var result = await _api.GetStatusAsync();

        // Cleared before any branch, so each path below leaves the refresh button enabled again.
        SetBusy(false);

        // no registration on the server, start over
        if (result.Status == 204)
        {
            await Routes.GoAsync("//car");
            return;
        }

        // On failure only the message changes; earlier badge, buttons and rows stay as last
        // rendered.
        if (!result.IsSuccess || result.Value is null)
        {
            MessageLabel.Text = result.Message;
            return;
        }

        var registration = result.Value;
        // AppState is updated before rendering, so other pages read the same registration this
        // page shows.
        AppState.Current.Apply(registration);
        Render(registration);
    }

    private void Render(RegistrationStatusResponse reg)
    {
        // badge + copy differ per state
        var (colorKey, mark, headline, body) = reg.Status switch
        {
            "Approved" => ("Success", "✓", "پەسەندکرا", "تۆمارکردنەکەت پەسەندکرا."),
            "Rejected" => ("Destructive", "✕", "ڕەتکرایەوە", "تۆمارکردنەکەت ڕەتکرایەوە."),
            _          => ("Accent",  "⋯", "لە چاوەڕوانیدایە",
                           "زانیارییەکانت نێردران و لە چاوەڕوانی پەسەندکردندان."),
        };

        // The resource indexer throws if colorKey is not defined in the application resources.
        Badge.BackgroundColor = (Color)Application.Current!.Resources[colorKey];
        BadgeMark.Text = mark;
        HeadlineLabel.Text = headline;
        MessageLabel.Text = body;

        // review note
        NoteCard.IsVisible = !string.IsNullOrWhiteSpace(reg.ReviewNote);
        NoteLabel.Text = reg.ReviewNote ?? "";

        // Statuses other than Approved and Rejected get the pending look from the switch, but only
        // "PendingReview" shows refresh, so any other status shows none of these three buttons.
        StartOverButton.IsVisible = reg.Status == "Rejected";
        RefreshButton.IsVisible = reg.Status == "PendingReview";
        MyInfoButton.IsVisible = reg.Status == "Approved";

        // summary rows
        SummaryList.Clear();
        AddSummary("کۆدیی شۆفێری تەکسی", reg.CodeCar);
        AddSummary("ژمارەی ئۆتۆمبێل تەکسی", reg.CarNumber);
        AddSummary("ناوی شۆفێر", reg.FullName);
        AddSummary("ژ.لاشە(رقم الشاصي)", reg.ChassisNumber);
        AddSummary("ژمارەی زنجیرەی ئۆتۆمبێل", reg.CarSequence);
        AddSummary("ژمارەی مۆبایل", reg.PhoneHint);
    }

    private void AddSummary(string label, string value)
    {
        // Null, empty or whitespace fields add no row, so missing data leaves no blank label.
        if (string.IsNullOrWhiteSpace(value)) return;

        var stack = new VerticalStackLayout { Spacing = 3 };
        stack.Add(new Label
        {
            Text = label,
            FontSize = 14,
            TextColor = (Color)Application.Current!.Resources["MutedText"],
        });
        stack.Add(new Label
        {
            Text = value,
            FontSize = 17,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)Application.Current!.Resources["Foreground"],
        });

        SummaryList.Add(stack);
    }

    private async void OnRefreshClicked(object sender, EventArgs e) => await LoadAsync();

    private async void OnStartOverClicked(object sender, EventArgs e)
    {
        var confirm = await DisplayAlert("دەستپێکردنەوە",
            "دڵنیایت لە دەستپێکردنەوەی تۆمارکردن؟", "دەستپێکردنەوە", "پاشگەزبوونەوە");

        if (!confirm) return;

        // Local state is cleared before navigating, so the car screen starts without the old
        // registration.
        _store.ClearRegistrationId();
        AppState.Current.Reset();
        await Routes.GoAsync("//car");
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        RefreshButton.IsEnabled = !busy;
        RefreshButton.Text = busy ? "تکایە چاوەڕێ بکە..." : "نوێکردنەوە";
    }

    /// <summary>
    /// Returning false does not mark the back press as handled.
    /// </summary>
    protected override bool OnBackButtonPressed() => false;
}
