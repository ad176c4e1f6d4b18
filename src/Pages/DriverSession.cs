/*
 * Holds one static driver info response shared across the app until Clear sets it to null.
 */
namespace TaxiDriverApp.Pages
{
    public static class DriverSession
    {
        public static Services.TaxiDriverInfoResponse Current { get; set; }

        public static void Clear()
        {
            Current = null;
        }
    }
}
