using System.Numerics;
using System.Security.Cryptography;
using PdfSharp.Pdf.IO;
using SkolskaNaplata.Domain;
using SkolskaNaplata.Printing;
using SkolskaNaplata.Storage;

namespace SkolskaNaplata.Tests;

public class DomainTests
{
    // 1600000000123456 with check digits 54: the 18 digits leave remainder 1 modulo 97.
    const string Valid = "160-0000000123456-54", BadControl = "160-0000000123456-55";
    const string School = "OŠ Vuk Karadžić", Recipient = "OŠ Vuk Karadžić, Beograd";
    static readonly DateOnly Issued = new(2026, 9, 1);

    /// <summary>School, one account (given as 18 digits), a model 97 purpose, classrooms I-1 and V-3, and Ana in V-3.</summary>
    private static (AccountData Account, PurposeData Purpose, StudentData Ana) Setup(TestSession s)
    {
        var svc = s.Service;
        svc.SaveSchool(School, "Beograd, Ulica 1");
        // The account is given as 18 bare digits and stored in dashed form, which is why Setup
        // returns the stored record.
        var account = new AccountData(Guid.NewGuid(), "Tekući", Valid.Replace("-", ""), Recipient, true);
        svc.SaveAccount(account, "", s.Approve("account", AdministrationService.AccountApprovalPayload(account, "")));
        var purpose = new PurposeData(Guid.NewGuid(), "Užina", "Užina", account.Id, "189", "97", ReferenceNumbers.YearStudentRule, true);
        svc.SavePurpose(purpose, "");
        svc.SaveClassrooms(["I-1", "V-3"]);
        var ana = svc.SaveStudent(new StudentDraft(null, "Ana", "Anić", "V-3", true), "");
        return (svc.Data.Accounts.Single(), purpose, ana);
    }

    private static ChargeData Charge(TestSession s, AccountData account, PurposeData purpose, StudentData student, string period = "Septembar 2026") =>
        s.Service.SaveCharge(new ChargeDraft(student.Id, purpose.Id, account.Id, "1250,50", period, "", Issued, Issued.AddDays(14)));

    private static string Error(Action action) => Assert.Throws<InvalidOperationException>(action).Message;

    [Fact]
    public void StoreIsCreatedReopenedWithItsPasswordAndRefusesAWrongOne()
    {
        using var s = new TestSession();
        s.Service.SaveSchool(School, "Beograd");
        // While the session holds the store open, opening it again fails. With the store closed,
        // create on an existing path is still refused.
        Assert.Throws<IOException>(() => EncryptedStore.OpenOrCreate(s.StorePath, TestSession.StorePassword, false));
        s.Store.Dispose();
        Assert.Throws<IOException>(() => EncryptedStore.OpenOrCreate(s.StorePath, TestSession.StorePassword, true));
        // A wrong password fails decryption and does not open empty data.
        Assert.ThrowsAny<CryptographicException>(() => EncryptedStore.OpenOrCreate(s.StorePath, "pogrešna-lozinka", false));
        using (var reopened = EncryptedStore.OpenOrCreate(s.StorePath, TestSession.StorePassword, false))
        {
            Assert.Equal(School, reopened.Data.School.Name);
            Assert.Equal("admin", Assert.Single(reopened.Data.Users).Username);
        }
        // A new store with a password shorter than 12 characters is refused.
        Assert.Contains("12 znakova", Error(() => EncryptedStore.OpenOrCreate(Path.Combine(s.Folder, "novo.skn"), "kratka", true)));
    }

    [Fact]
    public void SchoolIsSavedAndALaterChangeNeedsAnApproval()
    {
        using var s = new TestSession();
        var svc = s.Service;
        // Surrounding spaces are trimmed before saving.
        svc.SaveSchool("  " + School + " ", "Beograd");
        Assert.Equal(School, svc.Data.School.Name);
        svc.SaveSchool(School, "Beograd"); // unchanged: no approval needed
        Assert.Contains("potvrdu", Error(() => svc.SaveSchool("OŠ Sava", "Beograd")));
        var other = s.Approve("school", AdministrationService.SchoolApprovalPayload("OŠ Drugo", "Beograd"));
        // An approval covers only the exact name and address it was given for.
        Assert.Contains("potvrdu", Error(() => svc.SaveSchool("OŠ Sava", "Beograd", other)));
        svc.SaveSchool("OŠ Sava", "Beograd", s.Approve("school", AdministrationService.SchoolApprovalPayload("OŠ Sava", "Beograd")));
        Assert.Equal("OŠ Sava", svc.Data.School.Name);
        Assert.Contains("naziv škole", Error(() => svc.SaveSchool(" ", "Beograd")));
    }

    [Fact]
    public void AccountIsAddedWithAnApprovalAndADuplicateNumberIsRefused()
    {
        using var s = new TestSession();
        var (account, _, _) = Setup(s);
        var svc = s.Service;
        Assert.Equal(Valid, account.Number);
        // With the middle part padded to 13 digits this is 160-0000000123456-54, the same as
        // Valid, so numbers are compared after normalizing.
        var duplicate = new AccountData(Guid.NewGuid(), "Drugi", "160-123456-54", Recipient, true);
        Assert.Contains("već postoji", Error(() => svc.SaveAccount(duplicate, "", s.Approve("account", AdministrationService.AccountApprovalPayload(duplicate, "")))));
        var second = new AccountData(Guid.NewGuid(), "Drugi", "205-0000000000007-67", Recipient, true);
        Assert.Contains("potvrdu", Error(() => svc.SaveAccount(second, "")));
        // An account with an active purpose cannot be deactivated.
        Assert.Contains("aktivna namena", Error(() => svc.ValidateAccountChange(account with { IsActive = false }, "Zatvoren")));
        svc.SaveAccount(second, "", s.Approve("account", AdministrationService.AccountApprovalPayload(second, "")));
        Assert.Equal(2, svc.Data.Accounts.Count);
    }

    [Fact]
    public void PurposeIsAddedAndADuplicateNameRefused()
    {
        using var s = new TestSession();
        var (account, purpose, _) = Setup(s);
        var svc = s.Service;
        Assert.Equal(purpose, Assert.Single(svc.Data.Purposes));
        // Names are compared ignoring case and trailing spaces.
        Assert.Contains("već postoji", Error(() => svc.SavePurpose(purpose with { Id = Guid.NewGuid(), Name = "UŽINA " }, "")));
        Assert.Contains("model", Error(() => svc.SavePurpose(purpose with { Id = Guid.NewGuid(), Name = "Ekskurzija", Model = "11" }, "")));
        Assert.Contains("tri cifre", Error(() => svc.SavePurpose(purpose with { Id = Guid.NewGuid(), Name = "Ekskurzija", PaymentCode = "18" }, "")));
        // Changing an existing purpose needs a reason. An empty one is refused.
        Assert.Contains("razlog", Error(() => svc.SavePurpose(purpose with { PaymentPurpose = "Užina i mleko" }, "")));
        svc.SavePurpose(purpose with { PaymentPurpose = "Užina i mleko" }, "Nova svrha");
        Assert.Equal("Užina i mleko", svc.Data.Purposes.Single().PaymentPurpose);
    }

    [Fact]
    public void ClassroomsAreSavedAndOneInUseIsKept()
    {
        using var s = new TestSession();
        Setup(s);
        var svc = s.Service;
        // Spaces are dropped, grades are uppercased and duplicates are merged. Sorting is by
        // grade, then by number as a number, so II-2 comes before II-10.
        svc.SaveClassrooms([" v - 3 ", "II-10", "ii-2", "I-1", "V-3"]);
        Assert.Equal(new[] { "I-1", "II-2", "II-10", "V-3" }, svc.Data.Classrooms);
        // Dropping V-3 is refused while Ana is assigned to it.
        Assert.Contains("dodeljeno učeniku", Error(() => svc.SaveClassrooms(["I-1", "II-2"])));
        Assert.Contains("I-1 do VIII-99", Error(() => svc.SaveClassrooms(["IX-1", "V-3"])));
    }

    [Fact]
    public void StudentsAreAddedSameNamesConfirmedAndPastedTextImported()
    {
        using var s = new TestSession();
        var (_, _, ana) = Setup(s);
        var svc = s.Service;
        // The internal number is eight digits with no leading zero.
        Assert.Matches("^[1-9][0-9]{7}$", ana.Number);
        // The same name, ignoring case and spaces, needs allowSimilar even in another classroom.
        Assert.Contains("istim imenom", Error(() => svc.SaveStudent(new StudentDraft(null, "ANA", " anić", "I-1", true), "")));
        var twin = svc.SaveStudent(new StudentDraft(null, "Ana", "Anić", "i-1", true), "", allowSimilar: true);
        Assert.NotEqual(ana.Number, twin.Number);
        var preview = svc.PreviewStudentImport("Ime\tPrezime\tOdeljenje\tInterni broj\r\nMarko\tMarković\tii-1\t\r\nana\tanić\tI-1\t\r\n" +
                                               $"Pera\tPerić\tV-3\t{ana.Number}\r\nIvan\tIvić\tIX-1\t\r\n");
        // Rows keep their line number in the pasted text. The header is row 1.
        Assert.Equal(new[] { 2, 3, 4, 5 }, preview.Rows.Select(r => r.Row));
        Assert.Equal("II-1", preview.Rows[0].Classroom);
        Assert.False(preview.Rows[0].PossibleDuplicate);
        Assert.True(preview.Rows[1].PossibleDuplicate);
        // A matching internal number suggests updating that student, even though the name differs.
        Assert.Equal(ana.Id, preview.Rows[2].SuggestedTarget);
        Assert.NotEmpty(preview.Rows[3].Error!);
        StudentImportDecision[] Decide(StudentImportAction similar) =>
            [new(2, StudentImportAction.Add), new(3, similar), new(4, StudentImportAction.Update, ana.Id), new(5, StudentImportAction.Skip)];
        // Adding the row flagged as a possible duplicate is refused.
        Assert.Contains("zaseban učenik", Error(() => svc.ImportStudents(preview, Decide(StudentImportAction.Add), "Upis")));
        // One added, one updated (Ana renamed to Pera) and two skipped.
        Assert.Equal(new StudentImportResult(1, 1, 2), svc.ImportStudents(preview, Decide(StudentImportAction.Skip), "Upis"));
        Assert.Contains(svc.Data.Students, st => st.FirstName == "Marko" && st.Classroom == "II-1");
        Assert.Equal("Pera", svc.Data.Students.Single(st => st.Id == ana.Id).FirstName);
        // The preview was made before the import changed the data, so it must be prepared again.
        Assert.Contains("Ponovo pripremite", Error(() => svc.ImportStudents(preview, Decide(StudentImportAction.Skip), "Upis")));
    }

    [Fact]
    public void PromotionMovesStudentsToTheNextGrade()
    {
        using var s = new TestSession();
        var (_, _, ana) = Setup(s);
        var svc = s.Service;
        var mark = svc.SaveStudent(new StudentDraft(null, "Marko", "Marković", "I-1", true), "");
        // VIII is the last grade, so there is no next classroom.
        Assert.Null(ClassroomRules.Next("VIII-2"));
        var changes = svc.Data.Students.ToDictionary(st => st.Id, st => ClassroomRules.Next(st.Classroom)!);
        svc.PromoteStudents(changes);
        Assert.Equal("VI-3", svc.Data.Students.Single(st => st.Id == ana.Id).Classroom);
        Assert.Equal("II-1", svc.Data.Students.Single(st => st.Id == mark.Id).Classroom);
        // Promotion adds the new classrooms and keeps the old ones.
        Assert.Equal(new[] { "I-1", "II-1", "V-3", "VI-3" }, svc.Data.Classrooms);
        // Applying the same moves again changes nothing and is refused.
        Assert.Contains("Nema izmena", Error(() => svc.PromoteStudents(changes)));
        Assert.Contains("najmanje jednog", Error(() => svc.PromoteStudents(new Dictionary<Guid, string>())));
    }

    [Fact]
    public void ChargeIsSavedWithTheYearStudentReferenceAndCancelled()
    {
        using var s = new TestSession();
        var (account, purpose, ana) = Setup(s);
        var svc = s.Service;
        var charge = Charge(s, account, purpose, ana);
        Assert.Equal(1, charge.Number);
        Assert.Equal(125050, charge.AmountCents);
        Assert.Equal("Užina - Septembar 2026", charge.PaymentPurpose);
        // The reference is the year followed by the student's internal number, with the model 97
        // check digits in front.
        Assert.Equal(ReferenceNumbers.WithModel97("2026" + ana.Number), charge.Reference);
        // Model 97: the base followed by its two check digits leaves remainder 1 modulo 97.
        Assert.Equal(1, (int)(BigInteger.Parse(charge.Reference[2..] + charge.Reference[..2]) % 97));
        // 12320 = 127 × 97 + 1, so "123" gets check digits 20.
        Assert.Equal("20123", ReferenceNumbers.WithModel97("123"));
        Assert.Equal("20123", ReferenceNumbers.Manual("20123", "97"));
        Assert.Contains("kontrolne cifre", Error(() => ReferenceNumbers.Manual("21123", "97")));
        // Periods are compared ignoring case, so this repeats the active charge.
        Assert.Contains("aktivno zaduženje", Error(() => Charge(s, account, purpose, ana, "septembar 2026")));
        var daily = new ChargeDraft(ana.Id, purpose.Id, account.Id, "1500", "Oktobar 2026", "", Issued, Issued, UnitPriceCents: 5000, QuantityDays: 29);
        // 5000 × 29 = 145000 does not match 1500,00. With 30 days it does.
        Assert.Contains("po danu", Error(() => svc.SaveCharge(daily)));
        Assert.Equal(150000, svc.SaveCharge(daily with { QuantityDays = 30 }).AmountCents);
        var mark = svc.SaveStudent(new StudentDraft(null, "Marko", "Marković", "I-1", true), "");
        // A manual reference already used by another student's charge is refused.
        Assert.Contains("drugog učenika", Error(() => svc.SaveCharge(new ChargeDraft(mark.Id, purpose.Id, account.Id, "10", "Septembar 2026", "",
            Issued, Issued, ReferenceNumbers.ManualRule, charge.Reference))));
        // A thousands separator is refused, and so is a zero amount.
        Assert.Throws<InvalidOperationException>(() => ChargeRules.ParseAmount("1.250,50"));
        Assert.Throws<InvalidOperationException>(() => ChargeRules.ParseAmount("0,00"));
        svc.CancelCharge(charge.Id, "Pogrešan iznos");
        Assert.Equal("Pogrešan iznos", svc.Data.Charges.Single(c => c.Id == charge.Id).Cancellation!.Reason);
        Assert.Contains("već stornirano", Error(() => svc.CancelCharge(charge.Id, "Opet")));
        var again = Charge(s, account, purpose, ana);
        // The cancelled charge and the daily charge used numbers 1 and 2. The year and student
        // reference is reused once the first charge is cancelled.
        Assert.Equal((3, charge.Reference), (again.Number, again.Reference));
    }

    [Fact]
    public void SlipPreviewHasTheIpsPayloadOrSaysWhyNot()
    {
        using var s = new TestSession();
        var (account, purpose, ana) = Setup(s);
        var svc = s.Service;
        var charge = Charge(s, account, purpose, ana);
        var slip = svc.PreviewSlip(charge.Id);
        Assert.True(slip.HasQr);
        // The account is written as 18 digits, the amount with a decimal comma, and RO holds the
        // model followed by the reference.
        Assert.Equal($"K:PR|V:01|C:1|R:160000000012345654|N:{Recipient}|I:RSD1250,50|SF:189|S:Užina - Septembar 2026|RO:97{charge.Reference}", slip.QrPayload);
        Assert.Contains("840", Error(() => IpsQr.BuildPayload(charge with { AccountNumber = "840-0000000000001-28" })));
        // "|" separates payload fields, so it cannot appear in the purpose.
        Assert.Contains("svrha", Error(() => IpsQr.BuildPayload(charge with { PaymentPurpose = "Užina | mleko" })));
        // Removing "-0000000" gives 160-123456-55. The account is saved, but its check digits are
        // wrong.
        var bad = new AccountData(Guid.NewGuid(), "Loš", BadControl.Replace("-0000000", "-"), Recipient, true);
        svc.SaveAccount(bad, "", s.Approve("account", AdministrationService.AccountApprovalPayload(bad, "")));
        var badCharge = svc.SaveCharge(new ChargeDraft(ana.Id, purpose.Id, bad.Id, "100", "Oktobar 2026", "", Issued, Issued));
        var badSlip = svc.PreviewSlip(badCharge.Id);
        // The slip is still previewed, without a QR and with the reason.
        Assert.False(badSlip.HasQr);
        Assert.Contains("Kontrolne cifre računa nisu ispravne", badSlip.QrProblem);
        svc.CancelCharge(charge.Id, "Greška");
        Assert.Contains("Stornirano", Error(() => svc.PreviewSlip(charge.Id)));
    }

    [Fact]
    public void SlipPdfIsExportedOnceRecordedAndRefusesTextThatDoesNotFit()
    {
        using var s = new TestSession();
        var (account, purpose, ana) = Setup(s);
        var svc = s.Service;
        var charge = Charge(s, account, purpose, ana);
        var path = Path.Combine(s.Folder, "uplatnice.pdf");
        svc.ExportSlipPdf(path, [charge.Id]);
        Assert.Equal("%PDF-"u8.ToArray(), File.ReadAllBytes(path)[..5]);
        var issue = Assert.Single(svc.Data.SlipIssues);
        Assert.Equal((charge.Id, "PDF", "admin"), (issue.ChargeId, issue.Method, issue.IssuedBy));
        // An existing file is not overwritten.
        Assert.Throws<IOException>(() => svc.ExportSlipPdf(path, [charge.Id]));
        Assert.Contains(".pdf", Error(() => svc.ExportSlipPdf(Path.Combine(s.Folder, "uplatnice.txt"), [charge.Id])));
        svc.ExportSlipPdf(Path.Combine(s.Folder, "ponovo.pdf"), [charge.Id]);
        // Exporting again records no second issue.
        Assert.Equal(issue, Assert.Single(svc.Data.SlipIssues));
        // A repeated id is refused, and the message gives the allowed range.
        Assert.Contains("1–100", Error(() => svc.CreateSlipPdf([charge.Id, charge.Id])));
        var tooLong = new SlipDocument(charge with { Recipient = new string('W', 200) }, null, "Primalac je predugačak.");
        Assert.Contains("ne staje", Error(() => SlipPdf.Create([tooLong])));
        // Internal print: the names line is drawn below its caption, not on top of it.
        var page = PdfReader.Open(new MemoryStream(svc.CreateSlipPdf([charge.Id], true)), PdfDocumentOpenMode.Import).Pages[0];
        Assert.DoesNotContain("\n0 0 Td", System.Text.Encoding.ASCII.GetString(page.Contents.CreateSingleContent().Stream.UnfilteredValue));
    }

    [Fact]
    public void PaymentIsSavedAllocatedAndReversed()
    {
        using var s = new TestSession();
        var (account, purpose, ana) = Setup(s);
        var svc = s.Service;
        var charge = Charge(s, account, purpose, ana);
        var draft = new PaymentDraft(Valid.Replace("-", ""), "97", charge.Reference, Issued.AddDays(3), "1000", "Izvod 12", "TR-1", "", "",
            [new PaymentAllocation(charge.Id, 60000)]);
        var payment = svc.SavePayment(draft);
        // The account is stored in dashed form. 100000 − 60000 leaves 40000 unallocated.
        Assert.Equal((Valid, 100000L, 40000L), (payment.AccountNumber, payment.AmountCents, payment.UnallocatedCents));
        // 125050 − 60000 = 65050.
        Assert.Equal(65050, PaymentRules.Outstanding(svc.Data, charge));
        Assert.Contains("povezane uplate", Error(() => svc.CancelCharge(charge.Id, "Greška")));
        // Transactions are compared ignoring case, even with no allocations.
        Assert.Contains("Duplirana uplata", Error(() => svc.SavePayment(draft with { Transaction = "tr-1", Allocations = [], ReviewReason = "Preplata" })));
        // 40001 is more than the 40000 still unallocated.
        Assert.Throws<InvalidOperationException>(() => svc.AllocatePayment(payment.Id, [new(charge.Id, 40001)], "Ostatak"));
        payment = svc.AllocatePayment(payment.Id, [new(charge.Id, 40000)], "Ostatak uplate");
        // The second allocation to the same charge is merged into one of 100000.
        Assert.Equal(100000, Assert.Single(payment.Allocations).AmountCents);
        Assert.Equal(25050, PaymentRules.Outstanding(svc.Data, charge));
        svc.ReversePayment(payment.Id, "Pogrešno knjiženo");
        Assert.Equal(125050, PaymentRules.Outstanding(svc.Data, charge));
        Assert.Contains("već stornirana", Error(() => svc.ReversePayment(payment.Id, "Opet")));
        // Saving the reversed payment again needs a review reason.
        Assert.Contains("ponovnog knjiženja", Error(() => svc.SavePayment(draft)));
        svc.SavePayment(draft with { ReviewReason = "Ispravno knjiženje" });
        Assert.Equal(65050, PaymentRules.Outstanding(svc.Data, charge));
    }

    [Fact]
    public void BackupIsExportedReadWithItsPasswordAndRestored()
    {
        using var s = new TestSession();
        var (account, purpose, ana) = Setup(s);
        var svc = s.Service;
        var charge = svc.SaveCharge(new ChargeDraft(ana.Id, purpose.Id, account.Id, "1500", "Oktobar 2026", "1", Issued, Issued, UnitPriceCents: 5000, QuantityDays: 30));
        svc.ExportSlipPdf(Path.Combine(s.Folder, "u.pdf"), [charge.Id]);
        svc.SavePayment(new PaymentDraft(Valid, "97", charge.Reference, Issued, "500", "Izvod 1", "TR-1", "", "", [new PaymentAllocation(charge.Id, 50000)]));
        var backup = Path.Combine(s.Folder, "kopija.skn");
        svc.ExportBackup(backup);
        // The backup must not overwrite the store's own file.
        Assert.Contains("zasebnu datoteku", Error(() => svc.ExportBackup(s.StorePath)));
        Assert.ThrowsAny<CryptographicException>(() => svc.ReadBackup(backup, "pogrešna-lozinka"));
        var restored = svc.ReadBackup(backup, TestSession.StorePassword);
        Assert.Equal(School, restored.School.Name);
        Assert.Equal(svc.Data.Charges, restored.Charges);
        Assert.Equal(svc.Data.SlipIssues, restored.SlipIssues);
        Assert.Equal(50000, Assert.Single(Assert.Single(restored.Payments).Allocations).AmountCents);
        // Right after export nothing differs. After the school changes, restoring needs an
        // approval.
        Assert.False(svc.RestoreRequiresApproval(restored));
        svc.SaveStudent(new StudentDraft(null, "Marko", "Marković", "I-1", true), "");
        svc.SaveSchool("OŠ Sava", "Beograd", s.Approve("school", AdministrationService.SchoolApprovalPayload("OŠ Sava", "Beograd")));
        Assert.True(svc.RestoreRequiresApproval(restored));
        Assert.Contains("potvrdu", Error(() => svc.RestoreBackup(restored)));
        svc.RestoreBackup(restored, s.Approve("restore-accounts", AdministrationService.RestoreApprovalPayload(restored)));
        Assert.Equal(School, svc.Data.School.Name);
        // Restoring replaces the data, so Marko, added after the backup, is gone.
        Assert.Equal(ana, Assert.Single(svc.Data.Students));
        // History entries made after the backup are kept, and the restore is recorded last. The
        // session stays signed in.
        Assert.Contains(svc.Data.History, h => h.Action == "Novi učenik" && h.After.Contains("Marković"));
        Assert.Equal("Vraćanje kopije", svc.Data.History[^1].Action);
        Assert.True(s.Auth.IsAuthenticated);
    }

    [Fact]
    public void HistoryRecordsEachChange()
    {
        using var s = new TestSession();
        var (_, _, ana) = Setup(s);
        var svc = s.Service;
        // The last five history actions follow the order of the setup steps.
        Assert.Equal(new[] { "Škola", "Novi račun", "Nova namena", "Podešavanje odeljenja", "Novi učenik" },
            svc.Data.History.TakeLast(5).Select(h => h.Action));
        var added = svc.Data.History[^1];
        Assert.Equal(("admin", ana.Id.ToString(), "Dodavanje učenika", "Nema prethodnog zapisa."), (added.Actor, added.Entity, added.Reason, added.Before));
        Assert.Contains("Interni broj: " + ana.Number, added.After);
        int count = svc.Data.History.Count;
        svc.SaveClassrooms(["V-3", "I-1"]);
        svc.SaveStudent(new StudentDraft(ana.Id, "Ana", "Anić", "V-3", true), "");
        // Saving the same classrooms in another order and an unchanged student adds no history.
        Assert.Equal(count, svc.Data.History.Count);
        Assert.Contains("razlog", Error(() => svc.SaveStudent(new StudentDraft(ana.Id, "Ana", "Petrović", "V-3", true), "")));
        svc.SaveStudent(new StudentDraft(ana.Id, "Ana", "Petrović", "V-3", true), "Promena prezimena");
        var changed = svc.Data.History[^1];
        Assert.Equal(("Izmena učenika", "Promena prezimena"), (changed.Action, changed.Reason));
        Assert.Contains("Prezime: Anić", changed.Before);
        Assert.Contains("Prezime: Petrović", changed.After);
    }
}
