/*
 * Holds the data shapes that System.Text.Json maps to and from JSON. Every property is bound to a
 * fixed camelCase key by JsonPropertyName, so renaming a C# property leaves its JSON name
 * unchanged. RegistrationStatusResponse carries a registration's state, verification flags and
 * document lists. TaxiDriverInfoResponse carries driver, card, car, plate and petrol details.
 * DocumentTypes holds the string keys for the seven document kinds.
 */
using System.Text.Json.Serialization;

namespace TaxiDriverApp.Services;

/// <summary>
/// Holds a registration's status. The nullable strings and the timestamp stay null when their key
/// is missing from the JSON, and the boolean flags stay false.
/// </summary>
public sealed class RegistrationStatusResponse
{
    [JsonPropertyName("codeCar")]
    public string? CodeCar { get; set; }

    [JsonPropertyName("carNumber")]
    public string? CarNumber { get; set; }

    [JsonPropertyName("fullName")]
    public string? FullName { get; set; }

    /// <summary>
    /// Defaults to an empty string, so an absent status reads as "" rather than null.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    /// <summary>
    /// Like Status, starts as an empty string, which covers the case where the JSON has no
    /// registrationId key.
    /// </summary>
    [JsonPropertyName("registrationId")]
    public string RegistrationId { get; set; } = "";

    [JsonPropertyName("cardVerified")]
    public bool CardVerified { get; set; }

    [JsonPropertyName("chassisNumber")]
    public string? ChassisNumber { get; set; }

    [JsonPropertyName("carSequence")]
    public string? CarSequence { get; set; }

    [JsonPropertyName("phoneHint")]
    public string? PhoneHint { get; set; }

    [JsonPropertyName("carVerified")]
    public bool CarVerified { get; set; }

    [JsonPropertyName("rfidVerified")]
    public bool RfidVerified { get; set; }

    [JsonPropertyName("phoneVerified")]
    public bool PhoneVerified { get; set; }

    [JsonPropertyName("otpRequired")]
    public bool OtpRequired { get; set; }

    /// <summary>
    /// Starts as an empty array, so a response without this key still gives a Length of 0. The
    /// entries are plain strings that can be matched against the DocumentTypes constants.
    /// </summary>
    [JsonPropertyName("uploadedDocuments")]
    public string[] UploadedDocuments { get; set; } = Array.Empty<string>();

    [JsonPropertyName("missingDocuments")]
    public string[] MissingDocuments { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Nullable, so an absent timestamp stays null instead of becoming DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("submittedAtUtc")]
    public DateTime? SubmittedAtUtc { get; set; }

    [JsonPropertyName("reviewNote")]
    public string? ReviewNote { get; set; }
}

/// <summary>
/// پاسخ جستجوی راننده تاکسی.
/// </summary>
public sealed class TaxiDriverInfoResponse
{
    [JsonPropertyName("famNo")]
    public string? FamNo { get; set; }

    [JsonPropertyName("fullName")]
    public string? FullName { get; set; }

    [JsonPropertyName("rcNo")]
    public string? RcNo { get; set; }

    [JsonPropertyName("fdAgNo")]
    public string? FdAgNo { get; set; }

    [JsonPropertyName("agentName")]
    public string? AgentName { get; set; }

    [JsonPropertyName("district")]
    public string? District { get; set; }

    [JsonPropertyName("cardType")]
    public string? CardType { get; set; }

    [JsonPropertyName("cardStatus")]
    public string? CardStatus { get; set; }

    [JsonPropertyName("supplyState")]
    public string? SupplyState { get; set; }

    [JsonPropertyName("codeCar")]
    public string? CodeCar { get; set; }

    [JsonPropertyName("carNumber")]
    public string? CarNumber { get; set; }

    [JsonPropertyName("driverName")]
    public string? DriverName { get; set; }

    [JsonPropertyName("carType")]
    public string? CarType { get; set; }

    /// <summary>
    /// A nullable int, so an absent model stays null rather than becoming 0.
    /// </summary>
    [JsonPropertyName("carModel")]
    public int? CarModel { get; set; }

    [JsonPropertyName("carLine")]
    public string? CarLine { get; set; }

    [JsonPropertyName("chassisNumber")]
    public string? ChassisNumber { get; set; }

    [JsonPropertyName("carSequence")]
    public string? CarSequence { get; set; }

    /// <summary>شماره همراه</summary>
    [JsonPropertyName("phoneHint")]
    public string? PhoneHint { get; set; }

    [JsonPropertyName("plateFull")]
    public string? PlateFull { get; set; }

    [JsonPropertyName("plateCity")]
    public string? PlateCity { get; set; }

    /// <summary>
    /// The petrol counters are nullable ints, so a missing amount stays distinct from a real zero.
    /// </summary>
    [JsonPropertyName("currentPetrolAmount")]
    public int? CurrentPetrolAmount { get; set; }

    [JsonPropertyName("totalReceivedPetrol")]
    public int? TotalReceivedPetrol { get; set; }

    [JsonPropertyName("totalReceivedPetrolLiter")]
    public int? TotalReceivedPetrolLiter { get; set; }

    [JsonPropertyName("newTotalReceivedPetrolLiter")]
    public int? NewTotalReceivedPetrolLiter { get; set; }

    [JsonPropertyName("petrolSupplyStatus")]
    public string? PetrolSupplyStatus { get; set; }

    [JsonPropertyName("petrolLastSupplyDate")]
    public DateTime? PetrolLastSupplyDate { get; set; }

    [JsonPropertyName("petrolSupplierName")]
    public string? PetrolSupplierName { get; set; }

    [JsonPropertyName("approvedAtUtc")]
    public DateTime? ApprovedAtUtc { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }
}

/// <summary>
/// Gives fixed names to the kinds of registration document. Each constant's value is the same text
/// as its identifier.
/// </summary>
public static class DocumentTypes
{
    public const string CarLivePhoto = "CarLivePhoto";
    public const string AnnualRegistrationFront = "AnnualRegistrationFront";
    public const string AnnualRegistrationBack = "AnnualRegistrationBack";
    public const string CarIdFront = "CarIdFront";
    public const string CarIdBack = "CarIdBack";
    public const string NationalIdFront = "NationalIdFront";
    public const string NationalIdBack = "NationalIdBack";

    /// <summary>
    /// Lists all seven constants, each once, in declaration order, so callers can walk every
    /// document kind.
    /// </summary>
    public static readonly string[] All =
    [
        CarLivePhoto, AnnualRegistrationFront, AnnualRegistrationBack,
        CarIdFront, CarIdBack, NationalIdFront, NationalIdBack
    ];
}
