/*
 * Coordinates every change to the store's ApplicationData: school details, accounts, purposes,
 * classrooms, students, charges, payments, slip issues and backups. Each public operation takes
 * store.SyncRoot and checks the session's access level first. Most operations then build a
 * candidate copy with `with` expressions, validate it, and persist it through Commit, which
 * appends one audit entry and puts back the Users and LoginThrottle that the Data property strips.
 * Batch charges and student imports run in two phases: a prepare or preview step that is tied to
 * this instance, the user and a baseline snapshot, and a save step that rejects the work if any of
 * these changed. School, account and restore changes can also require a SensitiveApproval that
 * matches a JSON payload from the static *ApprovalPayload methods.
 */
using System.Globalization;
using SkolskaNaplata.Licensing;
using SkolskaNaplata.Printing;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Documents;
using SkolskaNaplata.Security;
using SkolskaNaplata.Storage;

namespace SkolskaNaplata.Domain;

/// <summary>
/// Holds no data of its own. All state lives in the store, so several instances over the same store
/// coordinate through its SyncRoot.
/// </summary>
public sealed class AdministrationService
{
    /// <summary>
    /// store.Data is the persisted snapshot with credentials included. Reads in this class go
    /// through the Data property, except where the real object identity or the credentials are
    /// needed.
    /// </summary>
    private readonly EncryptedStore store;
    /// <summary>
    /// The session re-checked at the start of each operation. Its AuditActor or Username is written
    /// into every charge, payment and history entry.
    /// </summary>
    private readonly AuthenticationService _auth;
    /// <summary>
    /// Returns the licensed student cap, or null for no license cap. CurrentStudentLimit clamps the
    /// value to at most 10,000.
    /// </summary>
    private readonly Func<int?> _studentLimit;

    /// <summary>
    /// Numbers, validates and stores a single charge, and returns it with its assigned number.
    /// </summary>
    public ChargeData SaveCharge(ChargeDraft draft)
    {
        lock (store.SyncRoot)
        {
            _auth.Require(Access.Finance);
            // Data is read once here, so the charge is built and appended against the same
            // snapshot.
            var current = Data; var charge = BuildCharge(current, draft);
            // Version 6 is a floor only. Commit takes the maximum with the stored version, so this
            // never lowers it.
            ApplicationData candidate = current with { Version = 6, LastChargeNumber = charge.Number, Charges = [.. current.Charges, charge] };
            // null is the before state, so the history entry shows the charge as newly created,
            // with its Details as the after state.
            Commit(candidate, "Novo zaduženje", charge.Id.ToString(), "Čuvanje zaduženja", null, charge);
            return charge;
        }
    }

    /// <summary>
    /// Convenience overload in which every selected student gets common.Amount.
    /// </summary>
    public BatchChargePlan PrepareBatchCharges(IEnumerable<Guid> studentIds, ChargeDraft common) =>
        PrepareBatchCharges(studentIds.Select(id => new BatchChargeEntryDraft(id, common.Amount)), common);

    /// <summary>
    /// Validates a whole batch without saving anything. Each charge is built against a working copy
    /// that already contains the earlier ones, so numbers run consecutively and duplicates within
    /// the batch are caught.
    /// </summary>
    public BatchChargePlan PrepareBatchCharges(IEnumerable<BatchChargeEntryDraft> drafts, ChargeDraft common)
    {
        lock (store.SyncRoot)
        {
            var user = _auth.Require(Access.Finance);
            // Taking at most 1001 items is enough to detect an oversized input without enumerating
            // the rest of it.
            var rows = drafts.Take(1001).ToList();
            // Each student may appear only once. Example: ids A, B, A give 2 distinct ids for 3
            // rows, and the batch is rejected.
            if (rows.Count is < 1 or > 1000 ||
                rows.Select(item => item.StudentId).Distinct().Count() != rows.Count)
                throw new InvalidOperationException("Izaberite od 1 do 1.000 različitih učenika.");
            var prepared = new List<ChargeData>();
            var working = Data;
            foreach (var item in rows)
            {
                ChargeData entry;
                try
                {
                    // The shared draft supplies purpose, account, dates, period and installment.
                    // Only the student and the amount fields vary per row.
                    entry = BuildCharge(working, common with
                    {
                        StudentId = item.StudentId, Amount = item.Amount,
                        UnitPriceCents = item.UnitPriceCents, QuantityDays = item.QuantityDays
                    });
                }
                catch (InvalidOperationException ex)
                {
                    // Prefixes the rule's message with the student's display name, or with the raw
                    // id when no student matches, so the user can tell which row failed.
                    var studentName = working.Students.SingleOrDefault(s => s.Id == item.StudentId)
                                     ?.DisplayName ?? item.StudentId.ToString();
                    throw new InvalidOperationException($"{studentName}: {ex.Message}");
                }
                prepared.Add(entry);
                // Advancing the working copy lets the next BuildCharge see this entry. Example:
                // with LastChargeNumber 41, three rows get numbers 42, 43 and 44.
                working = working with
                {
                    LastChargeNumber = entry.Number,
                    Charges = [.. working.Charges, entry]
                };
            }
            // The baseline is the store.Data object itself, not a stripped Data copy.
            // SaveBatchCharges compares it by reference, so any save in between makes the plan
            // stale.
            return new BatchChargePlan(this, store.Data, user.Id, prepared.AsReadOnly());
        }
    }

    /// <summary>
    /// Persists a prepared plan exactly as it was reviewed. The entries are not rebuilt.
    /// </summary>
    public IReadOnlyList<ChargeData> SaveBatchCharges(BatchChargePlan plan)
    {
        lock (store.SyncRoot)
        {
            var user = _auth.Require(Access.Finance);
            // The plan is rejected if it came from another instance, was already saved, was
            // prepared by a different user, or if store.Data is no longer the same object it was
            // prepared against.
            if (!ReferenceEquals(plan.Owner, this) || plan.Consumed ||
                plan.UserId != user.Id || !ReferenceEquals(plan.Baseline, store.Data))
                throw new InvalidOperationException(
                    "Podaci ili prijava su promenjeni. Ponovo pripremite i pregledajte grupno zaduženje.");
            // One timestamp is shared by all charges and history entries, and it replaces the
            // CreatedAt set during preparation.
            var now = DateTimeOffset.UtcNow;
            var charges = plan.Entries.Select(c => c with { CreatedAt = now }).ToList();
            // One history entry is written per charge. This path saves directly instead of going
            // through Commit, so there is no extra summary entry.
            var entries = charges.Select(c => new ChangeEntry(
                Guid.NewGuid(), now, user.Username, "Novo zaduženje — grupni unos",
                c.Id.ToString(), "Pregledano grupno zaduženje", "Nema prethodnog zapisa.",
                c.Details)).ToList();
            // The save starts from store.Data rather than Data, so Users and LoginThrottle carry
            // over without being restored. The last entry has the highest number because numbers
            // are consecutive, and a plan always holds at least one entry.
            store.Save(store.Data with
            {
                Version = Math.Max(6, store.Data.Version),
                LastChargeNumber = charges[^1].Number,
                Charges = [.. store.Data.Charges, .. charges],
                History = [.. store.Data.History, .. entries]
            });
            // Set only after Save returns, so reusing the same plan afterwards fails the Consumed
            // check.
            plan.Consumed = true;
            return charges.AsReadOnly();
        }
    }

    /// <summary>
    /// Validates a draft against the given snapshot and returns the resulting charge. It never
    /// saves, which lets batch preparation call it repeatedly on a working copy.
    /// </summary>
    private ChargeData BuildCharge(ApplicationData data, ChargeDraft draft)
    {
        // Also keeps charge numbers within six digits, which matches the D6 formatting used in the
        // payment messages.
        if (data.Charges.Count >= ChargeRules.MaximumCharges || data.LastChargeNumber >= 999_999)
            throw new InvalidOperationException("Dostignuto je ograničenje zaduženja.");
        // Student, purpose and account must each exist and be active. SingleOrDefault also throws
        // if an id matches more than one record.
        var student = data.Students.SingleOrDefault(s => s.Id == draft.StudentId && s.IsActive) ??
                      throw new InvalidOperationException("Izaberite aktivnog učenika.");
        var source = data.Purposes.SingleOrDefault(p => p.Id == draft.PurposeId && p.IsActive) ??
                     throw new InvalidOperationException("Izaberite aktivnu namenu.");
        var account = DataRules.ValidateAccount(
            data.Accounts.SingleOrDefault(a => a.Id == draft.AccountId && a.IsActive) ??
            throw new InvalidOperationException("Izaberite aktivan račun."));
        var purpose = DataRules.ValidatePurpose(source, data.Accounts);
        // A rule given on the draft overrides the purpose's default rule. After ForNewCharge maps
        // it, only the two rule names checked below are accepted.
        var ruleName = ReferenceNumbers.ForNewCharge(draft.ReferenceRule ?? purpose.ReferenceRule);
        if (ruleName != "Godina–broj učenika" && ruleName != "Ručni unos")
            throw new InvalidOperationException("Izaberite pravilo Godina–broj učenika ili Ručni unos.");
        // A due date on the issue date itself is allowed. Only a due date before the issue date is
        // rejected.
        if (draft.IssueDate.Year < 2000 || draft.DueDate < draft.IssueDate)
            throw new InvalidOperationException("Godina izdavanja mora biti najmanje 2000, a rok ne sme biti pre izdavanja.");
        string period = DataRules.Required(draft.Period, "period zaduženja", 60);
        // A missing installment becomes an empty string, so "no installment" compares equal across
        // charges in the duplicate check below.
        string installment = draft.Installment?.Trim() ?? ""; if (installment.Length > 20) throw new InvalidOperationException("Oznaka rate može imati najviše 20 znakova.");
        // Cancelled charges are ignored, so a cancelled charge can be re-issued. Period and
        // installment compare case-insensitively, so "Jan" and "jan" collide.
        if (data.Charges.Any(c => c.Cancellation is null && c.StudentId == student.Id && c.PurposeId == purpose.Id && string.Equals(c.Period, period, StringComparison.OrdinalIgnoreCase) && string.Equals(c.Installment, installment, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Učenik već ima aktivno zaduženje za ovu namenu, period i ratu. Za ispravku prvo stornirajte postojeće.");
        // The number comes from LastChargeNumber, not from the count of charges, so it keeps
        // increasing regardless of how many charges are in the list.
        int number = data.LastChargeNumber + 1;
        string reference = ReferenceNumbers.Resolve(ruleName, draft.IssueDate.Year, student.Number, number, purpose.Model, draft.ManualReference);
        // The same reference on the same account and model may be repeated for one student, but
        // not shared between students. Cancelled charges count here too.
        if (data.Charges.Any(c => c.StudentId != student.Id && c.AccountNumber == account.Number && c.Model == purpose.Model && c.Reference == reference))
            throw new InvalidOperationException("Ovaj poziv na broj je već vezan za drugog učenika na istom računu i modelu. Unesite drugi poziv.");
        long amount = ChargeRules.ParseAmount(draft.Amount);
        // The two per-day fields must be either both absent, or both present with
        // DailyAmount(rate, days) equal to the parsed total. A single field set on its own fails.
        if (!((draft.UnitPriceCents is null && draft.QuantityDays is null) ||
              (draft.UnitPriceCents is long rate && draft.QuantityDays is int days &&
               ChargeRules.DailyAmount(rate, days) == amount)))
            throw new InvalidOperationException("Obračun po danu nije usklađen sa ukupnim iznosom.");
        // The charge copies student, purpose, school and account values at creation time. Later
        // edits to those records do not change it. School name and address must already be
        // configured, or Required throws.
        return new ChargeData(
            Guid.NewGuid(), number, student.Id, purpose.Id, account.Id,
            student.Number, student.FirstName + " " + student.LastName, student.Classroom,
            purpose.Name, DataRules.Required(data.School.Name, "sačuvan naziv škole", 200),
            DataRules.Required(data.School.Address, "sačuvanu adresu škole", 400), account.Name,
            account.Number, account.Recipient, ChargeRules.PaymentPurpose(purpose.PaymentPurpose, period, installment),
            purpose.PaymentCode, purpose.Model, ruleName, reference, amount, period, installment,
            draft.IssueDate, draft.DueDate, DateTimeOffset.UtcNow, _auth.AuditActor) {
            UnitPriceCents = draft.UnitPriceCents, QuantityDays = draft.QuantityDays };
    }

    /// <summary>
    /// Marks a charge cancelled while keeping it in the list. Charges that have payments attached
    /// cannot be cancelled.
    /// </summary>
    public void CancelCharge(Guid id, string reason)
    {
        lock (store.SyncRoot)
        {
            _auth.Require(Access.Finance);
            var old = Data.Charges.SingleOrDefault(c => c.Id == id) ?? throw new InvalidOperationException("Zaduženje ne postoji.");
            if (old.Cancellation is not null) throw new InvalidOperationException("Zaduženje je već stornirano.");
            // Any positive paid amount blocks cancellation, so the payment must be reversed first.
            if (PaymentRules.Paid(Data, id) > 0)
                throw new InvalidOperationException("Zaduženje ima povezane uplate. Najpre stornirajte pogrešno knjižene uplate i sačuvajte ispravku.");
            var changed = old with { Cancellation = new ChargeCancellation(DateTimeOffset.UtcNow, _auth.AuditActor, DataRules.Required(reason, "razlog storniranja", 300)) };
            // Replaces the charge in place by Id, keeping its position in the list.
            Commit(Data with { Charges = Data.Charges.Select(c => c.Id == id ? changed : c).ToList() }, "Storniranje zaduženja", id.ToString(), changed.Cancellation.Reason, old, changed);
        }
    }

    /// <summary>
    /// Fails immediately if the session belongs to a different store.
    /// </summary>
    public AdministrationService(EncryptedStore store, AuthenticationService authentication, Func<int?>? studentLimit = null)
    {
        this.store = store;
        if (!authentication.IsFor(this.store))
            throw new InvalidOperationException("Sesija pripada drugom skladištu.");
        _auth = authentication;
        // With no limit function, the function returns null, and CurrentStudentLimit treats that
        // as 10,000.
        _studentLimit = studentLimit ?? (() => null);
    }

    /// <summary>
    /// Read view of the data. Every access re-authorizes and re-checks the student limit, so a
    /// stored student count above the current license blocks every operation that reads Data.
    /// </summary>
    public ApplicationData Data
    {
        get
        {
            lock (store.SyncRoot)
            {
                _auth.Require(Access.Read);
                EnsureStudentLimit(store.Data.Students.Count);
                // Users are emptied and throttling is reset on the returned copy. Commit restores
                // both from the store before saving.
                return store.Data with { Users = [], LoginThrottle = new LoginThrottle(0, null) };
            }
        }
    }
    public AuthenticationService Authentication => _auth;
    public string StoragePath => store.FilePath;

    /// <summary>
    /// Name (required, at most 200 characters) and address (required, at most 400) are checked with
    /// DataRules. The email fields may be empty.
    /// </summary>
    public static SchoolData ValidateSchool(string name, string address,
        string email = "", string notificationSenderEmail = "") => new(
        DataRules.Required(name, "naziv škole", 200),
        DataRules.Required(address, "adresu škole", 400))
    {
        Email = ValidateEmail(email),
        NotificationSenderEmail = ValidateEmail(notificationSenderEmail)
    };

    /// <summary>
    /// Trims the value. An empty result is accepted as "no email". Anything else must pass
    /// LicenseCodec.IsEmail on its own.
    /// </summary>
    public static string ValidateEmail(string value)
    {
        value = value.Trim();
        if (value.Length > 0 && !LicenseCodec.IsEmail(value))
            throw new InvalidOperationException(
                "Unesite ispravnu email adresu, bez naziva osobe ili dodatnog teksta.");
        return value;
    }
    /// <summary>
    /// Serializes the validated record, as SaveSchool does, so an approval matches only the same
    /// normalized values.
    /// </summary>
    public static string SchoolApprovalPayload(string name, string address,
        string email = "", string notificationSenderEmail = "") => JsonSerializer.Serialize(
        ValidateSchool(name, address, email, notificationSenderEmail));
    /// <summary>
    /// A null email argument keeps the value currently stored.
    /// </summary>
    public void SaveSchool(string name, string address, SensitiveApproval? approval = null,
        string? email = null, string? notificationSenderEmail = null)
    {
        lock (store.SyncRoot)
        {
        _auth.Require(Access.Configure);
        var school = ValidateSchool(name, address,
            email ?? Data.School.Email,
            notificationSenderEmail ?? Data.School.NotificationSenderEmail);
        // Record equality means an unchanged save returns without consuming an approval or writing
        // history.
        if (school == Data.School)
            return;
        // While the school still equals an empty SchoolData("", ""), the first setup needs no
        // approval. Every later change does.
        if (Data.School != new SchoolData("", ""))
            _auth.ConsumeApproval(approval, "school", JsonSerializer.Serialize(school));
        Commit(Data with { School = school }, "Škola", "škola", "Izmena podataka škole", Data.School, school);
        }
    }

    /// <summary>
    /// Built from the raw draft and reason as passed in, before any defaulting, which is the same
    /// input SaveAccount serializes.
    /// </summary>
    public static string AccountApprovalPayload(AccountData draft, string reason) =>
        JsonSerializer.Serialize(new { draft, reason });

    /// <summary>
    /// Public pre-check that does not take the lock, so the UI can validate before it requests an
    /// approval. SaveAccount runs it again under the lock.
    /// </summary>
    public void ValidateAccountChange(AccountData draft, string reason)
    {
        _auth.Require(Access.Configure);
        var account = DataRules.ValidateAccount(draft);
        var old = Data.Accounts.SingleOrDefault(a => a.Id == account.Id);
        // Account numbers must be unique among the other accounts. Editing an account without
        // changing its number passes.
        if (Data.Accounts.Any(a => a.Id != account.Id && a.Number == account.Number))
            throw new InvalidOperationException("Račun sa ovim brojem već postoji.");
        // An account cannot be deactivated while any active purpose points to it.
        if (!account.IsActive && Data.Purposes.Any(p => p.IsActive && p.AccountId == account.Id))
            throw new InvalidOperationException("Račun koristi aktivna namena. Najpre promenite račun namene ili deaktivirajte namenu.");
        // A reason is required only when an existing account actually changes. New accounts get a
        // default reason in SaveAccount.
        if (old is not null && old != account)
            DataRules.Required(reason, "razlog izmene računa", 300);
    }

    /// <summary>
    /// Every add or change of an account consumes an approval. Saving an unchanged account returns
    /// before the approval check.
    /// </summary>
    public void SaveAccount(AccountData draft, string reason, SensitiveApproval? approval = null)
    {
        lock (store.SyncRoot)
        {
            ValidateAccountChange(draft, reason);
            var account = DataRules.ValidateAccount(draft);
            var old = Data.Accounts.SingleOrDefault(a => a.Id == account.Id);
            if (old == account)
                return;
            // The payload uses the reason as given, before the default is applied, so the approval
            // must have been requested with the same text.
            _auth.ConsumeApproval(approval, "account", AccountApprovalPayload(draft, reason));
            reason = old is null && string.IsNullOrWhiteSpace(reason) ? "Dodavanje računa" :
                 DataRules.Required(reason, "razlog izmene računa", 300);
            // Replaces by Id. The changed account moves to the end of the list.
            var accounts = Data.Accounts.Where(a => a.Id != account.Id).Append(account).ToList();
            Commit(Data with { Accounts = accounts }, old is null ? "Novi račun" : "Izmena računa",
            account.Id.ToString(), reason, old, account);
        }
    }

    /// <summary>
    /// Purposes need Configure access but no approval.
    /// </summary>
    public void SavePurpose(PurposeData draft, string reason)
    {
        lock (store.SyncRoot)
        {
            _auth.Require(Access.Configure);
            SavePurposeCore(draft, reason);
        }
    }

    private void SavePurposeCore(PurposeData draft, string reason)
    {
        // The purpose is validated against the current accounts. DescribeState also relies on the
        // purpose's account being present.
        var purpose = DataRules.ValidatePurpose(draft, Data.Accounts);
        var old = Data.Purposes.SingleOrDefault(p => p.Id == purpose.Id);
        // Names are unique case-insensitively, so "Ekskurzija" and "ekskurzija" clash.
        if (Data.Purposes.Any(p => p.Id != purpose.Id && string.Equals(p.Name, purpose.Name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Namena sa ovim nazivom već postoji.");
        if (old == purpose) return;
        reason = old is null && string.IsNullOrWhiteSpace(reason) ? "Dodavanje namene" :
                 DataRules.Required(reason, "razlog izmene namene", 300);
        var purposes = Data.Purposes.Where(p => p.Id != purpose.Id).Append(purpose).ToList();
        // Saving a purpose that uses either of the two rule names raises the version floor to 6.
        // Otherwise the current version is kept.
        int version = purpose.ReferenceRule is "Godina–broj učenika" or "Ručni unos" ? 6 : Data.Version;
        Commit(Data with { Version = version, Purposes = purposes }, old is null ? "Nova namena" : "Izmena namene",
            purpose.Id.ToString(), reason, old, purpose);
    }

    /// <summary>
    /// Writes the store's backup to path. No history entry is recorded.
    /// </summary>
    public void ExportBackup(string path)
    {
        lock (store.SyncRoot)
        {
        _auth.Require(Access.Configure);
        store.ExportBackup(path);
        }
    }
    /// <summary>
    /// Only decrypts and returns the snapshot. Nothing changes until RestoreBackup is called with
    /// it.
    /// </summary>
    public ApplicationData ReadBackup(string path, string password)
    {
        lock (store.SyncRoot)
        {
        _auth.Require(Access.Configure);
        return store.ReadBackup(path, password);
        }
    }

    /// <summary>
    /// Compares accounts as records after sorting by Id, so a different order alone does not count
    /// as a change.
    /// </summary>
    public bool RestoreChangesAccounts(ApplicationData restored) =>
        !Data.Accounts.OrderBy(a => a.Id).SequenceEqual(
            restored.Accounts.OrderBy(a => a.Id));

    /// <summary>
    /// Approval is needed when the accounts differ, or when a configured school differs. Changes to
    /// purposes, students or charges alone do not require it.
    /// </summary>
    public bool RestoreRequiresApproval(ApplicationData restored) =>
        RestoreChangesAccounts(restored) || (Data.School != new SchoolData("", "")
            && Data.School != restored.School);

    /// <summary>
    /// The approval covers these parts of the snapshot. History, users and version are not part of
    /// the payload.
    /// </summary>
    public static string RestoreApprovalPayload(ApplicationData restored) => JsonSerializer.Serialize(new
    {
        school = restored.School,
        accounts = restored.Accounts,
        purposes = restored.Purposes,
        students = restored.Students,
        classrooms = restored.Classrooms,
        charges = restored.Charges,
        slips = restored.SlipIssues,
        payments = restored.Payments,
        sequence = restored.LastChargeNumber
    });

    /// <summary>
    /// Validation runs before the approval is consumed, so an invalid backup does not use up an
    /// approval.
    /// </summary>
    public void RestoreBackup(ApplicationData restored, SensitiveApproval? approval = null)
    {
        lock (store.SyncRoot)
        {
        _auth.Require(Access.Configure);
        DataRules.ValidateSnapshot(restored);
        if (RestoreRequiresApproval(restored))
            _auth.ConsumeApproval(approval, "restore-accounts", RestoreApprovalPayload(restored));
        RestoreBackupCore(restored);
        }
    }
    /// <summary>
    /// Shared restore step. It checks that the restored snapshot is valid and fits the current
    /// student limit before committing.
    /// </summary>
    private void RestoreBackupCore(ApplicationData restored)
    {
        DataRules.ValidateSnapshot(restored);
        EnsureStudentLimit(restored.Students.Count);
        // The current history is merged with the backup's history. DistinctBy keeps the first
        // occurrence, so for a shared Id the current entry wins, and the result is ordered by
        // time.
        var history = Data.History.Concat(restored.History).DistinctBy(h => h.Id).OrderBy(h => h.Time).ToList();
        // Keeping the higher LastChargeNumber prevents reuse of numbers. Example: current 120 and
        // backup 95 keep 120, so the next charge is 121. Users and login throttling are not taken
        // from the backup, because Commit restores them from the store.
        Commit(restored with { History = history,
                               LastChargeNumber = Math.Max(Data.LastChargeNumber, restored.LastChargeNumber) },
               "Vraćanje kopije", "skladište", "Korisnik potvrdio vraćanje rezervne kopije",
               new StorageOverview(Data.School.Name, Data.Accounts.Count, Data.Purposes.Count,
                                   Data.Students.Count, Data.Charges.Count, Data.Payments.Count),
               new StorageOverview(restored.School.Name, restored.Accounts.Count, restored.Purposes.Count,
                                   restored.Students.Count, restored.Charges.Count, restored.Payments.Count));
    }

    /// <summary>
    /// Examples: a limit of 3 stays 3, 50,000 becomes 10,000, and null becomes 10,000.
    /// </summary>
    private int CurrentStudentLimit() =>
        Math.Min(10_000, _studentLimit() ?? 10_000);
    private void EnsureStudentLimit(int count)
    {
        int limit = CurrentStudentLimit();
        // A separate message is used when the limit is exactly 3.
        if (count > limit)
            throw new InvalidOperationException(limit == 3
                ? $"Probna licenca dozvoljava najviše {limit} učenika. Za veći broj aktivirajte godišnju licencu."
                : $"Dostignuto je ograničenje od {limit:N0} učenika.");
    }

    /// <summary>
    /// Single write path for most changes. The audit entry is appended after any entries the caller
    /// already added to candidate.History, so bulk operations get per-item entries plus this
    /// summary.
    /// </summary>
    private void Commit(ApplicationData candidate, string action, string entity, string reason,
        object? before, object? after)
    {
        // DescribeState runs before saving. If it throws, for an unsupported type or a purpose
        // whose account is missing, nothing is stored.
        ChangeEntry entry = new(Guid.NewGuid(), DateTimeOffset.UtcNow, _auth.AuditActor, action,
            entity, reason, DescribeState(before), DescribeState(after));
        // The version never decreases, with a floor of 2. Users and LoginThrottle come from the
        // store because candidates built from Data have them stripped.
        store.Save(candidate with
        {
            Version = Math.Max(2, Math.Max(store.Data.Version, candidate.Version)),
            Users = store.Data.Users, LoginThrottle = store.Data.LoginThrottle,
            History = [.. candidate.History, entry]
        });
    }

    /// <summary>
    /// Renders before and after states as text for history. The count-based operations pass plain
    /// ints, and any type not listed throws.
    /// </summary>
    private string DescribeState(object? state) => state switch
    {
        null => "Nema prethodnog zapisa.",
        SchoolData s => $"Naziv: {s.Name}\nAdresa: {s.Address}\nEmail škole: {s.Email}\nEmail pošiljaoca obaveštenja: {s.NotificationSenderEmail}",
        AccountData a => $"Interni naziv: {a.Name}\nBroj računa: {a.Number}\nPrimalac: {a.Recipient}\nAktivan: {(a.IsActive ? "Da" : "Ne")}",
        PurposeData p => $"Usluga: {p.Name}\nSvrha: {p.PaymentPurpose}\nRačun: {Data.Accounts.Single(a => a.Id == p.AccountId).DisplayName}\nŠifra plaćanja: {p.PaymentCode}\nModel: {p.Model}\nPravilo poziva: {p.ReferenceRule}\nObračun: {(p.ChargePerDay ? "Po danu" : "Fiksni iznos")}\nAktivna: {(p.IsActive ? "Da" : "Ne")}",
        StudentData s => $"Interni broj: {s.Number}\nIme: {s.FirstName}\nPrezime: {s.LastName}\nOdeljenje: {s.Classroom}\nAktivan: {(s.IsActive ? "Da" : "Ne")}",
        StudentImportResult r => $"Dodato: {r.Added}\nIzmenjeno: {r.Updated}\nPreskočeno: {r.Skipped}",
        IReadOnlyList<string> c => c.Count == 0 ? "Nema podešenih odeljenja." : string.Join(", ", c),
        int count => $"Broj zapisa: {count}",
        ChargeData c => c.Details,
        SlipIssueData i => $"Zaduženje: {i.ChargeId}\nPrvi put izrađeno: {i.FirstIssuedAt:dd.MM.yyyy. HH:mm:ss zzz}\nKorisnik: {i.IssuedBy}\nNačin: {i.Method}",
        PaymentData p => p.Details,
        StorageOverview o => $"Škola: {o.SchoolName}\nBroj računa: {o.AccountCount}\nBroj namena: {o.PurposeCount}\nBroj učenika: {o.StudentCount}\nBroj zaduženja: {o.ChargeCount}\nBroj uplata: {o.PaymentCount}",
        _ => throw new InvalidOperationException("Vrsta istorijskog zapisa nije podržana.")
    };

    /// <summary>
    /// Turns rows from a previously exported Excel list into payments, each covering the full
    /// outstanding amount of one charge. Any invalid row aborts the whole import before anything is
    /// saved.
    /// </summary>
    public IReadOnlyList<PaymentData> ImportPaymentConfirmations(PaymentConfirmationBatch batch)
    {
        lock (store.SyncRoot)
        {
        _auth.Require(Access.Finance);
        if (batch.ConfirmedRows.Count is < 1 or > 1_000)
            throw new InvalidOperationException("Jednim Excel uvozom možete potvrditi od 1 do 1.000 uplata.");
        if (Data.Payments.Count + batch.ConfirmedRows.Count > PaymentRules.MaximumPayments)
            throw new InvalidOperationException("Uvoz bi prekoračio ograničenje evidencije uplata.");
        // Payments can be confirmed only for charges with a recorded slip issue.
        var issued = Data.SlipIssues.Select(i => i.ChargeId).ToHashSet();
        var payments = new List<PaymentData>();
        foreach (var row in batch.ConfirmedRows)
        {
            var charge = Data.Charges.SingleOrDefault(c => c.Id == row.ChargeId) ??
                throw new InvalidOperationException($"Zaduženje {row.ChargeNumber:D6} više ne postoji.");
            if (charge.Cancellation is not null)
                throw new InvalidOperationException($"Zaduženje {charge.Number:D6} je stornirano.");
            if (!issued.Contains(charge.Id))
                throw new InvalidOperationException($"Za zaduženje {charge.Number:D6} nije evidentirana izrađena uplatnica.");
            // Every identifying field must still match the exported row, so edits made after
            // export force a new export.
            if (charge.Number != row.ChargeNumber || charge.StudentNumber != row.StudentNumber ||
                charge.StudentName != row.StudentName || charge.Classroom != row.Classroom ||
                charge.PaymentPurpose != row.PaymentPurpose || charge.AccountNumber != row.AccountNumber ||
                charge.Model != row.Model || charge.Reference != row.Reference)
                throw new InvalidOperationException($"Red za zaduženje {charge.Number:D6} je promenjen. Napravite novi Excel spisak.");
            // The debt must equal what was exported. Example: a row expecting 5000 fails if a 2000
            // payment was posted since, leaving 3000.
            long outstanding = PaymentRules.Outstanding(Data, charge);
            if (outstanding != row.ExpectedOutstandingCents)
                throw new InvalidOperationException($"Dug za zaduženje {charge.Number:D6} se promenio od izvoza Excel spiska. Napravite novi spisak.");
            string statement = DataRules.Required(row.Statement, $"oznaku izvoda za zaduženje {charge.Number:D6}", 80);
            string transaction = DataRules.Required(row.Transaction, $"jedinstvenu transakciju/stavku za zaduženje {charge.Number:D6}", 100);
            string note = row.Note.Trim();
            if (note.Length > 300)
                throw new InvalidOperationException($"Napomena za zaduženje {charge.Number:D6} ima više od 300 znakova.");
            // The payment amount and its single allocation both equal the current outstanding
            // amount of that one charge.
            payments.Add(new PaymentData(Guid.NewGuid(), charge.AccountNumber, charge.Model, charge.Reference,
                row.PaymentDate, outstanding, statement, transaction, note,
                $"Potvrđeno Excel spiskom {batch.ExportId:D} za izrađene uplatnice.",
                [new PaymentAllocation(charge.Id, outstanding)], DateTimeOffset.UtcNow, _auth.AuditActor));
        }
        // Transactions are compared per account after ToUpperInvariant, so "tx1" and "TX1" in the
        // same batch count as duplicates.
        if (payments.GroupBy(p => (p.AccountNumber, Transaction: p.Transaction.ToUpperInvariant()))
                .Any(g => g.Count() > 1))
            throw new InvalidOperationException("Excel spisak sadrži dupliranu transakciju/stavku za isti račun.");
        var candidate = Data with { Version = 8, Payments = [.. Data.Payments, .. payments] };
        // The full candidate snapshot is checked by PaymentRules before the commit.
        PaymentRules.ValidateSnapshot(candidate);
        // History records the payment counts before and after, for example 250 and 262.
        Commit(candidate, "Uvoz plaćenih dugovanja iz Excela", batch.ExportId.ToString("D"),
               $"Finansije potvrdile {payments.Count} uplata iz spiska sa {batch.ExportedRows} dugovanja.",
               Data.Payments.Count, candidate.Payments.Count);
        return payments;
        }
    }

    /// <summary>
    /// Records a manual payment from a bank statement, with the allocations taken from the draft.
    /// </summary>
    public PaymentData SavePayment(PaymentDraft draft)
    {
        lock (store.SyncRoot)
        {
        _auth.Require(Access.Finance);
        if (Data.Payments.Count >= PaymentRules.MaximumPayments)
            throw new InvalidOperationException("Dostignuto je ograničenje od 10.000 uplata.");
        // The account number and reference are normalized before matching, and the amount is
        // parsed by the same rules as charges.
        var payment = new PaymentData(Guid.NewGuid(), DataRules.AccountNumber(draft.AccountNumber), draft.Model,
            PaymentRules.Reference(draft.Reference, draft.Model), draft.Date, ChargeRules.ParseAmount(draft.Amount),
            DataRules.Required(draft.Statement, "oznaku izvoda", 80), DataRules.Required(draft.Transaction, "jedinstvenu oznaku transakcije/stavke", 100),
            draft.Note?.Trim() ?? "", draft.ReviewReason?.Trim() ?? "", draft.Allocations.ToList(), DateTimeOffset.UtcNow, _auth.AuditActor);
        // When more than one active charge matches the payment, a review reason is required.
        // Required is used only as a check here.
        if (Data.Charges.Count(c => c.Cancellation is null && PaymentRules.Matches(payment, c)) > 1)
            DataRules.Required(payment.ReviewReason, "razlog raspodele prema svrsi i periodu za zajednički poziv", 300);
        // Re-posting a transaction that was previously reversed on the same account also needs a
        // reason.
        if (Data.Payments.Any(p => p.Reversal is not null && p.AccountNumber == payment.AccountNumber &&
                                   string.Equals(p.Transaction, payment.Transaction, StringComparison.OrdinalIgnoreCase)))
            DataRules.Required(payment.ReviewReason, "razlog ponovnog knjiženja stornirane transakcije", 300);
        var candidate = Data with { Version = 5,
            Payments = [.. Data.Payments, payment] };
        PaymentRules.ValidateSnapshot(candidate);
        // The review reason becomes the history reason when present. Otherwise a default text is
        // used.
        Commit(candidate, "Nova uplata", payment.Id.ToString(),
               payment.ReviewReason.Length > 0 ? payment.ReviewReason : "Knjiženje prema izvodu i pozivu na broj", null, payment);
        return payment;
        }
    }

    /// <summary>
    /// Adds allocations to an active payment. Allocations to the same charge are merged by summing.
    /// </summary>
    public PaymentData AllocatePayment(Guid id, IReadOnlyList<PaymentAllocation> allocations, string reason)
    {
        lock (store.SyncRoot)
        {
        _auth.Require(Access.Finance);
        var old = Data.Payments.SingleOrDefault(p => p.Id == id && p.Reversal is null) ?? throw new InvalidOperationException("Izaberite aktivnu uplatu.");
        reason = DataRules.Required(reason, "razlog raspodele ostatka", 300);
        if (allocations.Count == 0) throw new InvalidOperationException("Unesite iznos raspodele za najmanje jedno zaduženje.");
        // Null entries and zero or negative amounts are rejected before the merge.
        if (allocations.Any(a => a is null || a.AmountCents <= 0))
            throw new InvalidOperationException("Iznosi raspodele moraju biti pozitivni.");
        // Example: existing {A: 3000} plus new {A: 2000, B: 1000} becomes {A: 5000, B: 1000}. The
        // review reason is replaced by the new reason.
        var changed = old with { Allocations = old.Allocations.Concat(allocations).GroupBy(a => a.ChargeId)
            .Select(g => new PaymentAllocation(g.Key, g.Sum(a => a.AmountCents))).ToList(), ReviewReason = reason };
        var candidate = Data with { Payments = Data.Payments.Select(p => p.Id == id ? changed : p).ToList() };
        // Whether the new total fits the payment and the charges is left to
        // PaymentRules.ValidateSnapshot.
        PaymentRules.ValidateSnapshot(candidate);
        Commit(candidate, "Raspodela ostatka uplate", id.ToString(), reason, old, changed);
        return changed;
        }
    }

    /// <summary>
    /// Marks a payment reversed while keeping it in the list. A payment can be reversed only once.
    /// </summary>
    public void ReversePayment(Guid id, string reason)
    {
        lock (store.SyncRoot)
        {
        _auth.Require(Access.Finance);
        var old = Data.Payments.SingleOrDefault(p => p.Id == id) ?? throw new InvalidOperationException("Uplata ne postoji.");
        if (old.Reversal is not null) throw new InvalidOperationException("Uplata je već stornirana.");
        var changed = old with { Reversal = new PaymentReversal(DateTimeOffset.UtcNow, _auth.AuditActor, DataRules.Required(reason, "razlog storniranja uplate", 300)) };
        Commit(Data with { Payments = Data.Payments.Select(p => p.Id == id ? changed : p).ToList() }, "Storniranje uplate", id.ToString(), changed.Reversal.Reason, old, changed);
        }
    }

    /// <summary>
    /// Read access is enough for a preview, and nothing is recorded.
    /// </summary>
    public SlipDocument PreviewSlip(Guid chargeId)
    {
        lock (store.SyncRoot)
        {
        _auth.Require(Access.Read);
        return IpsQr.Preview(FindCharge(chargeId));
        }
    }

    /// <summary>
    /// Builds the PDF bytes only. Slip issues are recorded by ExportSlipPdf, not here.
    /// </summary>
    public byte[] CreateSlipPdf(IReadOnlyList<Guid> ids, bool internalNames = false)
    {
        lock (store.SyncRoot)
        {
        _auth.Require(Access.Finance);
        // The limit comes from SlipPdf.MaximumBatch, and ids must be distinct.
        if (ids.Count is < 1 or > SlipPdf.MaximumBatch || ids.Distinct().Count() != ids.Count)
            throw new InvalidOperationException("Izaberite 1–100 različitih zaduženja.");
        var bytes = SlipPdf.Create(ids.Select(id => IpsQr.Preview(FindCharge(id))).ToList(), internalNames);
        // Authorize again after the synchronous QR/PDF work. A demoted session must not touch stored data.
        _auth.Require(Access.Finance);
        return bytes;
        }
    }

    /// <summary>
    /// Issues are recorded only after WriteNew returns, so a failed write leaves no issue record.
    /// </summary>
    public void ExportSlipPdf(string path, IReadOnlyList<Guid> ids, bool internalNames = false)
    {
        lock (store.SyncRoot)
        {
        // Re-enters the lock, which the calling thread already holds.
        byte[] bytes = CreateSlipPdf(ids, internalNames);
        _auth.Require(Access.Finance);
        SlipPdf.WriteNew(path, bytes);
        RecordIssuedSlips(ids, "PDF");
        }
    }

    /// <summary>
    /// Builds a WPF FixedDocument for printing without recording anything. Printed slips are
    /// recorded separately through RecordPrintedSlips.
    /// </summary>
    public FixedDocument CreateSlipPrint(IReadOnlyList<Guid> ids, bool internalNames)
    {
        lock (store.SyncRoot)
        {
        _auth.Require(Access.Finance);
        if (ids.Count is < 1 or > SlipPdf.MaximumBatch || ids.Distinct().Count() != ids.Count)
            throw new InvalidOperationException("Izaberite 1–100 različitih zaduženja.");
        var document = SlipPdf.CreatePrintDocument(
            ids.Select(id => IpsQr.Preview(FindCharge(id))).ToArray(), internalNames);
        _auth.Require(Access.Finance);
        return document;
        }
    }

    public void RecordPrintedSlips(IReadOnlyList<Guid> ids)
    {
        lock (store.SyncRoot)
        {
        _auth.Require(Access.Finance);
        // Checks that every charge exists before anything is recorded, so one missing id records
        // nothing.
        foreach (var id in ids) FindCharge(id);
        RecordIssuedSlips(ids, "Štampa");
        }
    }

    /// <summary>
    /// Stores one issue record per charge, the first one.
    /// </summary>
    private void RecordIssuedSlips(IReadOnlyList<Guid> ids, string method)
    {
        if (ids.Count is < 1 or > SlipPdf.MaximumBatch || ids.Distinct().Count() != ids.Count)
            throw new InvalidOperationException("Izaberite 1–100 različitih zaduženja.");
        // Charges that already have an issue record are skipped.
        var alreadyIssued = Data.SlipIssues.Select(i => i.ChargeId).ToHashSet();
        // alreadyIssued.Add drops charges with an earlier issue, so only the first time, user and method
        // are kept.
        var issues = ids.Where(alreadyIssued.Add).Select(id => new SlipIssueData(
            id, DateTimeOffset.UtcNow, _auth.AuditActor, method)).ToList();
        // Repeating the same file must not rewrite the original audit timestamp.
        if (issues.Count == 0) return;
        // Example: with A already issued, ids A and B record only B, and the reason reads 1 slip.
        var candidate = Data with { Version = 8,
                                    SlipIssues = [.. Data.SlipIssues, .. issues] };
        Commit(candidate, "Izrada uplatnica", "uplatnice", $"Prvi put izrađeno {issues.Count} uplatnica ({method})",
               Data.SlipIssues.Count, Data.SlipIssues.Count + issues.Count);
    }

    /// <summary>
    /// Cancelled charges are returned as well. Only a missing Id throws.
    /// </summary>
    private ChargeData FindCharge(Guid id) => Data.Charges.SingleOrDefault(c => c.Id == id) ??
        throw new InvalidOperationException("Zaduženje više ne postoji. Osvežite pregled.");

    /// <summary>
    /// Replaces the classroom list with the given names after normalizing, removing duplicates and
    /// sorting them.
    /// </summary>
    public void SaveClassrooms(IReadOnlyList<string> classrooms)
    {
        lock (store.SyncRoot)
        {
        _auth.Require(Access.Configure);
        // Duplicates are removed case-insensitively, keeping the first spelling. Sorting is by
        // grade and section, then by ordinal text.
        var normalized = classrooms.Select(ClassroomRules.Normalize).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(ClassroomSortKey).ThenBy(c => c, StringComparer.Ordinal).ToList();
        // Every classroom used by any student, active or not, must remain in the list.
        if (Data.Students.Select(s => s.Classroom).Distinct(StringComparer.OrdinalIgnoreCase)
                .Except(normalized, StringComparer.OrdinalIgnoreCase).Any())
            throw new InvalidOperationException(
                "Ne možete ukloniti odeljenje koje je dodeljeno učeniku. Najpre promenite odeljenje učenika.");
        // Compares in order with default string equality, so a change in order or casing counts as
        // a change.
        if (Data.Classrooms.SequenceEqual(normalized)) return;
        Commit(Data with { Version = 7, Classrooms = normalized }, "Podešavanje odeljenja",
            "odeljenja", "Izmena liste odeljenja", Data.Classrooms, normalized);
        }
    }

    /// <summary>
    /// Moves students to new classrooms, given as a map from student Id to classroom text.
    /// </summary>
    public void PromoteStudents(IReadOnlyDictionary<Guid, string> changes)
    {
        lock (store.SyncRoot)
        {
        _auth.Require(Access.Finance);
        if (changes.Count == 0)
            throw new InvalidOperationException("Izaberite najmanje jednog učenika za prelazak.");
        var students = Data.Students.ToList();
        var history = new List<ChangeEntry>();
        // The returned user supplies the Username for the per-student history entries.
        var actor = _auth.Require(Access.Finance);
        foreach (var change in changes)
        {
            // Only active students can be moved. An unknown or inactive Id aborts the whole
            // operation.
            int index = students.FindIndex(s => s.Id == change.Key && s.IsActive);
            if (index < 0)
                throw new InvalidOperationException("Izabrani učenik više nije aktivan ili ne postoji.");
            var before = students[index];
            var classroom = ClassroomRules.Normalize(change.Value);
            var after = before with { Classroom = classroom };
            // Entries whose classroom is already correct are skipped. If every entry is skipped,
            // the operation throws below.
            if (after == before) continue;
            students[index] = after;
            history.Add(new ChangeEntry(Guid.NewGuid(), DateTimeOffset.UtcNow, actor.Username,
                "Prelazak u naredno odeljenje", after.Id.ToString(), "Potvrđen prelazak učenika",
                DescribeState(before), DescribeState(after)));
        }
        if (history.Count == 0)
            throw new InvalidOperationException("Nema izmena za čuvanje.");
        // Every requested classroom joins the classroom list, including those for skipped
        // students.
        var classrooms = Data.Classrooms.Concat(changes.Values.Select(ClassroomRules.Normalize))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(ClassroomSortKey).ThenBy(c => c, StringComparer.Ordinal).ToList();
        var candidate = Data with { Version = 7, Students = students,
            Classrooms = classrooms, History = [.. Data.History, .. history] };
        // The summary records the number of changed students against the number requested.
        Commit(candidate, "Godišnji prelazak učenika", "učenici", "Korisnik je potvrdio pojedinačna odeljenja",
               history.Count, changes.Count);
        }
    }

    /// <summary>
    /// Sort key of grade position times 100 plus section. Example: a grade at index 2 with section
    /// 4 gives 204.
    /// </summary>
    private static int ClassroomSortKey(string classroom)
    {
        string normalized = ClassroomRules.Normalize(classroom);
        // Relies on the normalized form "grade-section" with a hyphen. A grade not found in Grades
        // yields index -1 and sorts first.
        string grade = normalized[..normalized.IndexOf('-')];
        int section = int.Parse(normalized[(normalized.IndexOf('-') + 1)..],
            CultureInfo.InvariantCulture);
        return Array.IndexOf(ClassroomRules.Grades.ToArray(), grade) * 100 + section;
    }

    /// <summary>
    /// Adds a student or edits one by Id. allowSimilar confirms that a student with the same name
    /// is a different person.
    /// </summary>
    public StudentData SaveStudent(StudentDraft draft, string reason, bool allowSimilar = false)
    {
        lock (store.SyncRoot)
        {
        _auth.Require(Access.Finance);
        draft = StudentRules.Validate(draft);
        // A given Id must still exist. Inactive students can be edited.
        var before = draft.Id is Guid id
            ? Data.Students.SingleOrDefault(s => s.Id == id) ??
              throw new InvalidOperationException("Izabrani učenik više nije u evidenciji. Ponovo otvorite pregled.")
            : null;
        // The name check applies only to new students or to edits that change the name, so
        // unrelated edits are not blocked.
        if (before is null || !StudentRules.SameName(before, draft))
        {
            // Only whether any match exists matters, so the search stops after at most two
            // matches.
            var similar = Data.Students.Where(s => s.Id != draft.Id && StudentRules.SameName(s, draft)).Take(2).ToList();
            if (similar.Count > 0 && !allowSimilar)
                throw new InvalidOperationException("Postoji učenik sa istim imenom i prezimenom. Proverite tabelu; za zasebnog učenika označite potvrdu mogućeg duplikata.");
        }
        var after = BuildStudent(draft, before, Data.Students, CurrentStudentLimit());
        // Record equality means an unchanged student returns without history.
        if (before == after) return after;
        reason = before is null && string.IsNullOrWhiteSpace(reason) ? "Dodavanje učenika" :
                 DataRules.Required(reason, "razlog izmene učenika", 300);
        var students = Data.Students.Where(s => s.Id != after.Id).Append(after).ToList();
        Commit(Data with { Version = 3, Students = students },
               before is null ? "Novi učenik" : "Izmena učenika", after.Id.ToString(), reason, before, after);
        return after;
        }
    }

    /// <summary>
    /// Enforces the cap only when adding. Edits keep their Id and internal number.
    /// </summary>
    private static StudentData BuildStudent(
        StudentDraft draft, StudentData? before, IReadOnlyList<StudentData> current, int maximumStudents)
    {
        if (before is null && current.Count >= maximumStudents)
            throw new InvalidOperationException(maximumStudents == 3
                ? $"Probna licenca dozvoljava najviše {maximumStudents} učenika. Za veći broj aktivirajte godišnju licencu."
                : $"Dostignuto je ograničenje od {maximumStudents:N0} učenika.");
        return new StudentData(before?.Id ?? Guid.NewGuid(), before?.Number ?? NewStudentNumber(current),
            draft.FirstName, draft.LastName, draft.Classroom, draft.IsActive);
    }

    /// <summary>
    /// Picks a random 8-digit number between 10,000,000 and 99,999,999 that no current student has,
    /// making at most 100 attempts.
    /// </summary>
    private static string NewStudentNumber(IReadOnlyList<StudentData> students)
    {
        for (int attempt = 0; attempt < 100; attempt++)
        {
            string number = RandomNumberGenerator.GetInt32(10_000_000, 100_000_000)
                            .ToString(CultureInfo.InvariantCulture);
            if (students.All(s => s.Number != number)) return number;
        }
        throw new InvalidOperationException("Nije dodeljen slobodan interni broj. Pokušajte ponovo.");
    }

    /// <summary>
    /// Classifies each parsed row for review without saving anything.
    /// </summary>
    public StudentImportPreview PreviewStudentImport(string text)
    {
        lock (store.SyncRoot)
        {
        var actor = _auth.Require(Access.Finance);
        var rows = StudentImportText.Read(text);
        var previews = rows.Select(row =>
        {
            if (row.Error.Length > 0) return row with { Message = row.Error };
            if (row.Number.Length > 0)
            {
                // A number repeated inside the import marks every row that carries it.
                if (rows.Count(r => r.Number == row.Number) > 1)
                    return row with { Error = "Interni broj je ponovljen u ovom uvozu.", Message = "Ispravite izvor ili preskočite ove redove." };
                var existing = Data.Students.SingleOrDefault(s => s.Number == row.Number);
                // A known number suggests an update of that student. An unknown number is an
                // error, because new students must not bring their own number.
                return existing is null
                    ? row with { Error = "Interni broj ne postoji u evidenciji.", Message = "Za novog učenika ostavite broj praznim; za izmenu upotrebite postojeći broj." }
                    : row with { SuggestedTarget = existing.Id, Message = "Izmena postojećeg učenika " + existing.Number + ". Proverite unete podatke." };
            }
            // A name matching a stored student, or another row in the same import, flags a
            // possible duplicate.
            bool possible = Data.Students.Any(s => StudentRules.SameName(s, row.Draft)) ||
                            rows.Any(r => r.Row != row.Row && r.Draft is not null && SameDraftName(r.Draft, row.Draft));
            return row with { PossibleDuplicate = possible, Message = possible
                ? "Mogući duplikat imena. Izaberite: zaseban novi učenik uz potvrdu, ručno povezivanje ili preskoči."
                : "Novi učenik; nasumičan interni broj dodeljuje se pri čuvanju." };
        }).ToArray();
        // The preview keeps this instance, the user and a copy of the current students, which
        // ImportStudents checks before saving.
        return new StudentImportPreview(this, actor.Id, Data.Students.ToArray(), previews);
        }
    }

    /// <summary>
    /// Case-insensitive first and last name comparison between two import drafts.
    /// </summary>
    private static bool SameDraftName(StudentDraft a, StudentDraft b) =>
        string.Equals(a.FirstName, b.FirstName, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(a.LastName, b.LastName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Applies one decision per preview row and saves all changes in one commit, or saves nothing.
    /// </summary>
    public StudentImportResult ImportStudents(
        StudentImportPreview preview, IReadOnlyList<StudentImportDecision> decisions, string reason)
    {
        lock (store.SyncRoot)
        {
        var actor = _auth.Require(Access.Finance);
        // The baseline is compared by value, element by element, so any change to any student
        // since the preview invalidates it.
        if (!ReferenceEquals(preview.Owner, this) || actor.Id != preview.Actor ||
            !Data.Students.SequenceEqual(preview.Baseline))
            throw new InvalidOperationException(
                "Evidencija ili korisnik su promenjeni od pregleda. Ponovo pripremite uvoz.");
        reason = DataRules.Required(reason, "razlog uvoza", 300);
        // There must be exactly one decision per preview row, with no repeated or unknown row
        // numbers.
        if (decisions.Count != preview.Rows.Count ||
            decisions.Select(d => d.Row).Distinct().Count() != decisions.Count ||
            decisions.Any(d => !preview.Rows.Any(r => r.Row == d.Row)))
            throw new InvalidOperationException("Svaki red pregleda mora imati jednu izabranu radnju.");
        var students = Data.Students.ToList();
        var history = new List<ChangeEntry>();
        var changedExistingIds = new HashSet<Guid>();
        int added = 0, updated = 0, skipped = 0;
        foreach (var row in preview.Rows)
        {
            var choice = decisions.Single(d => d.Row == row.Row);
            if (choice.Action == StudentImportAction.Skip) { skipped++; continue; }
            // Rows with parse errors can only be skipped.
            if (row.Error.Length > 0 || row.Draft is null)
                throw new InvalidOperationException($"Red {row.Row}: {row.Error}");
            // Add is refused for numbered rows, and for flagged duplicates unless confirmed.
            // Update uses the chosen TargetId, which may differ from the suggested target.
            StudentData? before = choice.Action switch
            {
                StudentImportAction.Add when row.Number.Length > 0 =>
                    throw new InvalidOperationException($"Red {row.Row}: postojeći broj ne može se dodati kao novi učenik."),
                StudentImportAction.Add when row.PossibleDuplicate && !choice.AllowSimilar =>
                    throw new InvalidOperationException($"Red {row.Row}: potvrdite da je u pitanju zaseban učenik istog imena."),
                StudentImportAction.Add => null,
                StudentImportAction.Update => students.SingleOrDefault(s =>
                    s.Id == choice.TargetId) ??
                    throw new InvalidOperationException($"Red {row.Row}: izaberite postojećeg učenika za povezivanje."),
                _ => throw new InvalidOperationException($"Red {row.Row}: izaberite radnju ili preskočite red.")
            };
            if (before is not null && row.Number.Length > 0 && row.Number != before.Number)
                throw new InvalidOperationException($"Red {row.Row}: izabrani učenik ima drugi interni broj.");
            // Each existing student may be changed by at most one row.
            if (before is not null && !changedExistingIds.Add(before.Id))
                throw new InvalidOperationException("Više redova menja istog učenika. Ispravite izbor pre čuvanja.");
            var draft = StudentRules.Validate(row.Draft with { Id = before?.Id });
            // The check runs against the working list, so students added earlier in this import
            // count as existing names.
            if ((before is null || !StudentRules.SameName(before, draft)) &&
                students.Any(s => s.Id != before?.Id && StudentRules.SameName(s, draft)) &&
                !choice.AllowSimilar)
                throw new InvalidOperationException($"Red {row.Row}: postoji drugo lice istog imena. Proverite i potvrdite mogući duplikat.");
            // The working list is passed in, so earlier additions count toward the cap and toward
            // the uniqueness of new numbers.
            var after = BuildStudent(draft, before, students, CurrentStudentLimit());
            // An Update that changes nothing counts as skipped. Example: 5 rows with 1 skip, 3
            // adds and 1 identical update give (3, 0, 2).
            if (before == after) { skipped++; continue; }
            // Replacing by Id moves an updated student to the end of the list.
            students.RemoveAll(s => s.Id == after.Id);
            students.Add(after);
            history.Add(new ChangeEntry(Guid.NewGuid(), DateTimeOffset.UtcNow, actor.Username,
                before is null ? "Uvoz novog učenika" : "Uvoz izmene učenika",
                after.Id.ToString(), reason, DescribeState(before), DescribeState(after)));
            if (before is null) added++; else updated++;
        }
        // An import where every row was skipped or unchanged is refused.
        if (added + updated == 0)
            throw new InvalidOperationException("Nema novih ili izmenjenih podataka za čuvanje.");
        var result = new StudentImportResult(added, updated, skipped);
        var candidate = Data with { Version = 3, Students = students,
            History = [.. Data.History, .. history] };
        // Per-student entries go into History first, and Commit then appends the summary with zero
        // counts as the before state.
        Commit(candidate, "Uvoz učenika", "učenici", reason, new StudentImportResult(0, 0, 0), result);
        return result;
        }
    }

    /// <summary>
    /// Counts shown as the before and after states of a backup restore.
    /// </summary>
    private sealed record StorageOverview(string SchoolName, int AccountCount, int PurposeCount,
        int StudentCount, int ChargeCount, int PaymentCount);
}
