/*
 * Starts from a submitted registration and checks the status page after the office approves or
 * rejects it, the driver-info page reached with the registered card, and an unregistered card on
 * the login page.
 */
using TaxiDriverApp.Services;

namespace TaxiDriverApp.Tests;

public class StatusTests
{
    [Fact]
    public void ApprovalShowsOnRefreshAndTheCardShowsTheDriversData()
    {
        using var rig = new Rig();
        var phone = Walk.Submitted(rig);
        phone.WaitFor(Strings.StatusPending);
        rig.Post($"/office/registrations/{rig.RegistrationId}/approve");
        // The approved status is waited for only after the refresh tap.
        phone.Do("tap RefreshButton");
        phone.WaitFor(Strings.StatusApproved);

        phone.Do("tap MyInfoButton");
        phone.At("//driverlogin");
        phone.Listening();
        // The card used during registration opens the driver info; JTD1234567 is the chassis
        // number that Walk.ToOtp entered.
        phone.Do("nfc 04A1B2C3D4E5F6");
        var screen = phone.At("//driverinfo");
        screen = phone.WaitFor("F-22017");
        Assert.Contains("JTD1234567", screen);
        Assert.Contains("1,240", screen);
        phone.Do("tap SignOutButton");
        phone.At("//car");
    }

    [Fact]
    public void RejectionShowsTheNoteAndStartingOverClearsTheRegistration()
    {
        // The server asks for no SMS code; starting over forgets that answer, as a new start would.
        using var rig = new Rig("--OtpRequired=false");
        Walk.Submitted(rig, sms: false);
        rig.Post($"/office/registrations/{rig.RegistrationId}/reject", new { note = "وێنەی ناسنامە ڕوون نییە" });
        // Here it is a restart, not a refresh, that brings up the rejection with the office's
        // note.
        var phone = rig.Start();
        var screen = phone.WaitFor(Strings.StatusRejected);
        Assert.Contains("وێنەی ناسنامە ڕوون نییە", screen);
        phone.Do("tap StartOverButton");
        phone.WaitFor(Strings.StartOverConfirm);
        phone.Do("alert yes");
        // Confirming starts over on the car page with 1 / 5 shown and no registration_id left in
        // storage.
        phone.At("//car");
        phone.WaitFor("1 / 5");
        Assert.DoesNotContain("registration_id", File.ReadAllText(Path.Combine(rig.Home, "secure-storage.json")));
    }

    [Fact]
    public void AnUnknownCardIsNotRegistered()
    {
        using var rig = new Rig();
        var phone = rig.Start();
        phone.At("//car");
        phone.Do("tap AlreadyRegisteredButton");
        phone.At("//driverlogin");
        phone.Listening();
        phone.Do("nfc 04B7C8D9E0F1A2");
        phone.WaitFor(Strings.CardNotRegistered);
    }
}
