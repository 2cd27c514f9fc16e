// SKELETON: to be written (issue 6).
namespace SkolskaNaplata.Domain;
public static partial class StudentExcelFile { public static string Read(byte[] content) => throw new NotImplementedException(); }
public static partial class PaymentConfirmationExcelFile { public static PaymentConfirmationBatch Read(byte[] content) => throw new NotImplementedException(); }
