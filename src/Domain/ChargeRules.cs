/*
 * Validates and formats charge amounts, day counts and payment-purpose text, and checks the stored
 * charge list of a loaded data snapshot. Amounts are kept as whole cents in a long throughout.
 * ParseAmount and FormatInputAmount round-trip through a plain dotted form, while FormatAmount is
 * for display. DailyAmount serves both entry and ValidateSnapshot, which recomputes per-day
 * charges to confirm the stored total. ValidateSnapshot looks each charge's student, account and
 * purpose up in the snapshot's lists, so those lists must already be present.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using SkolskaNaplata.Security;

namespace SkolskaNaplata.Domain
{
    public static class ChargeRules
    {
        public const int MaximumCharges = 10000;
        /// <summary>
        /// 999999999 cents is 9999999,99 RSD, the largest value the seven-integer-digit input
        /// pattern can express.
        /// </summary>
        public const long MaximumAmountCents = 999999999L;

        /// <summary>
        /// Accepts up to seven integer digits and at most two decimals, with either comma or dot as
        /// separator and no grouping. For example, "1250,50" becomes 1250.50 and then 125050 cents.
        /// Zero values such as "0,00" pass the pattern but fail the range check below.
        /// </summary>
        public static long ParseAmount(string text)
        {
            string value = text?.Trim() ?? "";
            if (!Regex.IsMatch(value, @"^[0-9]{1,7}([.,][0-9]{1,2})?$"))
                throw new InvalidOperationException("Iznos unesite bez razdvajača hiljada, sa najviše dve decimale (npr. 1250,50).");
            // The comma is swapped for a dot so invariant-culture parsing reads it as the decimal
            // point; with at most two decimals the multiplication by 100 is exact.
            long cents = (long)(decimal.Parse(value.Replace(',', '.'), CultureInfo.InvariantCulture) * 100m);
            if (cents < 1 || cents > MaximumAmountCents)
                throw new InvalidOperationException("Iznos mora biti od 0,01 do 9999999,99 RSD.");
            return cents;
        }

        /// <summary>
        /// Display form with the Serbian Latin culture's group and decimal separators and exactly
        /// two decimals.
        /// </summary>
        public static string FormatAmount(long cents)
        {
            return (cents / 100m).ToString("N2", CultureInfo.GetCultureInfo("sr-Latn-RS"));
        }

        /// <summary>
        /// Produces dot-decimal text without grouping, e.g. 125050 becomes "1250.50", which
        /// ParseAmount accepts back.
        /// </summary>
        public static string FormatInputAmount(long cents)
        {
            return (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static int ParseDays(string text)
        {
            string value = text?.Trim() ?? "";
            // The three-digit pattern keeps TryParse from overflowing, and the result must be 1 to
            // 366.
            if (!Regex.IsMatch(value, @"^[0-9]{1,3}$") || !int.TryParse(value, out int days) || days < 1 || days > 366)
                throw new InvalidOperationException("Broj dana mora biti ceo broj od 1 do 366.");
            return days;
        }

        /// <summary>
        /// Total for a per-day price: 1500 cents for 20 days gives 30000 cents. Inputs outside
        /// their own ranges, or a total above MaximumAmountCents, are rejected.
        /// </summary>
        public static long DailyAmount(long unitPriceCents, int days)
        {
            if (unitPriceCents < 1 || unitPriceCents > MaximumAmountCents || days < 1 || days > 366)
                throw new InvalidOperationException("Cena po danu ili broj dana nisu ispravni.");
            long cents;
            try { cents = checked(unitPriceCents * days); }
            catch (OverflowException) { throw new InvalidOperationException("Ukupan iznos je previsok."); }
            if (cents > MaximumAmountCents)
                throw new InvalidOperationException("Ukupan iznos je viši od 9999999,99 RSD.");
            return cents;
        }

        /// <summary>
        /// Joins purpose and period, and appends " - rata" with the installment only when the
        /// installment is non-empty; ("Užina", "mart", "2") gives "Užina - mart - rata 2". Required
        /// then trims the result and rejects it above 140 characters.
        /// </summary>
        public static string PaymentPurpose(string purpose, string period, string installment)
        {
            return DataRules.Required(purpose + " - " + period + (installment.Length == 0 ? "" : " - rata " + installment),
                "svrhu uplate sa periodom i ratom", 140);
        }

        /// <summary>
        /// Throws on the first rule a stored charge breaks; nothing is repaired.
        /// </summary>
        public static void ValidateSnapshot(ApplicationData data)
        {
            // Charges, and a nonzero LastChargeNumber, both need data version 4 or later; charge
            // numbers must run from 1 up to LastChargeNumber.
            if (data.Charges == null || data.Charges.Count > MaximumCharges ||
                (data.Charges.Count > 0 && data.Version < 4) ||
                (data.LastChargeNumber < 0 || data.LastChargeNumber > 999999) ||
                (data.LastChargeNumber > 0 && data.Version < 4))
                throw new InvalidOperationException("Neispravna evidencija zaduženja ili verzija podataka.");
            foreach (ChargeData charge in data.Charges)
            {
                // A charge must point at an existing student by both Id and Number, and at an
                // existing account and purpose. Only the last three rules of
                // DataRules.ReferenceRules are allowed, and every rule but the internal-number one
                // also needs version 6.
                if (charge == null || charge.Id == Guid.Empty || charge.Number < 1 || charge.Number > data.LastChargeNumber ||
                    charge.AmountCents < 1 || charge.AmountCents > MaximumAmountCents ||
                    charge.IssueDate.Year < 2000 || charge.DueDate < charge.IssueDate ||
                    !data.Students.Any(s => s.Id == charge.StudentId && s.Number == charge.StudentNumber) ||
                    !data.Accounts.Any(a => a.Id == charge.AccountId) || !data.Purposes.Any(p => p.Id == charge.PurposeId) ||
                    charge.ReferenceRule is not ("Godina–broj učenika" or "Ručni unos" or "Godina–interni broj učenika–oznaka zaduženja") ||
                    (charge.ReferenceRule != "Godina–interni broj učenika–oznaka zaduženja" && data.Version < 6) ||
                    charge.CreatedAt == default)
                    throw new InvalidOperationException("Neispravan sačuvani snimak zaduženja.");
                // Required returns trimmed text, so comparing it to the stored value rejects
                // empty, over-long or untrimmed fields.
                foreach ((string text, string label, int max) in new (string, string, int)[]
                {
                    (charge.StudentName,"ime učenika",121),(charge.Classroom,"odeljenje",20),(charge.PurposeName,"naziv namene",100),
                    (charge.SchoolName,"školu",200),(charge.SchoolAddress,"adresu",400),(charge.AccountName,"naziv računa",100),
                    (charge.Recipient,"primaoca",200),(charge.PaymentPurpose,"svrhu uplate",140),(charge.Period,"period",60),
                    (charge.CreatedBy,"korisnika",100)
                })
                    if (DataRules.Required(text, label, max) != text) throw new InvalidOperationException("Neispravan tekst u zaduženju.");
                // Unit price and days are set together or not at all, and when set, DailyAmount
                // must reproduce AmountCents. The account number must already be in canonical
                // 3-13-2 form, and ReferenceNumbers.Matches must accept the charge.
                if (charge.Installment == null || charge.Installment.Length > 20 || charge.Installment.Trim() != charge.Installment ||
                    (charge.UnitPriceCents is null) != (charge.QuantityDays is null) ||
                    (charge.UnitPriceCents.HasValue && charge.QuantityDays.HasValue && DailyAmount(charge.UnitPriceCents.Value, charge.QuantityDays.Value) != charge.AmountCents) ||
                    DataRules.AccountNumber(charge.AccountNumber) != charge.AccountNumber ||
                    !Regex.IsMatch(charge.PaymentCode ?? "", "^[0-9]{3}$") || !ReferenceNumbers.Matches(charge))
                    throw new InvalidOperationException("Neispravni podaci naloga zaduženja.");
                ChargeCancellation cancellation = charge.Cancellation;
                // A cancellation may not predate the charge and needs a trimmed, non-empty actor
                // and reason.
                if (cancellation != null && (cancellation.Time < charge.CreatedAt ||
                    DataRules.Required(cancellation.Actor, "korisnika storniranja", 100) != cancellation.Actor ||
                    DataRules.Required(cancellation.Reason, "razlog storniranja", 300) != cancellation.Reason))
                    throw new InvalidOperationException("Neispravno storniranje zaduženja.");
            }
            // Ids and numbers must be unique, and one account, model and reference combination may
            // belong to only one student.
            if (data.Charges.Select(c => c.Id).Distinct().Count() != data.Charges.Count ||
                data.Charges.Select(c => c.Number).Distinct().Count() != data.Charges.Count ||
                data.Charges.GroupBy(c => (c.AccountNumber, c.Model, c.Reference))
                    .Any(g => g.Select(c => c.StudentId).Distinct().Count() > 1))
                throw new InvalidOperationException("Datoteka sadrži duplirana zaduženja ili isti poziv na broj za različite učenike.");
        }
    }
}
