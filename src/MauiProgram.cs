using TaxiDriverApp.Pages;
using TaxiDriverApp.Services;

namespace TaxiDriverApp;

public static class MauiProgram
{
    /// <summary>The start that the phone's OS calls.</summary>
    public static MauiApp CreateMauiApp() => CreateBuilder().Build();

    /// <summary>
    /// Everything but the phone's own parts: the platform adds its NFC reader (INfcReader) to these
    /// services before the app is built.
    /// </summary>
    public static MauiAppBuilder CreateBuilder()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        builder.Services.AddSingleton<SecureStore>();
        builder.Services.AddSingleton<ApiClient>();
        builder.Services.AddSingleton<UpdateService>();

        builder.Services.AddTransient<StartupPage>();
        builder.Services.AddTransient<CarVerifyPage>();
        builder.Services.AddTransient<NfcScanPage>();
        builder.Services.AddTransient<DetailsPage>();
        builder.Services.AddTransient<OtpPage>();
        builder.Services.AddTransient<DocumentsPage>();
        builder.Services.AddTransient<StatusPage>();
        builder.Services.AddTransient<DriverLoginPage>();
        builder.Services.AddTransient<DriverInfoPage>();

        return builder;
    }
}
