/*
 * Turns exceptions into Serbian messages for the user. IsExpected picks out the exception kinds a
 * caller can report instead of crashing on, and Describe maps them to text.
 * InvalidOperationException messages pass through unchanged, which is how the import code's own
 * wording reaches the user.
 */
using System.Text.Json;
using System.Security.Cryptography;
namespace SkolskaNaplata.Core;
public static class UserErrors
{
 public static bool IsExpected(Exception error)=>error is IOException or UnauthorizedAccessException or CryptographicException or JsonException or InvalidOperationException or ArgumentException;
 /// <summary>
 /// ArgumentException counts as expected but has no case of its own, so it gets the generic default
 /// message.
 /// </summary>
 public static string Describe(Exception error)=>error switch {CryptographicException=>"Lozinka nije ispravna ili je datoteka oštećena. Postojeći podaci nisu prepisani.",JsonException=>"Datoteka sadrži neispravne podatke. Postojeći podaci nisu prepisani.",UnauthorizedAccessException=>"Nema dozvole za pristup datoteci. Izaberite folder u kome imate pravo upisa.",IOException=>"Pristup datoteci nije uspeo. Proverite da li je aplikacija već otvorena, prostor na disku i izabrani folder. Sačuvani podaci nisu zamenjeni.",InvalidOperationException=>error.Message,_=>"Operacija nije uspela. Proverite izabranu datoteku i pokušajte ponovo."};
}
