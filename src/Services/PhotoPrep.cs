using SkiaSharp;

namespace TaxiDriverApp.Services
{
    /// <summary>A prepared photo: encoded Bytes, source Width/Height, Sharpness score and the
    /// size of the original capture in OriginalBytes.</summary>
    public sealed record PreparedPhoto(
        byte[] Bytes,
        int Width,
        int Height,
        double Sharpness,
        long OriginalBytes)
    {
        /// <summary>Shrink factor (original / prepared). 1.0 when original size is unknown (0);
        /// >1.0 when the prepared bytes are smaller than the source.</summary>
        public double ShrunkBy => OriginalBytes != 0
            ? (double)OriginalBytes / Bytes.Length
            : 1.0;
    }

    /// <summary>Request-signing values: device id, timestamp, nonce and signature.</summary>
    public sealed record SignatureHeaders(string DeviceId, string Timestamp, string Nonce, string Signature);
}
