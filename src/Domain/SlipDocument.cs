/*
 * Pairs a charge with optional QR payload and problem text; HasQr means a payload exists.
 */
namespace SkolskaNaplata.Domain
{
    public sealed record SlipDocument(ChargeData Charge, string QrPayload, string QrProblem)
    {
        public bool HasQr => QrPayload != null;
    }
}
