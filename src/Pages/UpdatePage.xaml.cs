/*
 * Shows a download-progress screen for an app update that the back button cannot dismiss. The
 * constructor lays out fixed text and keeps references to the progress bar and four labels. Report
 * is then called with each UpdateService.Progress snapshot to refresh them.
 */
using TaxiDriverApp.Services;

namespace TaxiDriverApp.Pages;

/// <summary>
/// پەیجی پیشاندانی پێشڕەویی داگرتنی نوێکردنەوەی بەرنامە.
/// </summary>
public sealed class UpdatePage : ContentPage
{
    private readonly ProgressBar _bar;
    private readonly Label _percent;
    private readonly Label _size;
    private readonly Label _speed;
    private readonly Label _time;

    public UpdatePage(string newVersion)
    {
        BackgroundColor = (Color)Application.Current!.Resources["Background"];
        var fg = (Color)Application.Current.Resources["Foreground"];
        var muted = (Color)Application.Current.Resources["MutedText"];

        _percent = new Label { FontSize = 30, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center, TextColor = fg, Text = "0%" };
        _bar = new ProgressBar { Progress = 0, HeightRequest = 14, ProgressColor = (Color)Application.Current.Resources["Accent"] };
        _size = new Label { FontSize = 15, HorizontalOptions = LayoutOptions.Center, TextColor = muted, Text = "" };
        _speed = new Label { FontSize = 14, HorizontalOptions = LayoutOptions.Center, TextColor = muted, Text = "" };
        // The time label keeps this placeholder until a report arrives with a known total and a
        // positive speed.
        _time = new Label { FontSize = 14, HorizontalOptions = LayoutOptions.Center, TextColor = muted, Text = "لێکدانەوە..." };

        Content = new VerticalStackLayout
        {
            Padding = new Thickness(32),
            Spacing = 14,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Image { Source = "fuelcard.png", WidthRequest = 300, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0,0,0,18) },
                new Label { Text = "نوێکردنەوەی بەرنامە", FontSize = 24, FontAttributes = FontAttributes.Bold, TextColor = fg, HorizontalOptions = LayoutOptions.Center },
                new Label { Text = $"وەشانی نوێ {newVersion}", FontSize = 16, TextColor = muted, HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0,0,0,10) },
                _percent, _bar, _size, _speed, _time,
                new Label { Text = "تکایە بەرنامەکە دامەخە تا تەواو دەبێت.", FontSize = 13, TextColor = muted, HorizontalTextAlignment = TextAlignment.Center, Margin = new Thickness(0,18,0,0) },
            },
        };
    }

    /// <summary>پێشڕەویی داگرتن نوێ دەکاتەوە.</summary>
    public void Report(UpdateService.Progress p)
    {
        // 1048576 is 1024 × 1024, so sizes are shown in binary megabytes.
        var mb = p.BytesRead / 1048576.0;
        // The pattern rejects both a null and a zero total, which avoids dividing by zero. Without
        // a total, only the downloaded size changes, and the bar and percentage keep their last
        // values.
        if (p.TotalBytes is > 0)
        {
            // For example, 5 MB read of 20 MB gives a fraction of 0.25. That shows as "25%" and
            // "5.0 / 20.0 MB".
            var frac = (double)p.BytesRead / p.TotalBytes.Value;
            _bar.Progress = frac;
            _percent.Text = $"{frac * 100:F0}%";
            _size.Text = $"{mb:F1} / {p.TotalBytes.Value / 1048576.0:F1} MB";
            if (p.BytesPerSecond > 0)
            {
                // The remaining bytes divided by bytes per second gives seconds left. For example,
                // 15 MB left at 1 MB/s gives 15 seconds. 90 seconds falls into the minutes branch
                // and shows 1 minute, because the cast to int truncates.
                var eta = (p.TotalBytes.Value - p.BytesRead) / p.BytesPerSecond;
                _time.Text = eta < 60 ? $"{(int)eta} چرکە ماوە" : $"{(int)(eta / 60)} خولەک ماوە";
            }
        }
        else
        {
            _size.Text = $"{mb:F1} MB";
        }
        // Speed is shown in KB/s below 1024 KB/s and in MB/s from there up. It is updated even
        // when the total size is unknown.
        var kb = p.BytesPerSecond / 1024;
        _speed.Text = kb >= 1024 ? $"{kb / 1024:F1} MB/s" : $"{kb:F0} KB/s";
    }

    // دوگمەی گەڕانەوە پشتگوێ دەخرێت.
    protected override bool OnBackButtonPressed() => true;
}
