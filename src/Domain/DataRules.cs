/*
 * Checks a loaded ApplicationData snapshot field by field and normalizes user-entered account,
 * purpose and text values. Required and AccountNumber return normalized forms, and the snapshot
 * checks compare stored values to those forms, so anything not already normalized is rejected
 * rather than fixed. ValidateSnapshot runs in a fixed order: structure and school data, accounts,
 * purposes, students, classrooms, charges via ChargeRules, slip issues, payments via PaymentRules,
 * then users. Later steps rely on earlier ones, such as unique account Ids before purpose lookups,
 * and checked students, accounts and purposes before charges are matched against them.
 */
using SkolskaNaplata.Domain;
using SkolskaNaplata.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SkolskaNaplata.Domain
{
    public static class DataRules
    {
        /// <summary>
        /// Trims the value, treating null as empty, and returns it. It throws when the result is
        /// empty or longer than maxLength, and the length limit applies after trimming.
        /// </summary>
        public static string Required(string value, string label, int maxLength)
        {
            string text = value?.Trim() ?? "";
            if (text.Length == 0) throw new InvalidOperationException("Unesite " + label + ".");
            if (text.Length > maxLength) throw new InvalidOperationException($"Polje {label} može imati najviše {maxLength} znakova.");
            return text;
        }

        /// <summary>
        /// The canonical form is 3 digits, 13 digits and 2 digits joined by dashes. Eighteen plain
        /// digits are split 3/13/2, and a dashed form with a shorter middle part is zero-padded, so
        /// "160-5-12" becomes "160-0000000000005-12". An already canonical number comes back as the
        /// same text.
        /// </summary>
        public static string AccountNumber(string value)
        {
            string text = value?.Trim() ?? "";
            if (Regex.IsMatch(text, "^[0-9]{18}$"))
                return $"{text[..3]}-{text[3..16]}-{text[16..]}";
            Match match = Regex.Match(text, "^([0-9]{3})-([0-9]{1,13})-([0-9]{2})$");
            if (!match.Success)
                throw new InvalidOperationException("Broj računa unesite kao 3 cifre–do 13 cifara–2 cifre, ili kao 18 cifara bez crtica.");
            return match.Groups[1].Value + "-" + match.Groups[2].Value.PadLeft(13, '0') + "-" + match.Groups[3].Value;
        }

        /// <summary>
        /// Returns a copy with normalized name, number and recipient; other fields, including
        /// IsActive, are carried over unchanged.
        /// </summary>
        public static AccountData ValidateAccount(AccountData account)
        {
            if (account.Id == Guid.Empty) throw new InvalidOperationException("Nedostaje identifikator računa.");
            return account with
            {
                Name = Required(account.Name, "interni naziv računa", 100),
                Number = AccountNumber(account.Number),
                Recipient = Required(account.Recipient, "naziv primaoca", 200)
            };
        }

        /// <summary>
        /// The purpose's AccountId must match one entry in accounts; SingleOrDefault also throws if
        /// more than one matches, which is why the snapshot checks account Ids for uniqueness
        /// first. An active purpose cannot use an inactive account.
        /// </summary>
        public static PurposeData ValidatePurpose(PurposeData purpose, IReadOnlyList<AccountData> accounts)
        {
            if (purpose.Id == Guid.Empty) throw new InvalidOperationException("Nedostaje identifikator namene.");
            AccountData account = accounts.SingleOrDefault(a => a.Id == purpose.AccountId)
                ?? throw new InvalidOperationException("Izaberite podrazumevani račun.");
            if (purpose.IsActive && !account.IsActive) throw new InvalidOperationException("Aktivna namena mora koristiti aktivan račun.");
            if (!Regex.IsMatch(purpose.PaymentCode ?? "", "^[0-9]{3}$"))
                throw new InvalidOperationException("Šifra plaćanja mora imati tri cifre.");
            if (purpose.Model is not ("00" or "97")) throw new InvalidOperationException("Izaberite podržani model: 00 ili 97.");
            if (!ReferenceRules.Contains(purpose.ReferenceRule))
                throw new InvalidOperationException("Izaberite pravilo poziva na broj.");
            return purpose with
            {
                Name = Required(purpose.Name, "naziv usluge", 100),
                PaymentPurpose = Required(purpose.PaymentPurpose, "svrhu uplate", 140)
            };
        }

        /// <summary>
        /// Purposes may use any of these six rules; stored charges accept only the last three (see
        /// ChargeRules.ValidateSnapshot).
        /// </summary>
        public static IReadOnlyList<string> ReferenceRules { get; } = new[]
        {
            "Nije definisano — izdavanje blokirano", "Pravilo škole — potrebna potvrda", "Pravilo Uprave za trezor — potrebna potvrda",
    "Godina–broj učenika", "Ručni unos", "Godina–interni broj učenika–oznaka zaduženja"
        };

        public static void ValidateSnapshot(ApplicationData data)
        {
            // Versions 1 to 8 are accepted. Features are gated by version: users need 2, students
            // 3, charges 4, the rules "Godina–broj učenika" and "Ručni unos" 6, classrooms 7 and
            // slip issues 8.
            if (data.Version is < 1 or > 8) throw new InvalidOperationException("Verzija podataka nije podržana.");
            if (data.School == null || data.Accounts == null || data.Purposes == null || data.Students == null || data.Classrooms == null ||
                data.Charges == null || data.SlipIssues == null || data.Payments == null || data.History == null || data.Users == null || data.LoginThrottle == null)
                throw new InvalidOperationException("Datoteka nema sve potrebne podatke.");
            if (data.School.Name == null || data.School.Address == null || data.School.Name.Length > 200 || data.School.Address.Length > 400)
                throw new InvalidOperationException("Neispravni podaci škole.");
            // The stored addresses must already equal what ValidateEmail returns, so an address
            // not in that form is rejected.
            if (data.School.Email == null || data.School.NotificationSenderEmail == null ||
                AdministrationService.ValidateEmail(data.School.Email) != data.School.Email ||
                AdministrationService.ValidateEmail(data.School.NotificationSenderEmail) != data.School.NotificationSenderEmail)
                throw new InvalidOperationException("Neispravne email adrese škole.");
            if (data.Accounts.Count > 500 || data.History.Count > 10000)
                throw new InvalidOperationException("Prekoračeno je ograničenje skladišta.");
            // Null entries are rejected before the Select calls and lambdas below dereference
            // them.
            if (data.Accounts.Any(a => a == null) || data.Purposes.Any(p => p == null) || data.History.Any(h => h == null))
                throw new InvalidOperationException("Datoteka sadrži neispravan zapis.");
            // Uniqueness is tested on normalized copies, so the same account written with and
            // without dashes counts as a duplicate.
            List<AccountData> accounts = data.Accounts.Select(ValidateAccount).ToList();
            if (accounts.Select(a => a.Id).Distinct().Count() != data.Accounts.Count ||
                accounts.Select(a => a.Number).Distinct().Count() != data.Accounts.Count)
                throw new InvalidOperationException("Datoteka sadrži duplirane račune.");
            // Called only for its checks; the normalized copies it returns are not stored. It also
            // ensures each Name is non-empty before the Trim in the duplicate check below.
            foreach (PurposeData p in data.Purposes) ValidatePurpose(p, accounts);
            if (data.Version < 6 && data.Purposes.Any(p => p.ReferenceRule is "Godina–broj učenika" or "Ručni unos"))
                throw new InvalidOperationException("Pravila poziva zahtevaju verziju podataka 6.");
            // Purpose names must differ when case and surrounding spaces are ignored.
            if (data.Purposes.Select(p => p.Id).Distinct().Count() != data.Purposes.Count ||
                data.Purposes.Select(p => p.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != data.Purposes.Count)
                throw new InvalidOperationException("Datoteka sadrži duplirane namene.");
            if (data.Users.Count > 200 || data.Users.Any(u => u == null) ||
                data.LoginThrottle.Failures is < 0 or > 5)
                throw new InvalidOperationException("Neispravna evidencija korisnika.");
            if (data.Students.Count > StudentRules.MaximumStudents || data.Students.Any(s => s == null) || (data.Students.Count > 0 && data.Version < 3))
                throw new InvalidOperationException("Neispravna evidencija učenika ili nepodržana verzija podataka.");
            // The second argument is true only for data version 7 or later.
            foreach (StudentData student in data.Students) StudentRules.Validate(student, data.Version >= 7);
            // Each classroom must already be in the form ClassroomRules.Normalize produces, and
            // names must be unique ignoring case.
            if (data.Classrooms.Count > 800 || data.Classrooms.Any(c => ClassroomRules.Normalize(c) != c) ||
                data.Classrooms.Distinct(StringComparer.OrdinalIgnoreCase).Count() != data.Classrooms.Count)
                throw new InvalidOperationException("Neispravna evidencija odeljenja.");
            if (data.Classrooms.Count > 0 && data.Version < 7)
                throw new InvalidOperationException("Podešena odeljenja zahtevaju verziju podataka 7.");
            if (data.Students.Select(s => s.Id).Distinct().Count() != data.Students.Count ||
                data.Students.Select(s => s.Number).Distinct().Count() != data.Students.Count)
                throw new InvalidOperationException("Datoteka sadrži duplirane identifikatore učenika.");
            // Runs after accounts, purposes and students are checked, since charges are matched
            // against those lists. It also ensures unique charge Ids, which the ToDictionary call
            // below needs.
            ChargeRules.ValidateSnapshot(data);
            // At most one slip issue may exist per charge.
            if (data.SlipIssues.Count > 10000 ||
                (data.SlipIssues.Count > 0 && data.Version < 8) || data.SlipIssues.Any(i => i == null) ||
                data.SlipIssues.Select(i => i.ChargeId).Distinct().Count() != data.SlipIssues.Count)
                throw new InvalidOperationException("Neispravna evidencija izrađenih uplatnica.");
            Dictionary<Guid, ChargeData> charges = data.Charges.ToDictionary(c => c.Id);
            // Each issue must name an existing charge, must not predate it, must have a trimmed
            // issuer, and must use the method "PDF" or "Štampa".
            foreach (SlipIssueData issue in data.SlipIssues)
                if (!charges.TryGetValue(issue.ChargeId, out ChargeData charge) || issue.FirstIssuedAt < charge.CreatedAt ||
                    DataRules.Required(issue.IssuedBy, "korisnika koji je izradio uplatnicu", 100) != issue.IssuedBy ||
                    issue.Method is not ("PDF" or "Štampa"))
                    throw new InvalidOperationException("Neispravna evidencija izrađenih uplatnica.");
            PaymentRules.ValidateSnapshot(data);
            // A non-empty user list needs version 2 and at least one active administrator;
            // usernames must be unique ignoring case.
            if (data.Users.Count > 0 && (data.Version < 2 ||
                !data.Users.Any(u => u.IsActive && u.Role == UserRole.Administrator)))
                throw new InvalidOperationException("Nedostaje aktivni administrator ili verzija podataka nije ispravna.");
            if (data.Users.Select(u => u.Id).Distinct().Count() != data.Users.Count ||
                data.Users.Select(u => u.Username).Distinct(StringComparer.OrdinalIgnoreCase).Count() != data.Users.Count)
                throw new InvalidOperationException("Duplirani korisnički nalozi.");
            // Convert.FromBase64String throws FormatException on malformed text, which is caught
            // and rethrown as InvalidOperationException so callers see one exception type.
            try
            {
                // Stored credential data must have exact shapes: 600000 iterations, a 16-byte
                // salt, a 32-byte hash, a 32-character base32 TOTP secret, a 16-byte recovery
                // salt, and up to eight recovery hashes of 64 uppercase hex characters. The
                // username must already be in AuthenticationService.Username's form, the session
                // timeout must be one of the offered choices, and LastTotpStep may go down to -1.
                foreach (UserData user in data.Users)
                    if (user.Id == Guid.Empty || user.SecurityStamp == Guid.Empty || !Enum.IsDefined(user.Role) ||
                        user.Failures is < 0 or > 5 || user.LastTotpStep < -1 ||
                        !AuthenticationService.SessionTimeoutChoices.Contains(user.SessionTimeoutMinutes) ||
                        user.Username == null || AuthenticationService.Username(user.Username) != user.Username ||
                        user.Password == null || user.Password.Iterations != 600000 || Convert.FromBase64String(user.Password.Salt).Length != 16 ||
                        Convert.FromBase64String(user.Password.Hash).Length != 32 || user.TotpSecret == null || !Regex.IsMatch(user.TotpSecret, "^[A-Z2-7]{32}$") || user.RecoverySalt == null || Convert.FromBase64String(user.RecoverySalt).Length != 16 ||
                        user.RecoveryHashes == null || user.RecoveryHashes.Count > 8 ||
                        user.RecoveryHashes.Any(h => h == null || !Regex.IsMatch(h, "^[A-F0-9]{64}$")))
                        throw new InvalidOperationException("Neispravni bezbednosni podaci korisnika.");
            }
            catch (FormatException)
            {
                throw new InvalidOperationException("Format bezbednosnih podataka nije ispravan.");
            }
        }
    }
}
