using Xunit;
using BridaVan.Operations.Run.Engine.Imaging;
using BridaVan.Operations.Run.Engine.Totp;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using ZXing;
using ZXing.QrCode;

namespace BridaVan.Tests.Engine;

public class TotpTests
{
    // RFC 6238 appendix B: the ASCII key "12345678901234567890" (base32 below), SHA-1, 30 s steps.
    private const string RfcKey = "GEZD GNBV GY3T QOJQ GEZD GNBV GY3T QOJQ";

    [Theory]
    [InlineData(59L, "287082", 1)]
    [InlineData(1111111109L, "081804", 1)]
    [InlineData(1234567890L, "005924", 30)]
    public void Current_code_follows_rfc_6238(long now, string code, int remaining)
    {
        // The clock gives seconds. The remaining time is 30 minus (now mod 30): 59 → 1, 1111111109
        // → 1, and 1234567890 → 30.
        var codes = new AuthenticatorCodes(new Dictionary<string, string> { ["bank"] = RfcKey }, () => now);

        var current = codes.Current("bank");

        Assert.Equal(new AuthenticatorCode(code, remaining), current);
        // Names match exactly, so a different case or a trailing space finds nothing and gives
        // null instead of throwing.
        Assert.Null(codes.Current("Bank "));
    }

    [Fact]
    public void Setup_key_of_impossible_length_is_refused()
    {
        // Nine base32 characters leave a remainder of 1 mod 8, a length no byte count can produce.
        Assert.Throws<System.FormatException>(() => TotpCodes.DecodeSetupKey("GEZDGNBVG"));
        Assert.False(TotpCodes.IsUsableSetupKey("GEZDGNBVG"));
    }

    [Fact]
    public void Qr_screenshot_gives_the_setup_key_and_name()
    {
        const string uri = "otpauth://totp/Acme%20Corp:jane@example.com?secret=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ&issuer=Acme%20Corp";
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new QrCodeEncodingOptions { Width = 240, Height = 240, Margin = 2 },
        };
        var pixels = writer.Write(uri);
        using var image = Image.LoadPixelData<Bgra32>(pixels.Pixels, pixels.Width, pixels.Height);
        using var png = new MemoryStream();
        image.SaveAsPng(png);

        var scanned = OtpAuthUri.Parse(QrImages.Decode(png.ToArray()));

        // The name joins issuer and account, with each space, ':', '@' and '.' turned into '_'.
        Assert.Equal(new OtpAuthUri("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", "Acme_Corp_jane_example_com"), scanned);
        // Bytes that are not an image throw rather than give an empty result.
        Assert.Throws<InvalidOperationException>(() => QrImages.Decode([1, 2, 3, 4]));
    }
}
