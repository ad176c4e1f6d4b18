/*
 * Drives the app's registration flow on a Phone through text commands against the server that Rig
 * starts, then checks both what the screen shows and what the server's office endpoints recorded.
 * Walk supplies the steps a test does not look at, and each test starts its own Rig and phone. The
 * photo tests write a generated PNG into the phone's home and point the camera at it with the
 * photo command.
 */
using PhoneHost;
using SkiaSharp;
using TaxiDriverApp.Services;

namespace TaxiDriverApp.Tests;

public class RegistrationTests
{
    [Fact]
    public void KnownCarShowsTheFoundCarAndLeadsToTheCardPage()
    {
        using var rig = new Rig();
        var phone = rig.Start();
        phone.At("//car");
        phone.Do("type CodeEntry 1001");
        phone.Do("type NumberEntry 45821");
        phone.Do("tap SubmitButton");
        // The found-car line joins the typed code and number with the make and year the server
        // returns for them.
        Assert.Contains("1001  ·  45821  ·  Toyota Corolla  ·  2018", phone.WaitFor(Strings.CarFound));
        phone.At("//card");
    }

    [Fact]
    public void EmptyCarFieldsShowTheRequiredTextAndSendNothing()
    {
        using var rig = new Rig();
        var phone = rig.Start();
        phone.At("//car");
        phone.Do("type CodeEntry 1001");
        phone.Do("tap SubmitButton");
        // Only CodeEntry is filled, so the empty NumberEntry must stop the lookup before any
        // request is made: the server's registration list stays empty.
        var screen = phone.WaitFor(Strings.RequiredField);
        Assert.DoesNotContain(Strings.CarFound, screen);
        Assert.Empty(rig.Get("/office/registrations"));
    }

    [Fact]
    public void UnknownCarShowsItsText()
    {
        using var rig = new Rig();
        var phone = rig.Start();
        phone.At("//car");
        phone.Do("type CodeEntry 1001");
        phone.Do("type NumberEntry 99999");
        // Finishing the entry with done, instead of tapping the button, also starts the lookup.
        phone.Do("done NumberEntry");
        phone.WaitFor(Strings.CarNotFound);
    }

    [Fact]
    public void TheCarsCardLeadsOnWithTheHoldersName()
    {
        using var rig = new Rig();
        var phone = rig.Start();
        Walk.ToCard(phone);
        // Lowercase hex here and uppercase hex in Walk.ToDetails both reach the details page.
        phone.Do("nfc 04a1b2c3d4e5f6");
        Assert.Contains("ئاراس محەمەد کەریم", phone.WaitFor(Strings.CardVerified));
        phone.At("//details");
    }

    [Fact]
    public void UnknownCardShowsItsText()
    {
        using var rig = new Rig();
        var phone = rig.Start();
        Walk.ToCard(phone);
        phone.Do("nfc 0400000000");
        phone.WaitFor(Strings.CardNotFound);
    }

    [Fact]
    public void NfcOffOffersTheSettings()
    {
        using var rig = new Rig();
        var phone = rig.Start();
        phone.At("//car");
        // NFC is switched off before the card page is reached, so that page shows NfcOff with a
        // settings button.
        phone.Do("nfc off");
        Walk.ToCard(phone);
        Assert.Contains("[button SettingsButton:", phone.WaitFor(Strings.NfcOff));
        phone.Do("tap SettingsButton");
        Assert.Contains("NFC settings opened", phone.Log);
    }

    [Theory]
    [InlineData("--OtpRequired=true", "//otp")]
    [InlineData("--OtpRequired=false", "//documents")]
    public void ValidDetailsLeadToTheSmsStepOnlyWhenTheServerAsks(string setting, string next)
    {
        using var rig = new Rig(setting);
        var phone = rig.Start();
        Walk.ToOtp(phone, next);
        // The details are sent on either route, so the first registration record holds a phone
        // hint that keeps the first and last groups of 0750 123 4567 and masks the middle.
        Assert.Equal("0750 *** 4567", (string?)rig.Get("/office/registrations")[0]!["phoneHint"]);
    }

    [Fact]
    public void BadDetailsShowTheirTextsAndSendNothing()
    {
        using var rig = new Rig();
        var phone = rig.Start();
        Walk.ToDetails(phone);
        // JTD12 is too short, 0650 is rejected as a phone, and SequenceEntry stays empty for the
        // required-field text; the record from the car step must keep a null chassis number.
        phone.Do("type ChassisEntry JTD12");
        phone.Do("type PhoneEntry 0650 123 4567");
        phone.Do("tap SubmitButton");
        var screen = phone.WaitFor(Strings.InvalidPhone);
        Assert.Contains(Strings.ChassisTooShort, screen);
        Assert.Contains(Strings.RequiredField, screen);
        Assert.Null(rig.Get("/office/registrations")[0]!["chassisNumber"]);
    }

    [Fact]
    public void TheCodeFromTheOutboxLeadsToTheDocuments()
    {
        using var rig = new Rig();
        var phone = rig.Start();
        Walk.ToOtp(phone);
        var code = rig.Sms();
        // Right after the code is sent, the resend button is disabled with its countdown, and a
        // tap on it is only logged.
        Assert.Contains("[button ResendButton: ناردنەوە دوای", phone.WaitFor("(disabled)"));
        phone.Do("tap ResendButton");
        Assert.Contains("ResendButton is disabled", phone.Log);
        phone.Do($"type CodeEntry {code}");
        phone.At("//documents");
    }

    [Fact]
    public void AWrongCodeShowsItsText()
    {
        using var rig = new Rig();
        var phone = rig.Start();
        Walk.ToOtp(phone);
        var code = rig.Sms();
        // Picks a six-digit code that cannot match the one sent.
        phone.Do($"type CodeEntry {(code == "000000" ? "111111" : "000000")}");
        phone.WaitFor(Strings.OtpWrong);
    }

    /// <summary>The phone at the documents step, with a picture of the given look in front of its camera.</summary>
    private static Phone AtDocuments(Rig rig, Func<int, int, SKColor> look)
    {
        // Passes the code step with the real SMS code, then writes a 400 by 300 picture into the
        // phone's home for the camera.
        var phone = rig.Start();
        Walk.ToOtp(phone);
        phone.Do($"type CodeEntry {rig.Sms()}");
        phone.At("//documents");
        var file = Path.Combine(rig.Home, "picture.png");
        using (var png = PhotoPreparerTests.Png(400, 300, look))
            File.WriteAllBytes(file, png.ToArray());
        phone.Do($"photo {file}");
        return phone;
    }

    [Fact]
    public void SubmitNeedsAllSevenPhotosAndLeadsToTheStatus()
    {
        using var rig = new Rig();
        var phone = AtDocuments(rig, (x, y) => (x / 4 + y / 4) % 2 == 0 ? SKColors.Black : SKColors.White);
        var screen = "";
        // Each of rows 1 to 6 raises the counter by one; with six of seven taken, submit stays
        // disabled.
        for (var row = 1; row <= 6; row++)
        {
            phone.Do($"tap {row}");
            screen = phone.WaitFor($"{row} لە 7");
        }
        Assert.Contains("[button SubmitButton: ناردن بۆ پێداچوونەوە (disabled)]", screen);
        phone.Do("tap 7");
        screen = phone.WaitFor("7 لە 7");
        Assert.Contains("[progress 100", screen);
        Assert.Contains("[button SubmitButton: ناردن بۆ پێداچوونەوە]", screen);
        // The app deletes each captured file once it is sent.
        Assert.Empty(Directory.GetFiles(Path.Combine(rig.Home, "cache"), "photo-*"));
        phone.Do("tap SubmitButton");
        phone.At("//status");
        phone.WaitFor(Strings.StatusPending);
    }

    [Fact]
    public void AFlatPhotoIsMarkedBlurryAndNotSent()
    {
        using var rig = new Rig();
        var phone = AtDocuments(rig, (_, _) => SKColors.Gray);
        // A flat gray picture has no edges, so the photo is marked blurry, the counter stays at 0,
        // and the server still lists the car live photo as missing.
        phone.Do("tap 1");
        var screen = phone.WaitFor(Strings.DocBlurry);
        Assert.Contains(Strings.DocRetakeNeeded, screen);
        Assert.Contains("0 لە 7", screen);
        Assert.Contains(DocumentTypes.CarLivePhoto, rig.Get("/office/registrations")[^1]!["missingDocuments"]!.AsArray().Select(d => (string)d!));
    }
}
