/*
 * Keeps one shared, in-memory record of the registration wizard's progress, reached through the
 * static Current instance. Server responses are copied in through the two Apply overloads. A
 * registration-status response replaces the identity fields, the verification flags and the
 * uploaded-document set. A car-verification response fills in the car fields and sets CarVerified.
 * Reset puts every field back to its starting value, so a new registration starts from a blank
 * record.
 */
using TaxiDriverApp.Models;

namespace TaxiDriverApp.Services;

/// <summary>
/// Registration draft + verified data held for the current wizard session.
/// Lives only in memory.
/// </summary>
public sealed class AppState
{
    /// <summary>
    /// Created once when the type initialises; every caller shares it, so a value set on one page
    /// is seen by all the others.
    /// </summary>
    public static AppState Current { get; } = new();

    public string? RegistrationId { get; set; }
    public string? Status { get; set; }
    public string? DriverName { get; set; }
    public string? CodeCar { get; set; }
    public string? CarNumber { get; set; }
    public string? CarType { get; set; }
    public int? CarModel { get; set; }
    public string? CarLine { get; set; }
    public string? CardHolderName { get; set; }
    public string? PhoneHint { get; set; }
    public string? ApplicationId { get; set; }

    /// <summary>
    /// Starts as true until a status response says otherwise; Reset restores true, not false.
    /// </summary>
    public bool OtpRequired { get; set; } = true;
    public bool CarVerified { get; set; }
    public bool RfidVerified { get; set; }
    public bool PhoneVerified { get; set; }

    /// <summary>
    /// Uses ordinal comparison, so document type keys match only when their case is exactly the
    /// same.
    /// </summary>
    public HashSet<string> UploadedDocuments { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Leaves CarType, CarModel, CarLine, CardHolderName and ApplicationId unchanged, because this
    /// response does not carry them.
    /// </summary>
    public void Apply(RegistrationStatusResponse reg)
    {
        RegistrationId = reg.RegistrationId;
        Status = reg.Status;
        DriverName = reg.FullName;
        CodeCar = reg.CodeCar;
        CarNumber = reg.CarNumber;
        PhoneHint = reg.PhoneHint;
        CarVerified = reg.CarVerified;
        RfidVerified = reg.RfidVerified;
        PhoneVerified = reg.PhoneVerified;
        OtpRequired = reg.OtpRequired;
        // Clearing first makes the set mirror the response exactly: entries the server no longer
        // lists are dropped, and duplicates collapse to one.
        UploadedDocuments.Clear();
        foreach (var doc in reg.UploadedDocuments)
            UploadedDocuments.Add(doc);
    }

    /// <summary>
    /// Changes only CarVerified among the flags; PhoneHint, CardHolderName, OtpRequired and the
    /// document set keep their earlier values.
    /// </summary>
    public void Apply(VerifyCarResponse car)
    {
        RegistrationId = car.RegistrationId;
        Status = car.Status;
        DriverName = car.FullName;
        CodeCar = car.CodeCar;
        CarNumber = car.CarNumber;
        CarType = car.CarType;
        CarModel = car.CarModel;
        CarLine = car.CarLine;
        CarVerified = true;
    }

    public void Reset()
    {
        RegistrationId = null;
        Status = null;
        DriverName = null;
        CodeCar = null;
        CarNumber = null;
        CarType = null;
        CarModel = null;
        CarLine = null;
        CardHolderName = null;
        PhoneHint = null;
        ApplicationId = null;
        OtpRequired = true;
        CarVerified = RfidVerified = PhoneVerified = false;
        UploadedDocuments.Clear();
    }
}
