/*
 * Validates a charge and builds its pipe-delimited QR payment payload, then encodes the payload
 * with QRCoder. BuildPayload runs its checks in a fixed order and throws InvalidOperationException
 * at the first one that fails. PreviewCore turns that failure into a slip that carries the error
 * message. Encode is the single encoding path, so BuildPayload and Png apply the same version
 * limit.
 */
using System.Globalization;
using QRCoder;

namespace SkolskaNaplata.Domain;

public static class IpsQr
{
    public const string SpecificationUrl = "https://www.nbs.rs/export/sites/NBS_site/documents/propisi/propisi-ps/odluka_transfer_2018_prilog.pdf";
    private const string SpecialCharacters = "!()/@}“):[~#*;]„$+<^”%,=_\"&->`’‘.?{'";

    /// <summary>
    /// A cancelled charge throws to the caller instead of producing a slip without a QR code.
    /// </summary>
    public static SlipDocument Preview(ChargeData charge) => charge.Cancellation is not null ? throw new InvalidOperationException("Stornirano zaduženje ne može imati novu uplatnicu.") : PreviewCore(charge);

    private static SlipDocument PreviewCore(ChargeData charge)
    {
        // A validation failure gives a slip with a null payload and the exception message; success
        // leaves the message empty.
        try { return new(charge, BuildPayload(charge), ""); }
        catch (InvalidOperationException ex) { return new(charge, null, ex.Message); }
    }

    public static string BuildPayload(ChargeData c)
    {
        if (c.Cancellation is not null) throw new InvalidOperationException("Stornirano zaduženje ne može imati QR.");
        var account = DataRules.AccountNumber(c.AccountNumber).Replace("-", "");
        if (account.StartsWith("840", StringComparison.Ordinal)) throw new InvalidOperationException("QR za račun 840 je blokiran dok se ne potvrde pravila Uprave za trezor. PDF ostaje dostupan bez QR koda.");
        // The hyphen-free account digits, read as one number, must leave remainder 1 modulo 97.
        if (Remainder(account) != 1) throw new InvalidOperationException("Kontrolne cifre računa nisu ispravne; QR nije generisan.");
        Text(c.Recipient, "primalac", 70, true);
        Text(c.PaymentPurpose, "svrha", 35, false);
        if (!System.Text.RegularExpressions.Regex.IsMatch(c.PaymentCode ?? "", "^[12][0-9]{2}$")) throw new InvalidOperationException("QR šifra plaćanja mora imati tri cifre i početi sa 1 ili 2. Osnov naplate mora biti posebno potvrđen.");
        if (c.AmountCents is < 1 or > ChargeRules.MaximumAmountCents) throw new InvalidOperationException("Iznos zaduženja nije podržan.");
        if (!ReferenceNumbers.Matches(c)) throw new InvalidOperationException("Poziv na broj ne odgovara sačuvanom pravilu.");
        // Cents become a comma-decimal string: 12345 becomes "123,45", so the field reads
        // RSD123,45.
        var amount = (c.AmountCents / 100m).ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
        var payload = $"K:PR|V:01|C:1|R:{account}|N:{c.Recipient}|I:RSD{amount}|SF:{c.PaymentCode}|S:{c.PaymentPurpose}|RO:{c.Model}{c.Reference}";
        // The limit counts UTF-8 bytes, so non-ASCII letters use it up faster than the character
        // limits suggest.
        if (System.Text.Encoding.UTF8.GetByteCount(payload) > 331) throw new InvalidOperationException("QR sadržaj prelazi 331 UTF-8 bajt. Sačuvani tekst nije skraćen.");
        // Encoding here makes BuildPayload fail early if the payload would need a QR version above
        // 13.
        using var unused = Encode(payload);
        return payload;
    }
    private static void Text(string text, string label, int maximum, bool multiline)
    {
        // Length is measured before CRLF is normalized, so each CRLF line break counts as two
        // characters.
        if (string.IsNullOrWhiteSpace(text) || text.Length > maximum)
            throw new InvalidOperationException($"QR polje {label} mora imati 1–{maximum} znakova. Sačuvani tekst nije skraćen.");
        var visible = text.Replace("\r\n", "\n");
        // A character passes if it is a letter, a digit, a space, listed punctuation, or a line
        // feed in a multiline field; the recipient may have at most three lines and the purpose
        // only one.
        if (visible.Any(c => !char.IsLetterOrDigit(c) && c != ' ' && !SpecialCharacters.Contains(c) && (!multiline || c != '\n')) || visible.Split('\n').Length > (multiline ? 3 : 1))
            throw new InvalidOperationException($"QR polje {label} sadrži nedozvoljen znak ili previše redova. Koristite slova, cifre i podržane znakove, npr. običnu crticu (-).");
    }

    private static int Remainder(string digits)
    {
        var remainder = 0;
        // Reduces after each digit, so long inputs never overflow; for "98", 9 then 98 % 97 gives
        // 1.
        foreach (var c in digits) remainder = (remainder * 10 + c - '0') % 97;
        return remainder;
    }

    public static QRCodeData Encode(string payload)
    {
        using var generator = new QRCodeGenerator();
        var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M, true, false, QRCodeGenerator.EciMode.Utf8);
        // The caller owns the returned data and must dispose it; rejected data is disposed here.
        if (data.Version > 13) { data.Dispose(); throw new InvalidOperationException("QR prelazi podržanu verziju 13."); }
        return data;
    }
    /// <summary>
    /// Renders the QR code at six pixels per module.
    /// </summary>
    public static byte[] Png(string payload) { using var data = Encode(payload); using var qr = new PngByteQRCode(data); return qr.GetGraphic(6); }
}
