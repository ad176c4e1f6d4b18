/*
 * Shell that only loads its XAML; pages move between its routes through Routes.GoAsync.
 */
namespace TaxiDriverApp;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
