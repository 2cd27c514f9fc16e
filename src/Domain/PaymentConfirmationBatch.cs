/*
 * Immutable records that group payment rows confirmed against charges under one export identifier.
 */
namespace SkolskaNaplata.Domain;

public sealed record PaymentConfirmationRow(
    Guid ChargeId,
    int ChargeNumber,
    string StudentNumber,
    string StudentName,
    string Classroom,
    string PaymentPurpose,
    string AccountNumber,
    string Model,
    string Reference,
    long ExpectedOutstandingCents,
    DateOnly PaymentDate,
    string Statement,
    string Transaction,
    string Note);

/// <summary>
/// ExportedRows is a separate count, and nothing here ties it to ConfirmedRows.Count.
/// </summary>
public sealed record PaymentConfirmationBatch(
    Guid ExportId,
    int ExportedRows,
    IReadOnlyList<PaymentConfirmationRow> ConfirmedRows);
