namespace TaxiDriverApp.Models;

// Replies of the registration API that the pages read. ApiClient reads them with the web defaults
// (camelCase, any case), so the JSON names are the camelCase of these members, as in ApiModels.cs.

public sealed class VerifyCarResponse
{
    public string RegistrationId { get; set; } = "";
    public string? Status { get; set; }
    public string? FullName { get; set; }
    public string? CodeCar { get; set; }
    public string? CarNumber { get; set; }
    public string? CarType { get; set; }
    public int? CarModel { get; set; }
    public string? CarLine { get; set; }
}

public sealed class VerifyRfidResponse
{
    public string? CardHolderName { get; set; }
}

public sealed class SaveDetailsResponse
{
    public bool OtpRequired { get; set; }
    public string? PhoneHint { get; set; }
}

public sealed class SendOtpResponse
{
    public string? PhoneHint { get; set; }
    public int? ResendAfterSeconds { get; set; }
}

public sealed class SubmitResponse
{
    public string? ApplicationId { get; set; }
}

public sealed class DeviceRegistrationResponse
{
    public string DeviceId { get; set; } = "";
    public string DeviceSecret { get; set; } = "";
}
