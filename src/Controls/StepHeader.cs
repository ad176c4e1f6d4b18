/*
 * Builds a progress header made of a row of rounded bars, a "step / total" counter, a title and an
 * optional subtitle. The total is read from AppState.Current.OtpRequired each time a header is
 * built. Headers built before and after that flag changes can therefore show different totals.
 */
using TaxiDriverApp.Services;

namespace TaxiDriverApp.Controls;

/// <summary>
/// هێدەری هەنگاو: چەند شریتێکی قۆڵە + ژمارەی هەنگاو + ناونیشان.
/// ژمارەی کۆی هەنگاوەکان جێگیر نییە: کاتێک OTP پێویست نییە،
/// چوار هەنگاوە لە جیاتی پێنج.
/// </summary>
public sealed class StepHeader : ContentView
{
    /// <summary>
    /// StepNumber maps OTP-flow step numbers onto this total. For example, without OTP, step 4
    /// becomes 3 and step 5 becomes 4, while steps below 4 are unchanged.
    /// </summary>
    public static int TotalSteps => AppState.Current.OtpRequired ? 5 : 4;

    /// <summary>ژمارەی هەنگاوی ڕاستەقینە بە بەرچاوگرتنی فەرمی هەڵپەسێردراوی OTP.</summary>
    public static int StepNumber(int stepWithOtp) =>
        !AppState.Current.OtpRequired && stepWithOtp >= 4 ? stepWithOtp - 1 : stepWithOtp;

    public StepHeader(int step, string title, string? subtitle = null)
    {
        var dots = new HorizontalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.Start };
        for (var i = 1; i <= TotalSteps; i++)
        {
            // Bars up to and including the current step are wide and accent-coloured, and later
            // bars are narrow and border-coloured. For example, step 2 of 4 gives two wide bars
            // and two narrow ones.
            var active = i <= step;
            dots.Add(new BoxView
            {
                WidthRequest = active ? 34 : 18,
                HeightRequest = 8,
                CornerRadius = 4,
                Color = active
                    ? (Color)Application.Current!.Resources["Accent"]
                    : (Color)Application.Current.Resources["Border"],
            });
        }

        var column = new VerticalStackLayout { Spacing = 10 };
        column.Add(dots);
        column.Add(new Label
        {
            Text = $"{step} / {TotalSteps}",
            FontSize = 15,
            TextColor = (Color)Application.Current!.Resources["MutedText"],
        });
        column.Add(new Label { Text = title, Style = (Style)Application.Current.Resources["TitleLabel"] });
        if (!string.IsNullOrWhiteSpace(subtitle))
            column.Add(new Label { Text = subtitle, Style = (Style)Application.Current.Resources["SubtitleLabel"] });

        Content = column;
        Margin = new Thickness(0, 0, 0, 24);
    }
}
