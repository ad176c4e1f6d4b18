namespace TaxiDriverApp;

/// <summary>Navigation between the app's shell routes ("//car", "//status", …).</summary>
public static class Routes
{
    public static Task GoAsync(string route) => Shell.Current.GoToAsync(route);
}
