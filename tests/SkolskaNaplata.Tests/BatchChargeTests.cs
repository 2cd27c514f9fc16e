using SkolskaNaplata.Domain;

namespace SkolskaNaplata.Tests;

public class BatchChargeTests
{
    /// <summary>
    /// Three students: Ana and Marko in I-1, Jovan in I-2. perDay sets ChargePerDay on the purpose.
    /// </summary>
    private static (PurposeData Purpose, StudentData[] Students) Setup(TestSession session, bool perDay)
    {
        var service = session.Service;
        service.SaveSchool("OŠ Vuk Karadžić", "Njegoševa 1, Beograd");
        var account = new AccountData(Guid.NewGuid(), "Užina", "160-0000000012345-78", "OŠ Vuk Karadžić", true);
        service.SaveAccount(account, "", session.Approve("account", AdministrationService.AccountApprovalPayload(account, "")));
        var purpose = new PurposeData(Guid.NewGuid(), "Užina", "Užina učenika", account.Id, "189", "00", "Godina–broj učenika", true) { ChargePerDay = perDay };
        service.SavePurpose(purpose, "");
        service.SaveClassrooms(["I-1", "I-2"]);
        var students = new[] { ("Ana", "I-1"), ("Marko", "I-1"), ("Jovan", "I-2") }
            .Select(s => service.SaveStudent(new StudentDraft(null, s.Item1, "Petrović", s.Item2, true), "")).ToArray();
        return (purpose, students);
    }

    [Fact]
    public void FixedBatchNumbersChargesInTurnAndEachPlanIsSavedOnceOnUnchangedData()
    {
        using var session = new TestSession();
        var service = session.Service;
        var (purpose, students) = Setup(session, false);
        var ids = students.Select(s => s.Id).ToArray();
        var common = new ChargeDraft(Guid.Empty, purpose.Id, purpose.AccountId, "1250,50", "Septembar 2026", "1",
            new DateOnly(2026, 9, 1), new DateOnly(2026, 9, 15));

        // Any other save between preparing and saving refuses the plan.
        var stale = service.PrepareBatchCharges(ids, common);
        // Saving a student changes the data after the plan was prepared, so the plan is stale and
        // is refused.
        var extra = service.SaveStudent(new StudentDraft(null, "Mina", "Ilić", "I-2", true), "");
        Assert.Throws<InvalidOperationException>(() => service.SaveBatchCharges(stale));

        var plan = service.PrepareBatchCharges(ids, common);
        // 3 × 125050 = 375150 cents.
        Assert.Equal(375150, plan.TotalCents);
        var saved = service.SaveBatchCharges(plan);
        // Numbers follow the order of the given ids, and the last number advances to 3.
        Assert.Equal([1, 2, 3], saved.Select(c => c.Number));
        Assert.Equal(ids, saved.Select(c => c.StudentId));
        Assert.Equal(3, service.Data.LastChargeNumber);
        // A plan that was already saved is refused, so the charge count stays at 3.
        Assert.Throws<InvalidOperationException>(() => service.SaveBatchCharges(plan));
        Assert.Equal(3, service.Data.Charges.Count);

        // A student who already has this purpose, period and installment is named in the refusal.
        var error = Assert.Throws<InvalidOperationException>(
            () => service.PrepareBatchCharges([extra.Id, students[1].Id], common));
        Assert.StartsWith(students[1].DisplayName + ": Učenik već ima aktivno zaduženje", error.Message);
        // Another installment for the same students is accepted.
        Assert.Equal([4, 5], service.PrepareBatchCharges([extra.Id, students[1].Id], common with { Installment = "2" })
            .Charges.Select(c => c.Number));
    }

    [Fact]
    public void PerDayBatchThroughTheWindowModelStoresEachStudentsPriceAndDays()
    {
        using var session = new TestSession();
        var (purpose, students) = Setup(session, true);
        var model = new BatchChargesViewModel(session.Service);
        bool completed = false;
        model.Completed += () => completed = true;

        // Choosing the purpose copies its account and per-day pricing.
        model.Purpose = purpose;
        Assert.Equal(purpose.AccountId, model.Account?.Id);
        Assert.True(model.Editor.IsDailyPricing);
        // 410 is a daily price of 41000 cents.
        model.Editor.Amount = "410";
        model.Editor.Period = "Oktobar 2026";
        model.Classroom = "I-1";
        model.MarkAllShownCommand.Execute(null);
        // Only Ana and Marko are in I-1.
        Assert.Equal(2, model.ShownStudents.Count);
        model.ShownStudents[0].Days = "20";
        // "x" is not a day count. Preparing names that student and plans nothing.
        model.ShownStudents[1].Days = "x";
        model.PrepareCommand.Execute(null);
        Assert.Contains(model.ShownStudents[1].Student.DisplayName, model.StatusMessage);
        Assert.Empty(model.PlannedCharges);

        model.ShownStudents[1].Days = "15";
        model.PrepareCommand.Execute(null);
        Assert.Equal(2, model.PlannedCharges.Count);
        // 41000 × 20 + 41000 × 15 = 820000 + 615000 = 1435000 cents.
        Assert.Contains(ChargeRules.FormatAmount(1435000), model.TotalText);

        // A change after preparing drops the plan, so Save does nothing until it is prepared again.
        model.ShownStudents[1].Days = "16";
        Assert.Empty(model.PlannedCharges);
        model.SaveCommand.Execute(null);
        Assert.Null(model.Result);
        Assert.Empty(session.Service.Data.Charges);

        model.PrepareCommand.Execute(null);
        model.SaveCommand.Execute(null);
        Assert.True(completed);
        var saved = session.Service.Data.Charges.OrderBy(c => c.Number).ToArray();
        Assert.Equal(saved, model.Result);
        // After the change to 16 days, the second amount is 41000 × 16 = 656000.
        Assert.Equal([(41000L, 20, 820000L), (41000L, 16, 656000L)],
            saved.Select(c => (c.UnitPriceCents!.Value, c.QuantityDays!.Value, c.AmountCents)));
        Assert.Equal(model.ShownStudents.Select(r => r.Student.Id), saved.Select(c => c.StudentId));
        // Jovan in I-2 was never shown, so he gets no charge.
        Assert.DoesNotContain(saved, c => c.StudentId == students[2].Id);
    }
}
