using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace SkolskaNaplata.Domain;

public static class StudentRules
{
    public const int MaximumStudents = 10_000;
    /// <summary>
    /// Null becomes empty, and every run of whitespace shrinks to one space before
    /// DataRules.Required checks the label and length, so "  Ana   Marija " becomes "Ana Marija".
    /// </summary>
    public static string Text(string value, string label, int maximum) => DataRules.Required(Regex.Replace((value ?? "").Trim(), @"\s+", " "), label, maximum);

    public static StudentDraft Validate(StudentDraft draft)
        => draft with
        {
            FirstName = Text(draft.FirstName, "ime učenika", 60),
            LastName = Text(draft.LastName, "prezime učenika", 60),
            Classroom = ClassroomRules.Normalize(draft.Classroom)
        };

    /// <summary>
    /// The number must be exactly eight digits with no leading zero, such as "10000001", and the Id
    /// must not be Guid.Empty.
    /// </summary>
    public static void Validate(StudentData student, bool requireClassroomFormat = true)
    {
        if (student.Id == Guid.Empty || !Regex.IsMatch(student.Number ?? "", "^[1-9][0-9]{7}$")) throw new InvalidOperationException("Neispravan interni broj ili identifikator učenika.");
        // Without the classroom format, the classroom only gets name-style whitespace cleanup and
        // a 20-character limit instead of the I-1 to VIII-99 pattern.
        var draft = requireClassroomFormat
            ? Validate(new StudentDraft(student.Id, student.FirstName, student.LastName, student.Classroom, student.IsActive))
            : new StudentDraft(student.Id, Text(student.FirstName, "ime učenika", 60), Text(student.LastName, "prezime učenika", 60), Text(student.Classroom, "odeljenje", 20), student.IsActive);
        // Stored data is rejected rather than repaired: it must already equal its normalized form,
        // so a first name of "Ana " fails because it normalizes to "Ana".
        if (draft.FirstName != student.FirstName || draft.LastName != student.LastName || draft.Classroom != student.Classroom)
            throw new InvalidOperationException("Podaci učenika nisu u podržanom obliku.");
    }

    /// <summary>
    /// The comparison is ordinal and case-insensitive on the values as given; nothing is trimmed or
    /// collapsed here.
    /// </summary>
    public static bool SameName(StudentData student, StudentDraft draft)
        => string.Equals(student.FirstName, draft.FirstName, StringComparison.OrdinalIgnoreCase)
           && string.Equals(student.LastName, draft.LastName, StringComparison.OrdinalIgnoreCase);
}

public static class ClassroomRules
{
    /// <summary>
    /// The array order is the grade order, and Next relies on it to find the following grade.
    /// </summary>
    private static readonly string[] Romans = ["I", "II", "III", "IV", "V", "VI", "VII", "VIII"];
    public static IReadOnlyList<string> Grades => Romans;

    public static string Normalize(string value)
    {
        // Unlike names, all whitespace is removed rather than collapsed, so " vii - 3 " becomes
        // "VII-3".
        var result = Regex.Replace((value ?? "").Trim().ToUpperInvariant(), @"\s+", "");
        // The section runs from 1 to 99 with no leading zero, so "V-05" and "V-0" are rejected.
        if (!Regex.IsMatch(result, "^(I|II|III|IV|V|VI|VII|VIII)-[1-9][0-9]?$"))
            throw new InvalidOperationException("Odeljenje izaberite u obliku I-1 do VIII-99.");
        return result;
    }

    public static string Create(string grade, string section) => Normalize(grade + "-" + section);

    public static string? Next(string classroom)
    {
        classroom = Normalize(classroom);
        var dash = classroom.IndexOf('-');
        var grade = classroom[..dash];
        var index = Array.IndexOf(Romans, grade);
        // The section suffix, dash included, is kept, so "VII-3" gives "VIII-3", while "VIII-2"
        // has no next grade and gives null.
        return index < 0 || index == Romans.Length - 1 ? null : Romans[index + 1] + classroom[dash..];
    }
}

public static partial class StudentExcelFile
{
    public const string TemplateFileName = "ucenici-sablon.xlsx";
    /// <summary>
    /// This is 8,388,608 bytes.
    /// </summary>
    public const long MaximumBytes = 8L * 1024 * 1024;

    public static byte[] Template()
    {
        using var stream = typeof(StudentExcelFile).Assembly.GetManifestResourceStream("SkolskaNaplata.Resources.ucenici-sablon.xlsx")
            ?? throw new InvalidOperationException("Šablon učenika nije pronađen u aplikaciji.");
        using var result = new MemoryStream();
        stream.CopyTo(result);
        return result.ToArray();
    }

    public static void SaveTemplate(string path)
    {
        // The extension check is case-insensitive, so ".XLSX" is also accepted.
        if (!string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Sačuvajte šablon kao .xlsx datoteku.");
        if (File.Exists(path)) throw new InvalidOperationException("Datoteka već postoji. Izaberite novi naziv za šablon da sačuvate postojeće podatke.");
        var bytes = Template();
        // CreateNew also refuses a file that appears after the Exists check, so an existing file
        // is never overwritten.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        stream.Flush(true);
    }

    public static string Read(string path)
    {
        if (!string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Izaberite Excel .xlsx datoteku. Stariji .xls sačuvajte u Excelu kao .xlsx.");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // An empty file gets the same message as an oversized one, and the size cap keeps the int
        // cast below in range.
        if (stream.Length <= 0 || stream.Length > MaximumBytes) throw new InvalidOperationException("Excel datoteka može imati najviše 8 MB.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return Read(bytes);
    }

    /// <summary>
    /// Turns sheet Učenici into the tab-separated text that StudentImportText reads. Values are
    /// placed by their column letter, a missing row becomes a row of empty cells so row numbers
    /// stay those of Excel, and a value with a tab, line break or quote is quoted.
    /// </summary>
    public static string Read(byte[] content)
    {
        using var stream = new MemoryStream(content, false);
        using var document = SpreadsheetDocument.Open(stream, false);
        var workbook = document.WorkbookPart ?? throw new InvalidOperationException("Excel datoteka nema radnu svesku.");
        // The sheet name must match exactly, case included, and the first such sheet is used.
        var sheet = workbook.Workbook?.Sheets?.Elements<Sheet>().FirstOrDefault(s => s.Name?.Value == "Učenici");
        if (sheet?.Id?.Value is not { } id || workbook.GetPartById(id) is not WorksheetPart part)
            throw new InvalidOperationException("Excel datoteka nema list Učenici. Upotrebite šablon iz aplikacije.");
        // Shared strings are indexed by position, and InnerText joins all the rich-text runs of an
        // item.
        var strings = workbook.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().Select(item => item.InnerText).ToArray() ?? [];
        var rows = new Dictionary<uint, string?[]>();
        uint rowIndex = 0;
        foreach (var row in part.Worksheet?.GetFirstChild<SheetData>()?.Elements<Row>() ?? [])
        {
            // A row without RowIndex is numbered one after the previous row.
            rowIndex = row.RowIndex?.Value ?? rowIndex + 1;
            var values = new string?[5];
            var column = 0;
            foreach (var cell in row.Elements<Cell>())
            {
                // A formula cell is refused even when it carries a cached value.
                if (cell.CellFormula != null) throw new InvalidOperationException($"Ćelija {cell.CellReference} sadrži formulu. Upišite samo vrednosti.");
                // "AA" gives 27; a cell without a reference follows the one before it.
                column = cell.CellReference?.Value is { } reference
                    ? reference.TakeWhile(char.IsAsciiLetterUpper).Aggregate(0, (sum, letter) => checked(sum * 26 + letter - 'A' + 1))
                    : column + 1;
                var value = Value(cell, strings);
                // Empty cells are skipped before the column check, so blank cells in column F or
                // beyond do not cause an error.
                if (value.Length == 0) continue;
                if (column is < 1 or > 5) throw new InvalidOperationException("Dozvoljeno je najviše pet kolona: Ime, Prezime, Odeljenje, Interni broj i Aktivan.");
                values[column - 1] = value;
            }
            // Rows with no value are left out of the dictionary and come back as empty lines in
            // the output.
            if (values.Any(value => value != null)) rows[rowIndex] = values;
        }
        // Every row gets as many cells as the widest row that holds a value.
        var width = rows.Values.Select(values => Array.FindLastIndex(values, value => value != null) + 1).DefaultIfEmpty().Max();
        var last = rows.Count == 0 ? 0 : (int)rows.Keys.Max();
        return string.Join("\n", Enumerable.Range(1, last).Select(r => string.Join('\t', Enumerable.Range(0, width).Select(c =>
            rows.TryGetValue((uint)r, out var values) && values[c] is { } value
                ? value.IndexOfAny(['\t', '\r', '\n', '"']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\""
                : ""))));
    }

    /// <summary>
    /// Returns the cell text, throws on an Excel error value or on a shared-string index that is
    /// out of range, and returns numbers, booleans and dates as the raw stored text.
    /// </summary>
    private static string Value(Cell cell, string[] strings)
    {
        var raw = cell.CellValue?.Text ?? "";
        if (cell.DataType?.Value == CellValues.Error)
            throw new InvalidOperationException($"Ćelija {cell.CellReference} sadrži Excel grešku. Ispravite je pre uvoza.");
        if (cell.DataType?.Value == CellValues.SharedString)
        {
            // NumberStyles.None rejects signs, spaces and separators in the shared-string index.
            if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var index) || index < 0 || index >= strings.Length)
                throw new InvalidOperationException("Excel ćelija ima neispravnu tekstualnu vrednost.");
            return strings[index];
        }
        return cell.DataType?.Value == CellValues.InlineString
            ? cell.InlineString?.InnerText ?? ""
            : raw;
    }
}

public sealed record StudentImportDecision(int Row, StudentImportAction Action, Guid? TargetId = null, bool AllowSimilar = false);
public sealed record StudentImportResult(int Added, int Updated, int Skipped);
public sealed record StudentImportRow(int Row, string Number, string FirstName, string LastName, string Classroom, bool IsActive,
    StudentDraft? Draft, string? Error, bool PossibleDuplicate, Guid? SuggestedTarget, string Message);

/// <summary>
/// Array.AsReadOnly wraps the given arrays without copying them, and ExistingStudents exposes the
/// same baseline publicly while the owner and actor stay internal.
/// </summary>
public sealed class StudentImportPreview
{
    internal AdministrationService Owner { get; } internal Guid Actor { get; }
    internal IReadOnlyList<StudentData> Baseline { get; }
    public IReadOnlyList<StudentImportRow> Rows { get; }
    public IReadOnlyList<StudentData> ExistingStudents => Baseline;
    internal StudentImportPreview(AdministrationService owner, Guid actor, StudentData[] baseline, StudentImportRow[] rows)
    { Owner = owner; Actor = actor; Baseline = Array.AsReadOnly(baseline); Rows = Array.AsReadOnly(rows); }
}
