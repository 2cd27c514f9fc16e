using System.Windows.Media.Imaging;
using QRCoder;

namespace SkolskaNaplata;

/// <summary>
/// The otpauth:// address an authenticator app scans, drawn as a QR code.
/// </summary>
public static class AuthenticatorQr
{
    private const string Issuer = "Školska naplata";

    public static BitmapImage Create(string username, string secret)
    {
        // The issuer appears both in the label and as a parameter. Algorithm, digit count and
        // period are fixed at SHA1, 6 and 30 seconds.
        var uri = $"otpauth://totp/{Uri.EscapeDataString(Issuer)}:{Uri.EscapeDataString(username)}?secret={secret}&issuer={Uri.EscapeDataString(Issuer)}&algorithm=SHA1&digits=6&period=30";
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(uri, QRCodeGenerator.ECCLevel.M);
        using var qr = new PngByteQRCode(data);
        using var stream = new MemoryStream(qr.GetGraphic(6));
        BitmapImage image = new();
        image.BeginInit();
        // OnLoad reads the pixels during EndInit, so the stream can be disposed on return. Freeze
        // lets the image be used from other threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
