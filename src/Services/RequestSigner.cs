/*
 * Sign stamps each request with the current Unix time and a fresh random nonce. It builds the
 * canonical text through BuildCanonicalString, computes an HMAC over it, and returns the device
 * id, timestamp, nonce and signature as SignatureHeaders. A verifier gets the same signature only
 * if it rebuilds byte-identical text, so field order, casing and the separator must stay as they
 * are.
 */
using System.Security.Cryptography;
using System.Text;

namespace TaxiDriverApp.Services;

/// <summary>
/// Signs API requests with the device secret, a timestamp and a nonce.
///
/// Canonical form:
///   upper(METHOD) \n pathAndQuery \n timestamp \n nonce \n sha256(body)
///   signature = base64( HMAC-SHA256(deviceSecret, canonical) )
/// </summary>
public static class RequestSigner
{
    public static string BuildCanonicalString(
        string method,
        string pathAndQuery,
        string timestamp,
        string nonce,
        ReadOnlySpan<byte> body)
    {
        // Hashes the body as lowercase hex; an empty body still yields the fixed digest of zero
        // bytes.
        var bodyHash = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();

        ReadOnlySpan<string> parts =
        [
            method.ToUpperInvariant(),
            pathAndQuery,
            timestamp,
            nonce,
            bodyHash,
        ];
        // Fields are joined with a bare \n and there is no trailing newline.
        return string.Join('\n', parts);
    }

    public static SignatureHeaders Sign(
        string deviceId,
        string base64Secret,
        string method,
        string pathAndQuery,
        byte[] body,
        DateTimeOffset? now = null)
    {
        // Passing now fixes the timestamp for repeatable output, but the nonce stays random on
        // every call.
        var timestamp = (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds().ToString();
        // The 16 random bytes become 32 lowercase hex characters.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var canonical = BuildCanonicalString(method, pathAndQuery, timestamp, nonce, body);

        // The secret must be valid base64; otherwise FromBase64String throws FormatException
        // before any signing happens.
        using var hmac = new HMACSHA256(Convert.FromBase64String(base64Secret));
        var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical)));

        return new SignatureHeaders(deviceId, timestamp, nonce, signature);
    }
}
