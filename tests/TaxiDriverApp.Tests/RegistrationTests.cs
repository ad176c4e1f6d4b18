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
        phone.Do("done NumberEntry");
        phone.WaitFor(Strings.CarNotFound);
    }

    [Fact]
    public void TheCarsCardLeadsOnWithTheHoldersName()
    {
        using var rig = new Rig();
        var phone = rig.Start();
        Walk.ToCard(phone);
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
        Walk.ToDetails(phone);
        phone.Do("type ChassisEntry JTD1234567");
        phone.Do("type SequenceEntry 7788");
        phone.Do("type PhoneEntry 0750 123 4567");
        phone.Do("tap SubmitButton");
        phone.At(next);
        Assert.Equal("0750 *** 4567", (string?)rig.Get("/office/registrations")[0]!["phoneHint"]);
    }

    [Fact]
    public void BadDetailsShowTheirTextsAndSendNothing()
    {
        using var rig = new Rig();
        var phone = rig.Start();
        Walk.ToDetails(phone);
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
        phone.Do($"type CodeEntry {(code == "000000" ? "111111" : "000000")}");
        phone.WaitFor(Strings.OtpWrong);
    }

    [Fact]
    public void SubmitNeedsAllSevenDocumentsAndLeadsToTheStatus()
    {
        using var rig = new Rig();
        var phone = rig.Start();
        Walk.ToOtp(phone);
        phone.Do($"type CodeEntry {rig.Sms()}");
        phone.At("//documents");
        Walk.Upload(rig, 6);
        phone = rig.Start();
        Assert.Contains("[button SubmitButton: ناردن بۆ پێداچوونەوە (disabled)]", phone.WaitFor("6 لە 7"));
        // This phone has no camera: the page says so instead of taking a photo.
        phone.Do("tap 7");
        phone.WaitFor(Strings.CameraDenied);
        Walk.Upload(rig, 7);
        phone = rig.Start();
        phone.WaitFor("7 لە 7");
        phone.Do("tap SubmitButton");
        phone.At("//status");
        phone.WaitFor(Strings.StatusPending);
    }
}
