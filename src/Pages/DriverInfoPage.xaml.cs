/*
 * Shows the signed-in driver's details from DriverSession, or sends the user to the login route
 * when there is no session. Each time the page appears, OnAppearing reads the session again and
 * Render rebuilds three layouts: identity, petrol and car. Number and Join format the values, and
 * AddRow drops blank ones, so only fields with content become rows. The sign-out button and the
 * hardware back button both clear the session before going to "//car".
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using TaxiDriverApp.Services;

namespace TaxiDriverApp.Pages;

public partial class DriverInfoPage : ContentPage
{
    public DriverInfoPage()
    {
        InitializeComponent();
        TitleText.Text = "زانیاری من";
        AmountCaption.Text = "بڕی بانزینی بەردەست";
        PetrolHeading.Text = "بەنزین";
        SignOutButton.Text = "دەرچوون";
    }

    /// <summary>
    /// Runs on every appearance, so a change to the session made elsewhere shows the next time the
    /// page appears.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        TaxiDriverInfoResponse? driver = DriverSession.Current;
        if (driver is null)
        {
            // The return after redirecting keeps Render from ever receiving a null driver.
            await Routes.GoAsync("//driverlogin");
            return;
        }

        Render(driver);
    }

    void Render(TaxiDriverInfoResponse driver)
    {
        AmountValue.Text = Number(driver.CurrentPetrolAmount);
        // A blank status is replaced with fallback text, so this label is never empty.
        SupplyStatusValue.Text = string.IsNullOrWhiteSpace(driver.PetrolSupplyStatus)
            ? "هێشتا پێنەدراوە"
            : driver.PetrolSupplyStatus;

        // Clearing first stops repeated appearances from stacking duplicate rows.
        IdentityList.Clear();
        AddRow(IdentityList, "ژ.فۆرم نوێ", driver.FamNo);
        AddRow(IdentityList, "ناو", driver.FullName);
        AddRow(IdentityList, "ژ.بنکە", driver.RcNo);
        AddRow(IdentityList, "ناوچە", driver.District);
        AddRow(IdentityList, "ناوی بریکار", driver.AgentName);
        AddRow(IdentityList, "جۆری کارت", driver.CardType);
        AddRow(IdentityList, "دۆخی کارت", driver.CardStatus);

        PetrolList.Clear();
        AddRow(PetrolList, "بڕی بانزینی بەردەست", Number(driver.CurrentPetrolAmount));
        AddRow(PetrolList, "کۆی لیتر وەرگیراو", Number(driver.TotalReceivedPetrol));
        // NewTotalReceivedPetrolLiter is used only when TotalReceivedPetrolLiter is null.
        AddRow(PetrolList, "ژ.جارەکانی وەرگرتنی بانزین", Number(driver.TotalReceivedPetrolLiter ?? driver.NewTotalReceivedPetrolLiter));
        AddRow(PetrolList, "دۆخی پێدان", driver.PetrolSupplyStatus);
        // A missing date shows fallback text, so this row always appears. A present date is
        // converted to local time before formatting.
        AddRow(
            PetrolList,
            "دوایین پێدان",
            driver.PetrolLastSupplyDate?.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "هێشتا پێنەدراوە");
        AddRow(
            PetrolList,
            "دابینکەر-وێستگەی بانزین",
            driver.PetrolSupplierName);

        CarList.Clear();
        AddRow(CarList, "ژمارەی پلێتی ئۆتۆمبێل", driver.PlateFull);
        AddRow(CarList, "ئۆتۆمبێل", Join(driver.CodeCar, driver.CarNumber));
        AddRow(CarList, "جۆری ئۆتۆمبێل", Join(driver.CarType, driver.CarModel?.ToString()));
        AddRow(CarList, "ژ.لاشە(رقم شاصي)", driver.ChassisNumber);
        AddRow(CarList, "ژمارەی زنجیرەی ئۆتۆمبێل", driver.CarSequence);
        AddRow(CarList, "ژمارەی مۆبایل", driver.PhoneHint);
    }

    /// <summary>
    /// Skips blank parts, so ("A", null, "7") gives "A  -  7". All-blank input gives an empty
    /// string, and AddRow then omits that row.
    /// </summary>
    static string Join(params string?[] parts) =>
        string.Join("  -  ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>
    /// For example, 12345.678 gives "12,345.68". Null gives an empty string, which AddRow skips.
    /// </summary>
    static string Number(double? value) =>
        value is null ? string.Empty : value.Value.ToString("#,##0.##", CultureInfo.InvariantCulture);

    static string Number(int? value) =>
        value is null ? string.Empty : value.Value.ToString("#,##0", CultureInfo.InvariantCulture);

    static void AddRow(Microsoft.Maui.Controls.Layout list, string label, string? value)
    {
        // Blank values add no row, so absent fields leave no empty labels.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        list.Add(new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                new Label
                {
                    Text = label,
                    FontSize = 14,
                    TextColor = (Color)Application.Current!.Resources["MutedText"],
                },
                new Label
                {
                    Text = value,
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = (Color)Application.Current.Resources["Foreground"],
                },
            },
        });
    }

    async void OnSignOutClicked(object? sender, EventArgs e)
    {
        DriverSession.Clear();
        await Routes.GoAsync("//car");
    }

    /// <summary>
    /// Returning true cancels the default back navigation. The route change is queued on the main
    /// thread because this override is synchronous.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        DriverSession.Clear();
        MainThread.BeginInvokeOnMainThread(async () => await Routes.GoAsync("//car"));
        return true;
    }
}
