/*
 * Builds one card for a single document type, made of a round indicator, a title, a status line
 * and a capture button, and exposes it through View. The owner calls the Set methods to switch the
 * row between pending, uploading, done, failed and blurry looks. Each method rewrites only the
 * indicator, status text, colours and button caption it touches, so the last call wins for each of
 * those. All colours and styles come from Application.Current resources, so those keys must exist
 * before a row is built.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using TaxiDriverApp.Services;

namespace TaxiDriverApp.Pages;

internal sealed class DocumentRow
{
    private readonly Label _status;
    private readonly Button _button;
    /// <summary>
    /// Status dot: a 30-point square with corner radius 15, half its size, renders as a circle.
    /// </summary>
    private readonly Border _indicator;
    private readonly Border _container;

    /// <summary>
    /// Only the outer card is exposed. Callers place it in their layout and change its state
    /// through the Set methods.
    /// </summary>
    public View View => _container;

    public DocumentRow(string docType, Func<Task> onCapture)
    {
        _indicator = new Border
        {
            WidthRequest = 30,
            HeightRequest = 30,
            StrokeThickness = 2,
            Stroke = (Color)Application.Current!.Resources["Border"],
            BackgroundColor = Colors.Transparent,
            StrokeShape = new RoundRectangle { CornerRadius = 15 },
            VerticalOptions = LayoutOptions.Center
        };

        var label = new Label
        {
            Text = Strings.DocumentLabel(docType),
            FontSize = 17,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)Application.Current!.Resources["Foreground"]
        };

        _status = new Label
        {
            Text = "چاوەڕوانی وێنە",
            FontSize = 15,
            TextColor = (Color)Application.Current!.Resources["MutedText"]
        };

        _button = new Button
        {
            Text = "وێنە بگرە",
            Style = (Style)Application.Current!.Resources["SecondaryButton"],
            HeightRequest = 52,
            FontSize = 17
        };
        // The handler awaits the caller's capture callback and does not catch its exceptions.
        // Nothing here blocks repeat clicks while the callback runs; SetEnabled controls whether
        // the button accepts them.
        _button.Clicked += async (_, _) => await onCapture();

        var details = new VerticalStackLayout { Spacing = 3, Children = { label, _status } };
        var top = new HorizontalStackLayout
        {
            Spacing = 14,
            Children = { _indicator, details }
        };

        _container = new Border
        {
            Style = (Style)Application.Current!.Resources["Card"],
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children = { top, _button }
            }
        };
    }

    /// <summary>
    /// Restores the same indicator, status and caption the constructor sets, so a row can be reset
    /// after done, failed or blurry.
    /// </summary>
    public void SetPending()
    {
        _indicator.BackgroundColor = Colors.Transparent;
        _indicator.Stroke = (Color)Application.Current!.Resources["Border"];
        _status.Text = "چاوەڕوانی وێنە";
        _status.TextColor = (Color)Application.Current!.Resources["MutedText"];
        _button.Text = "وێنە بگرە";
    }

    /// <summary>
    /// Changes only the status line; the indicator and button caption keep whatever the previous
    /// state set.
    /// </summary>
    public void SetUploading()
    {
        _status.Text = "ناردنی وێنە...";
        _status.TextColor = (Color)Application.Current!.Resources["MutedText"];
    }

    public void SetDone()
    {
        _indicator.BackgroundColor = (Color)Application.Current!.Resources["Success"];
        _indicator.Stroke = (Color)Application.Current!.Resources["Success"];
        _status.Text = "تەواوبوو";
        _status.TextColor = (Color)Application.Current!.Resources["Success"];
        _button.Text = "دووبارە وێنە بگرە";
    }

    public void SetFailed()
    {
        _indicator.BackgroundColor = Colors.Transparent;
        _indicator.Stroke = (Color)Application.Current!.Resources["Destructive"];
        _status.Text = "نەنێردرا — دووبارە هەوڵبدەرەوە";
        _status.TextColor = (Color)Application.Current!.Resources["Destructive"];
        _button.Text = "دووبارە هەوڵبدەرەوە";
    }

    /// <summary>
    /// Uses the same destructive outline, transparent fill and status colour as SetFailed; only the
    /// status text and button caption differ.
    /// </summary>
    public void SetBlurry()
    {
        _indicator.BackgroundColor = Colors.Transparent;
        _indicator.Stroke = (Color)Application.Current!.Resources["Destructive"];
        _status.Text = "پێویستە دووبارە وێنە بگیرێت";
        _status.TextColor = (Color)Application.Current!.Resources["Destructive"];
        _button.Text = "دووبارە وێنە بگرە";
    }

    /// <summary>
    /// Toggles only the button; the indicator and status line stay as they are.
    /// </summary>
    public void SetEnabled(bool enabled) => _button.IsEnabled = enabled;
}
