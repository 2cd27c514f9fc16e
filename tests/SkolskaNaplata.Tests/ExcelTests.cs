/*
 * Round-trips the program's two spreadsheet formats through real files. A pupil template is saved,
 * filled by editing its XML, read back as tab-separated text and imported. A debt sheet is written
 * from issued charges, one row is marked paid, and the sheet is read back as a payment batch. The
 * third test expects Read to throw on a formula, a missing sheet or an unexpected value in a row.
 * Edit opens a saved workbook and passes its first sheet's rows to a callback, Put replaces one
 * existing cell in place, and Text builds an inline-string cell.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SkolskaNaplata.Domain;

namespace SkolskaNaplata.Tests;

public class ExcelTests
{
    [Fact]
    public void FilledTemplateImportsPupils()
    {
        using var session = new TestSession();
        var path = Path.Combine(session.Folder, "ucenici.xlsx");
        StudentExcelFile.SaveTemplate(path);
        // Row 3 is left out and row 4 skips column D, as Excel writes them.
        Edit(path, (_, rows) => rows.Append(
            new Row(Text("A2", "Ana"), Text("B2", "Petrović"), Text("C2", "v-3")) { RowIndex = 2 },
            new Row(Text("A4", "Marko \"Mare\""), Text("B4", "Jovanović"), Text("C4", "I-1"), Text("E4", "Ne")) { RowIndex = 4 }));

        var text = StudentExcelFile.Read(path);

        // Read yields one tab-separated line per row, from the header down to the last row. Row 2
        // is padded with two empty fields, and the absent row 3 becomes five empty fields. In row
        // 4 the missing D is empty, and the first field is wrapped in quotes with each inner quote
        // doubled.
        Assert.Equal("Ime\tPrezime\tOdeljenje\tInterni broj\tAktivan\nAna\tPetrović\tv-3\t\t\n\t\t\t\t\n\"Marko \"\"Mare\"\"\"\tJovanović\tI-1\t\tNe", text);
        var preview = session.Service.PreviewStudentImport(text);
        Assert.Equal([2, 4], preview.Rows.Select(r => r.Row));
        var result = session.Service.ImportStudents(preview,
            preview.Rows.Select(r => new StudentImportDecision(r.Row, StudentImportAction.Add)).ToList(), "Uvoz iz šablona");
        Assert.Equal(new StudentImportResult(2, 0, 0), result);
        // The lower-case v-3 is stored as V-3, and an empty active column leaves the pupil active.
        Assert.Contains(session.Service.Data.Students, s => s is { FirstName: "Ana", Classroom: "V-3", IsActive: true });
        Assert.Contains(session.Service.Data.Students, s => s is { FirstName: "Marko \"Mare\"", Classroom: "I-1", IsActive: false });
    }

    [Fact]
    public void DebtMarkedPaidIsClosed()
    {
        using var session = new TestSession();
        var charges = IssuedCharges(session);
        var path = Path.Combine(session.Folder, "dugovanja.xlsx");
        // WriteNew returns the number of data rows it wrote, one for each of the two charges.
        Assert.Equal(2, PaymentConfirmationExcelFile.WriteNew(path, session.Service.Data));
        // Excel keeps a typed date as a day number: 46280 is 15.09.2026.
        Edit(path, (_, rows) =>
        {
            // Lower-case da in A2 marks the first charge's row as paid; row 3 is left as written.
            Put(rows, Text("A2", "da"));
            Put(rows, new Cell(new CellValue("46280")) { CellReference = "B2" });
            Put(rows, Text("C2", "Izvod 7"));
            Put(rows, Text("D2", "Stavka 3"));
        });

        var batch = PaymentConfirmationExcelFile.Read(path);

        Assert.Equal(2, batch.ExportedRows);
        var row = Assert.Single(batch.ConfirmedRows);
        // The amount 2500,00 with a decimal comma becomes 250 000 cents, carried as what was owed
        // when the sheet was written.
        Assert.Equal((charges[0].Id, charges[0].Number, 250_000L), (row.ChargeId, row.ChargeNumber, row.ExpectedOutstandingCents));
        var payment = Assert.Single(session.Service.ImportPaymentConfirmations(batch));
        Assert.Equal((new DateOnly(2026, 9, 15), "Izvod 7", "Stavka 3", 250_000L), (payment.Date, payment.Statement, payment.Transaction, payment.AmountCents));
        var data = session.Service.Data;
        Assert.Equal([0L, 250_000L], charges.Select(c => PaymentRules.Outstanding(data, c)));
    }

    [Fact]
    public void AlteredFilesAreRefused()
    {
        using var session = new TestSession();
        var template = Path.Combine(session.Folder, "ucenici.xlsx");
        StudentExcelFile.SaveTemplate(template);
        Edit(template, (_, rows) => rows.Append(new Row(Text("A2", "Ana"), Text("B2", "Petrović"),
            new Cell(new CellFormula("\"V-\"&1"), new CellValue("V-1")) { CellReference = "C2", DataType = CellValues.String }) { RowIndex = 2 }));
        // The cached value V-1 would be a valid classroom, yet the formula alone is enough for a
        // refusal.
        Assert.Contains("C2 sadrži formulu", Assert.Throws<InvalidOperationException>(() => StudentExcelFile.Read(template)).Message);

        IssuedCharges(session);
        // Writes a fresh debt sheet for each case, so every edit starts from an unaltered file,
        // and returns the message Read throws.
        string Refusal(string name, Action<WorkbookPart, SheetData> edit)
        {
            var path = Path.Combine(session.Folder, name + ".xlsx");
            PaymentConfirmationExcelFile.WriteNew(path, session.Service.Data);
            Edit(path, edit);
            return Assert.Throws<InvalidOperationException>(() => PaymentConfirmationExcelFile.Read(path)).Message;
        }
        Assert.Contains("A2 sadrži formulu", Refusal("formula", (_, rows) =>
            Put(rows, new Cell(new CellFormula("\"DA\""), new CellValue("DA")) { CellReference = "A2", DataType = CellValues.String })));
        Assert.Equal("Nedostaje list K900.", Refusal("k900", (workbook, _) =>
        {
            // The sheet is found by name, not by position. Its part is deleted through the
            // relationship id before the entry is removed, so the workbook no longer lists it.
            var sheet = workbook.Workbook!.Sheets!.Elements<Sheet>().Single(s => s.Name?.Value == "K900");
            workbook.DeletePart(sheet.Id!);
            sheet.Remove();
        }));
        // X in A3 is not accepted, and the error message starts with the sheet row number.
        Assert.StartsWith("Red 3:", Refusal("x", (_, rows) => Put(rows, Text("A3", "X"))));
    }

    /// <summary>School, account, purpose, a pupil with two charges, and their slips issued as a PDF.</summary>
    private static List<ChargeData> IssuedCharges(TestSession session)
    {
        var service = session.Service;
        service.SaveSchool("OŠ Vuk Karadžić", "Glavna 1, Beograd");
        var account = new AccountData(Guid.NewGuid(), "Užina", "160-0000000012345-95", "OŠ Vuk Karadžić", true);
        service.SaveAccount(account, "", session.Approve("account", AdministrationService.AccountApprovalPayload(account, "")));
        var purpose = new PurposeData(Guid.NewGuid(), "Užina", "Užina", account.Id, "189", "97", "Godina–broj učenika", true);
        service.SavePurpose(purpose, "");
        var student = service.SaveStudent(new StudentDraft(null, "Ana", "Petrović", "V-3", true), "");
        var charges = new[] { "09/2026", "10/2026" }.Select(period => service.SaveCharge(new ChargeDraft(
            student.Id, purpose.Id, account.Id, "2500,00", period, "", new DateOnly(2026, 9, 1), new DateOnly(2026, 9, 15)))).ToList();
        service.ExportSlipPdf(Path.Combine(session.Folder, "uplatnice.pdf"), charges.Select(c => c.Id).ToList());
        return charges;
    }

    /// <summary>Edits the first sheet of a saved workbook through the Open XML SDK.</summary>
    private static void Edit(string path, Action<WorkbookPart, SheetData> edit)
    {
        using var document = SpreadsheetDocument.Open(path, true);
        var workbook = document.WorkbookPart!;
        var first = workbook.Workbook!.Sheets!.Elements<Sheet>().First();
        edit(workbook, ((WorksheetPart)workbook.GetPartById(first.Id!)).Worksheet!.GetFirstChild<SheetData>()!);
    }

    private static void Put(SheetData rows, Cell cell)
    {
        // Single throws unless exactly one cell has the reference, so Put can only replace cells
        // the writer produced. New rows are appended instead.
        var old = rows.Descendants<Cell>().Single(c => c.CellReference?.Value == cell.CellReference!.Value);
        old.InsertAfterSelf(cell);
        old.Remove();
    }

    /// <summary>
    /// An inline string keeps the text inside the cell itself, so the shared string table needs no
    /// edit.
    /// </summary>
    private static Cell Text(string reference, string value) =>
        new(new InlineString(new DocumentFormat.OpenXml.Spreadsheet.Text(value))) { CellReference = reference, DataType = CellValues.InlineString };
}
