/*
 * Holds the Kurdish interface text as constants grouped by screen, together with DocumentLabel,
 * which turns a document type key into its display label. A few constants are composite-format
 * templates with {0} or {1} placeholders. Those need string.Format or a similar call with the
 * matching arguments before display. The others are used as they are.
 */
namespace TaxiDriverApp.Services;

/// <summary>
/// Kurdish (Sorani, RTL) UI strings.
/// </summary>
public static class Strings
{
    public const string AppName = "تۆمارکردنی تاکسی";

    public const string Next = "دواتر";
    public const string Back = "گەڕانەوە";
    public const string Retry = "دووبارە هەوڵبدەرەوە";
    public const string Cancel = "پاشگەزبوونەوە";
    public const string PleaseWait = "تکایە چاوەڕێ بکە...";

    public const string GenericError = "هەڵەیەک ڕوویدا. تکایە دووبارە هەوڵبدەرەوە.";
    public const string NoInternet = "پەیوەندی ئینتەرنێت نییە.";
    public const string RequiredField = "ئەم خانەیە پێویستە.";

    public const string Authority = "دەزگای نموونەیی سووتەمەنی";
    public const string Preparing = "ئامادەکردنی بەرنامە...";
    public const string UpdateTitle = "نوێکردنەوەی بەرنامە";
    /// <summary>
    /// Template: {0} takes the new version text.
    /// </summary>
    public const string UpdateVersionLine = "وەشانی نوێ {0}";
    public const string UpdateCalculating = "لێکدانەوە...";
    /// <summary>
    /// Template: {0} takes the remaining number of seconds; the next constant takes minutes in the
    /// same way.
    /// </summary>
    public const string UpdateSecondsLeft = "{0} چرکە ماوە";
    public const string UpdateMinutesLeft = "{0} خولەک ماوە";
    public const string UpdateDoNotClose = "تکایە بەرنامەکە دامەخە تا تەواو دەبێت.";
    public const string BlockedDevice = "ئەم مۆبایلە ڕێگەی پێنەدراوە. پەیوەندی بە نووسینگەوە بکە.";

    // Step 1 — car
    public const string Step1Title = "زانیاری ئۆتۆمبێل";
    public const string Step1Hint = "کۆدیی شۆفێری تەکسی و ژمارەی ئۆتۆمبێلی تەکسی بنووسە";
    public const string CodeCarLabel = "کۆدیی شۆفێری تەکسی";
    public const string CarNumberLabel = "ژمارەی ئۆتۆمبێل تەکسی";
    public const string CarNotFound = "هیچ تاکسییەک بەم کۆد و ژمارەیە نەدۆزرایەوە.";
    public const string CarFound = "ئۆتۆمبێل دۆزرایەوە";

    // Step 2 — RFID
    public const string Step2Title = "کارتی سووتەمەنی";
    public const string TapCard = "کارتەکە بخە پشت مۆبایلەکە";
    public const string NfcOff = "NFC کوژاوەتەوە. تکایە لە ڕێکخستنەکان بیکەرەوە.";
    public const string NfcMissing = "ئەم مۆبایلە NFC ی نییە. پەیوەندی بە نووسینگەوە بکە.";
    public const string OpenSettings = "کردنەوەی ڕێکخستنەکان";
    public const string CardNotFound = "ئەم کارتە لە سیستەمدا نییە.";
    public const string CardVerified = "کارت پەسەندکرا";

    // Step 3 — details
    public const string Step3Title = "زانیاری زیاتر";
    public const string ChassisLabel = "ژ.لاشە(رقم الشاصي)";
    public const string SequenceLabel = "ژمارەی زنجیرەی ئۆتۆمبێل";
    public const string PhoneLabel = "ژمارەی مۆبایل";
    /// <summary>
    /// The placeholder shows the expected shape: 11 characters starting with 07, with X marking
    /// digits, grouped 4, 3 and 4 by spaces.
    /// </summary>
    public const string PhonePlaceholder = "07XX XXX XXXX";
    public const string InvalidPhone = "ژمارەی مۆبایل دروست نییە.";
    public const string ChassisHelper = "ژمارەی لاشە لەسەر دەفتەری ئۆتۆمبێل نووسراوە.";
    public const string ChassisTooShort = "ژمارەی لاشە زۆر کورتە.";
    public const string PhoneHelper = "کۆدێک بۆ ئەم ژمارەیە دەنێردرێت.";

    // Step 3 — plate
    public const string PlateLabel = "ژمارەی پلێتی ئۆتۆمبێل";
    public const string PlateNewFormat = "پلێتی نوێ";
    public const string PlateOldFormat = "پلێتی کۆن (تەنها ژمارە)";
    /// <summary>
    /// Written in Arabic-Indic digits, while PlateSerialHint uses ASCII digits and PlateLetterHint
    /// a Latin letter.
    /// </summary>
    public const string PlateCodeHint = "٢٢";
    public const string PlateLetterHint = "A";
    public const string PlateSerialHint = "12345";
    public const string PlateCityLabel = "شار";
    public const string PlateCityPrompt = "شارەکە هەڵبژێرە";
    public const string PlateInvalid = "ژمارەی پلێت دروست نییە.";
    public const string PlateHelper = "وەک لەسەر پلێتەکە نووسراوە بینووسە.";

    // OTP
    public const string OtpTitle = "پشتڕاستکردنەوەی ژمارە";
    public const string OtpSentTo = "کۆدێک نێردرا بۆ";
    public const string OtpLabel = "کۆدی پشتڕاستکردنەوە";
    public const string OtpResend = "ناردنەوەی کۆد";
    /// <summary>
    /// Template: {0} takes the seconds remaining before resending is allowed.
    /// </summary>
    public const string OtpResendIn = "ناردنەوە دوای {0} چرکە";
    public const string OtpWrong = "کۆدەکە هەڵەیە.";
    public const string OtpExpired = "کۆدەکە بەسەرچووە. کۆدێکی نوێ بخوازە.";

    // Step 4 — documents
    public const string DocsTitle = "وێنەکان";
    public const string DocsHint = "هەموو حەوت وێنەکە پێویستە";
    public const string TakePhoto = "وێنە بگرە";
    public const string Retake = "دووبارە وێنە بگرە";
    public const string CameraDenied = "ڕێگەپێدانی کامێرا پێویستە.";
    public const string Uploading = "ناردنی وێنە...";
    /// <summary>
    /// Template with two arguments in order: {0} is the number completed and {1} is the total.
    /// </summary>
    public const string DocsProgress = "{0} لە {1} تەواوبووە";
    public const string DocPending = "چاوەڕوانی وێنە";
    public const string DocDone = "تەواوبوو";
    public const string DocFailed = "نەنێردرا — دووبارە هەوڵبدەرەوە";
    public const string DocBlurry = "وێنەکە ڕوون نییە. کامێراکە پاکبکەرەوە و دووبارە وێنە بگرە.";
    public const string DocRetakeNeeded = "پێویستە دووبارە وێنە بگیرێت";

    // Document type labels
    public const string DocCarLivePhoto = "وێنەی ئۆتۆمبێل (ڕاستەوخۆ)";
    public const string DocAnnualFront = "دەفتەری ساڵانە(سنوي سيارة) — ڕووی پێشەوە";
    public const string DocAnnualBack = "دەفتەری ساڵانە(سنوي سيارة) — ڕووی دواوە";
    public const string DocCarIdFront = "کارتی کارکردنی تەکسی — ڕووی پێشەوە";
    public const string DocCarIdBack = "کارتی کارکردنی تەکسی — ڕووی دواوە";
    public const string DocNationalFront = "ناسنامەی نیشتمانی — ڕووی پێشەوە";
    public const string DocNationalBack = "ناسنامەی نیشتمانی — ڕووی دواوە";

    // Status
    public const string Submit = "ناردن بۆ پێداچوونەوە";
    public const string SubmitConfirm = "دڵنیایت لە ناردنی زانیارییەکان؟ دوای ناردن ناتوانیت بیگۆڕیت.";
    public const string StatusPending = "زانیارییەکانت نێردران و لە چاوەڕوانی پەسەندکردندان.";
    public const string StatusApproved = "تۆمارکردنەکەت پەسەندکرا.";
    public const string StatusRejected = "تۆمارکردنەکەت ڕەتکرایەوە.";
    public const string StatusPendingTitle = "لە چاوەڕوانیدایە";
    public const string StatusApprovedTitle = "پەسەندکرا";
    public const string StatusRejectedTitle = "ڕەتکرایەوە";
    public const string RefreshStatus = "نوێکردنەوە";
    public const string StartOver = "دەستپێکردنەوە";
    public const string StartOverConfirm = "دڵنیایت لە دەستپێکردنەوەی تۆمارکردن؟";
    public const string DriverNameLabel = "ناوی شۆفێر";
    public const string AlreadyRegistered = "ئەم ئۆتۆمبێلە پێشتر تۆمارکراوە. پەیوەندی بە نووسینگەوە بکە.";
    public const string RegistrationInProgress = "ئەم ئۆتۆمبێلە لە مۆبایلێکی تردا لە تۆمارکردندایە. پەیوەندی بە نووسینگەوە بکە.";
    public const string CardAlreadyUsed = "ئەم کارتە پێشتر بۆ ئۆتۆمبێلێکی تر تۆمارکراوە.";
    public const string AlreadyRegisteredButton = "پێشتر تۆمارکراوم";
    public const string DriverLoginTitle = "چوونەژوورەوە بە کارت";
    public const string DriverLoginHint = "کارتەکەت بخە پشت مۆبایلەکە بۆ بینینی زانیارییەکانت";
    public const string CardNotRegistered = "ئەم کارتە وەک تاکسی تۆمارنەکراوە.";
    public const string MyInfoTitle = "زانیاری من";
    public const string SignOut = "دەرچوون";

    /// <summary>
    /// Matches the seven known keys exactly and case-sensitively, one for each Doc label constant.
    /// Example: "CarIdBack" gives DocCarIdBack. "caridback" or any unknown key reaches the discard
    /// arm and comes back unchanged, so the raw key is shown instead of an error. A null argument
    /// also comes back as null.
    /// </summary>
    public static string DocumentLabel(string docType) => docType switch
    {
        "CarLivePhoto" => DocCarLivePhoto,
        "AnnualRegistrationFront" => DocAnnualFront,
        "AnnualRegistrationBack" => DocAnnualBack,
        "CarIdFront" => DocCarIdFront,
        "CarIdBack" => DocCarIdBack,
        "NationalIdFront" => DocNationalFront,
        "NationalIdBack" => DocNationalBack,
        _ => docType,
    };

    // Driver Info Screen
    public const string LabelFamNo = "ژ.فۆرم نوێ";
    public const string LabelName = "ناو";
    public const string LabelRcNo = "ژ.بنکە";
    public const string LabelCardType = "جۆری کارت";
    public const string LabelCar = "ئۆتۆمبێل";
    public const string LabelCarType = "جۆری ئۆتۆمبێل";
    public const string LabelChassis = "ژ.لاشە(رقم شاصي)";
    public const string LabelPhone = "ژمارەی مۆبایل";
    public const string LabelDistrict = "ناوچە";
    public const string LabelAgent = "ناوی بریکار";
    public const string LabelCardStatus = "دۆخی کارت";
    public const string LabelSupplyState = "دۆخی دابینکردن";

    // Fuel Balance Section
    public const string SectionBalance = "بڕی ئێستا";
    public const string SectionPetrol = "بەنزین";
    public const string LabelCurrentAmount = "بڕی بانزینی بەردەست";
    public const string LabelTotalReceived = "کۆی لیتر وەرگیراو";
    public const string LabelTotalLiter = "ژ.جارەکانی وەرگرتنی بانزین";
    public const string LabelDailyAmount = "بڕی ڕۆژانە";

    // Supply Status
    public const string LabelSupplyStatus = "دۆخی پێدان";
    public const string LabelLastSupply = "دوایین پێدان";
    public const string LabelSupplier = "دابینکەر-وێستگەی بانزین";
    public const string NoSupplyYet = "هێشتا پێنەدراوە";
}
