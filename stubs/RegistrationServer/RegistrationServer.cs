// Stand-in for the registration server that the app's ApiClient calls, and for the office staff who
// review what drivers send. Everything but the taxis (taxis.json) is kept in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Extensions;

public static class RegistrationServer
{
    private static readonly string[] DocumentTypes =
    [
        "CarLivePhoto", "AnnualRegistrationFront", "AnnualRegistrationBack",
        "CarIdFront", "CarIdBack", "NationalIdFront", "NationalIdBack",
    ];

    /// <summary>Settings: ApiKey, OtpRequired, UpdateVersion, ApkSize, Taxis (the data file).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        // Request logs would bury the SMS lines; the start-up lines stay.
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var config = builder.Configuration;
        var app = builder.Build();

        var taxis = JsonSerializer.Deserialize<List<JsonObject>>(
            File.ReadAllText(config["Taxis"] ?? Path.Combine(AppContext.BaseDirectory, "taxis.json")))!;
        var otpRequired = config.GetValue("OtpRequired", true);
        var state = new State(otpRequired);
        var apiKey = config["ApiKey"] ?? "<API_KEY>";

        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            if (!path.StartsWith("/api/") || path == "/api/devices/register")
            {
                await next();
                return;
            }
            var refusal = await state.CheckSignatureAsync(ctx);
            if (refusal is not null)
                await refusal.ExecuteAsync(ctx);
            else
                await next();
        });

        app.MapPost("/api/devices/register", (JsonObject body) =>
        {
            if ((string?)body["apiKey"] != apiKey)
                return Fail(401, "invalid_api_key", "The API key is not valid.");
            lock (state)
            {
                var device = new Device(Id(), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
                state.Devices[device.Id] = device;
                return Results.Json(new { deviceId = device.Id, deviceSecret = device.Secret });
            }
        });

        app.MapGet("/api/registration", (HttpContext ctx) =>
        {
            lock (state)
            {
                var reg = state.Registrations.LastOrDefault(r => r.DeviceId == DeviceOf(ctx).Id);
                return reg is null ? Results.NoContent() : Results.Json(StatusOf(reg, otpRequired));
            }
        });

        app.MapPost("/api/registration/car", (HttpContext ctx, JsonObject body) =>
        {
            var code = ((string?)body["codeCar"])?.Trim();
            var number = ((string?)body["carNumber"])?.Trim();
            lock (state)
            {
                var taxi = taxis.FirstOrDefault(t => (string?)t["codeCar"] == code && (string?)t["carNumber"] == number);
                if (taxi is null)
                    return Fail(404, "car_not_found", "No taxi has this code and number.");
                var ofTaxi = state.Registrations.Where(r => r.Taxi == taxi).ToList();
                if (ofTaxi.Any(r => r.Status is "PendingReview" or "Approved"))
                    return Fail(409, "already_registered", "This taxi is already registered.");
                var reg = ofTaxi.FirstOrDefault(r => r.Status == "Draft");
                if (reg is not null && reg.DeviceId != DeviceOf(ctx).Id)
                    return Fail(409, "registration_in_progress", "This taxi is being registered on another phone.");
                if (reg is null)
                {
                    reg = new Registration(Id(), DeviceOf(ctx).Id, taxi);
                    state.Registrations.Add(reg);
                }
                return Results.Json(new
                {
                    registrationId = reg.Id, status = reg.Status,
                    fullName = taxi["fullName"], codeCar = taxi["codeCar"], carNumber = taxi["carNumber"],
                    carType = taxi["carType"], carModel = taxi["carModel"], carLine = taxi["carLine"],
                });
            }
        });

        app.MapPost("/api/registration/{id}/card", (HttpContext ctx, string id, JsonObject body) =>
            state.OnDraft(ctx, id, reg =>
            {
                var card = taxis.FirstOrDefault(t =>
                    string.Equals((string?)t["cardUid"], (string?)body["uid"], StringComparison.OrdinalIgnoreCase));
                if (card is null)
                    return Fail(404, "card_not_found", "This card is not in the system.");
                if (card != reg.Taxi)
                    return Fail(409, "card_already_used", "This card belongs to another taxi.");
                reg.CardVerified = true;
                return Results.Json(new { cardHolderName = card["cardHolderName"] });
            }));

        app.MapPost("/api/registration/{id}/details", (HttpContext ctx, string id, JsonObject body) =>
            state.OnDraft(ctx, id, reg =>
            {
                var chassis = (string?)body["chassisNumber"];
                var sequence = (string?)body["carSequence"];
                var phone = (string?)body["phone"];
                if (!reg.CardVerified)
                    return Fail(409, "card_not_verified", "The fuel card is not verified yet.");
                if (string.IsNullOrWhiteSpace(chassis) || string.IsNullOrWhiteSpace(sequence) || string.IsNullOrWhiteSpace(phone))
                    return Fail(400, "invalid_details", "Chassis number, car sequence and phone are required.");
                if (phone != reg.Phone)
                    reg.PhoneVerified = false;
                (reg.ChassisNumber, reg.CarSequence, reg.Phone) = (chassis, sequence, phone);
                return Results.Json(new { otpRequired, phoneHint = reg.PhoneHint });
            }));

        app.MapPost("/api/registration/{id}/otp", (HttpContext ctx, string id) =>
            state.OnDraft(ctx, id, reg =>
            {
                if (reg.Phone is null)
                    return Fail(409, "no_phone", "No phone number was given.");
                var wait = 60 - (int)(DateTime.UtcNow - reg.OtpIssuedAt).TotalSeconds;
                if (wait > 0)
                    return Fail(429, "otp_rate_limited", "A code was sent a moment ago.", wait);
                reg.Otp = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                reg.OtpIssuedAt = DateTime.UtcNow;
                // The outbox stands in for the SMS gateway.
                state.Outbox.Add(new JsonObject { ["phone"] = reg.Phone, ["code"] = reg.Otp, ["sentAtUtc"] = reg.OtpIssuedAt });
                Console.WriteLine($"SMS to {reg.Phone}: {reg.Otp}");
                return Results.Json(new { phoneHint = reg.PhoneHint, resendAfterSeconds = 60 });
            }));

        app.MapPost("/api/registration/{id}/otp/verify", (HttpContext ctx, string id, JsonObject body) =>
            state.OnDraft(ctx, id, reg =>
            {
                if (reg.Otp is null)
                    return Fail(400, "no_active_code", "No code is waiting; ask for a new one.");
                if (DateTime.UtcNow - reg.OtpIssuedAt > TimeSpan.FromMinutes(5))
                    return Fail(400, "code_expired", "The code has expired.");
                if ((string?)body["code"] != reg.Otp)
                    return Fail(400, "code_incorrect", "The code is not right.");
                reg.Otp = null;
                reg.PhoneVerified = true;
                return Results.Json(new { phoneVerified = true });
            }));

        app.MapPost("/api/registration/{id}/documents", async (HttpContext ctx, string id) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var docType = (string?)form["docType"];
            var file = form.Files["file"];
            var bytes = new MemoryStream();
            if (file is not null)
                await file.CopyToAsync(bytes);
            return state.OnDraft(ctx, id, reg =>
            {
                if (!DocumentTypes.Contains(docType))
                    return Fail(400, "unknown_document", "Unknown document type.");
                if (bytes.Length == 0)
                    return Fail(400, "no_file", "The photo is missing.");
                reg.Documents[docType!] = bytes.ToArray();
                return Results.Json(new { docType });
            });
        }).DisableAntiforgery();

        app.MapPost("/api/registration/{id}/submit", (HttpContext ctx, string id) =>
            state.OnDraft(ctx, id, reg =>
            {
                if (!reg.CardVerified || reg.ChassisNumber is null || (otpRequired && !reg.PhoneVerified)
                    || DocumentTypes.Any(d => !reg.Documents.ContainsKey(d)))
                    return Fail(409, "incomplete", "Some steps or documents are missing.");
                reg.Status = "PendingReview";
                reg.SubmittedAtUtc = DateTime.UtcNow;
                reg.ApplicationId = $"APP-{state.Registrations.Count(r => r.ApplicationId is not null) + 1:D5}";
                return Results.Json(new { applicationId = reg.ApplicationId });
            }));

        app.MapPost("/api/driver/card-login", (JsonObject body) =>
        {
            lock (state)
            {
                var reg = state.Registrations.FirstOrDefault(r => r.Status == "Approved"
                    && string.Equals((string?)r.Taxi["cardUid"], (string?)body["uid"], StringComparison.OrdinalIgnoreCase));
                if (reg is null)
                    return Fail(404, "not_registered", "This card is not registered as a taxi.");
                var info = reg.Taxi.DeepClone().AsObject();
                info["driverName"] = reg.Taxi["fullName"]?.DeepClone();
                info["chassisNumber"] = reg.ChassisNumber;
                info["carSequence"] = reg.CarSequence;
                info["phoneHint"] = reg.PhoneHint;
                info["approvedAtUtc"] = reg.ApprovedAtUtc;
                info["status"] = reg.Status;
                info.Remove("cardUid");
                return Results.Json(info);
            }
        });

        // The office side, unsigned: the staff who review registrations.
        app.MapGet("/office/registrations", () =>
        {
            lock (state)
                return Results.Json(state.Registrations.Select(r => StatusOf(r, otpRequired)).ToList());
        });
        app.MapPost("/office/registrations/{id}/approve", (string id) =>
            state.Review(id, "Approved", null));
        app.MapPost("/office/registrations/{id}/reject", (string id, JsonObject body) =>
            state.Review(id, "Rejected", (string?)body["note"]));
        app.MapPost("/office/devices/{id}/block", (string id) =>
        {
            lock (state)
            {
                if (!state.Devices.TryGetValue(id, out var device))
                    return Fail(404, "unknown_device", "No such device.");
                device.Blocked = true;
                return Results.Ok();
            }
        });
        app.MapGet("/office/sms", () =>
        {
            lock (state)
                return Results.Json(state.Outbox);
        });

        // The update files that the app's UpdateService reads.
        app.MapGet("/versionTaxi.txt", () => Results.Text(config["UpdateVersion"] ?? "1.0.0"));
        app.MapGet("/TaxiDriver.apk", () =>
            Results.File(new byte[config.GetValue("ApkSize", 2 * 1024 * 1024)], "application/vnd.android.package-archive"));

        return app;
    }

    private static IResult Fail(int status, string code, string message, int? retryAfterSeconds = null) =>
        Results.Json(new { code, message, retryAfterSeconds }, statusCode: status);

    private static string Id() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    private static Device DeviceOf(HttpContext ctx) => (Device)ctx.Items["device"]!;

    private static object StatusOf(Registration reg, bool otpRequired) => new
    {
        registrationId = reg.Id, deviceId = reg.DeviceId, status = reg.Status,
        codeCar = reg.Taxi["codeCar"], carNumber = reg.Taxi["carNumber"], fullName = reg.Taxi["fullName"],
        carVerified = true, cardVerified = reg.CardVerified, rfidVerified = reg.CardVerified,
        chassisNumber = reg.ChassisNumber, carSequence = reg.CarSequence, phoneHint = reg.PhoneHint,
        phoneVerified = reg.PhoneVerified, otpRequired,
        uploadedDocuments = DocumentTypes.Where(reg.Documents.ContainsKey),
        missingDocuments = DocumentTypes.Where(d => !reg.Documents.ContainsKey(d)),
        submittedAtUtc = reg.SubmittedAtUtc, reviewNote = reg.ReviewNote, applicationId = reg.ApplicationId,
    };

    private sealed record Device(string Id, string Secret)
    {
        public bool Blocked { get; set; }
        public HashSet<string> Nonces { get; } = [];
    }

    private sealed class Registration(string id, string deviceId, JsonObject taxi)
    {
        public string Id { get; } = id;
        public string DeviceId { get; } = deviceId;
        public JsonObject Taxi { get; } = taxi;
        public string Status { get; set; } = "Draft";
        public bool CardVerified { get; set; }
        public string? ChassisNumber { get; set; }
        public string? CarSequence { get; set; }
        public string? Phone { get; set; }
        public bool PhoneVerified { get; set; }
        public string? Otp { get; set; }
        public DateTime OtpIssuedAt { get; set; }
        public Dictionary<string, byte[]> Documents { get; } = [];
        public DateTime? SubmittedAtUtc { get; set; }
        public DateTime? ApprovedAtUtc { get; set; }
        public string? ReviewNote { get; set; }
        public string? ApplicationId { get; set; }

        public string? PhoneHint => Phone is { Length: >= 8 } p ? $"{p[..4]} *** {p[^4..]}" : Phone;
    }

    private sealed class State(bool otpRequired)
    {
        public bool OtpRequired { get; } = otpRequired;
        public Dictionary<string, Device> Devices { get; } = [];
        public List<Registration> Registrations { get; } = [];
        public List<JsonObject> Outbox { get; } = [];

        /// <summary>Recomputes the app's canonical string (method, path and query, timestamp, nonce,
        /// SHA-256 of the body) with the device's secret; null when the call may go on.</summary>
        public async Task<IResult?> CheckSignatureAsync(HttpContext ctx)
        {
            var request = ctx.Request;
            request.EnableBuffering();
            var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            request.Body.Position = 0;

            var deviceId = (string?)request.Headers["X-Device-Id"];
            var timestamp = (string?)request.Headers["X-Timestamp"] ?? "";
            var nonce = (string?)request.Headers["X-Nonce"] ?? "";
            lock (this)
            {
                if (deviceId is null || !Devices.TryGetValue(deviceId, out var device))
                    return Fail(401, "unknown_device", "This phone is not known.");
                if (device.Blocked)
                    return Fail(403, "device_blocked", "This phone is blocked.");
                if (!long.TryParse(timestamp, out var seconds)
                    || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > 300)
                    return Fail(401, "bad_timestamp", "The request time is too far off.");

                var canonical = string.Join('\n', request.Method.ToUpperInvariant(), request.GetEncodedPathAndQuery(),
                    timestamp, nonce, Convert.ToHexString(SHA256.HashData(body.ToArray())).ToLowerInvariant());
                var expected = HMACSHA256.HashData(Convert.FromBase64String(device.Secret), Encoding.UTF8.GetBytes(canonical));
                var given = TryBase64((string?)request.Headers["X-Signature"]) ?? [];
                if (!CryptographicOperations.FixedTimeEquals(expected, given))
                    return Fail(401, "bad_signature", "The request signature is wrong.");
                if (!device.Nonces.Add(nonce))
                    return Fail(401, "nonce_reused", "This request was already seen.");
                ctx.Items["device"] = device;
                return null;
            }
        }

        /// <summary>Runs a step on the phone's own draft registration.</summary>
        public IResult OnDraft(HttpContext ctx, string id, Func<Registration, IResult> step)
        {
            lock (this)
            {
                var reg = Registrations.FirstOrDefault(r => r.Id == id && r.DeviceId == DeviceOf(ctx).Id);
                if (reg is null)
                    return Fail(404, "registration_not_found", "No such registration on this phone.");
                if (reg.Status != "Draft")
                    return Fail(409, "not_draft", "This registration was already sent.");
                return step(reg);
            }
        }

        public IResult Review(string id, string status, string? note)
        {
            lock (this)
            {
                var reg = Registrations.FirstOrDefault(r => r.Id == id);
                if (reg is null || reg.Status != "PendingReview")
                    return Fail(404, "registration_not_found", "No registration waits for review under this id.");
                reg.Status = status;
                reg.ReviewNote = note;
                reg.ApprovedAtUtc = status == "Approved" ? DateTime.UtcNow : null;
                return Results.Json(StatusOf(reg, OtpRequired));
            }
        }

        private static byte[]? TryBase64(string? text)
        {
            try { return text is null ? null : Convert.FromBase64String(text); }
            catch (FormatException) { return null; }
        }
    }
}
