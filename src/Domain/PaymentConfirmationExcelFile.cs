/*
 * Exports a debt list to a new .xlsx workbook and reads the filled-in workbook back as a batch of
 * payment confirmations. WriteNew picks the outstanding, non-cancelled charges that have an issued
 * slip and writes them as inline-string rows on a visible sheet. It then writes a format marker, a
 * version and a fresh export GUID to a very hidden second sheet. Read checks the extension and
 * size, then the byte overload validates that marker sheet and the exact header row before it
 * parses each data row. ReadRows and CellValue are the shared low-level readers: they reject
 * formulas, error cells, stray columns, duplicate rows or cells and overlong values.
 */
using System.Globalization;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace SkolskaNaplata.Domain;

/// <summary>Izvoz i uvoz Excel spiska uplata bez formula i makroa.</summary>
public static partial class PaymentConfirmationExcelFile
{
    /// <summary>
    /// Read(path) checks the file length against this before loading the whole file into memory.
    /// </summary>
    public const long MaximumBytes = 8L * 1024 * 1024;
    private const int MaximumRows = 10_000;
    private const string FormatMarker = "K900-SKOLSKA-NAPLATA-UPLATE";
    /// <summary>
    /// WriteNew and Read depend on this column order. Read compares row 1 with these strings
    /// exactly and fetches values by 1-based position, so A–E are input columns, O holds the charge
    /// GUID and P the integer amount.
    /// </summary>
    private static readonly string[] Headers = ["Plaćeno (DA)","Datum uplate","Oznaka izvoda","Transakcija / stavka","Napomena","Broj zaduženja","Interni broj učenika","Učenik","Odeljenje","Namena / period","Račun primaoca","Model","Poziv na broj","Dug RSD","ID zaduženja","Dug u parama"];

    /// <summary>Kreira isključivo novu običnu .xlsx datoteku sa zamrznutim zaglavljem, autofilterom i skrivenom servisnom karticom.</summary>
    public static int WriteNew(string path, ApplicationData data)
    {
        if (!string.Equals(Path.GetExtension(path),".xlsx",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Sačuvajte spisak kao Excel .xlsx datoteku.");
        // Refuses an existing file, so the export never overwrites one.
        if (File.Exists(path)) throw new IOException("Datoteka već postoji. Izaberite novi naziv da postojeći spisak ne bi bio zamenjen.");
        var issued=data.SlipIssues.Select(i=>i.ChargeId).ToHashSet();
        // Keeps a charge only if it has no cancellation, has at least one slip issue and has a
        // positive outstanding amount, then orders it by classroom, student name and number.
        var charges=data.Charges.Where(c=>c.Cancellation==null&&issued.Contains(c.Id)).Select(c=>(Charge:c,Amount:PaymentRules.Outstanding(data,c))).Where(x=>x.Amount>0).OrderBy(x=>x.Charge.Classroom).ThenBy(x=>x.Charge.StudentName).ThenBy(x=>x.Charge.Number).ToList();
        if (charges.Count==0) throw new InvalidOperationException("Nema otvorenih dugovanja za izrađene uplatnice.");
        var exportId=Guid.NewGuid();
        try
        {
            using var document=SpreadsheetDocument.Create(path,SpreadsheetDocumentType.Workbook);
            var workbook=document.AddWorkbookPart();workbook.Workbook=new Workbook();
            var styles=workbook.AddNewPart<WorkbookStylesPart>();styles.Stylesheet=Styles();styles.Stylesheet.Save();
            var sheet=workbook.AddNewPart<WorksheetPart>();
            var rows=new SheetData();
            // Freezes the pane below row 1, so the header stays visible while scrolling.
            var views=new SheetViews(new SheetView(new Pane{VerticalSplit=1D,TopLeftCell="A2",ActivePane=PaneValues.BottomLeft,State=PaneStateValues.Frozen}){WorkbookViewId=0U});
            var worksheet=new Worksheet(views,Columns(),rows);
            sheet.Worksheet=worksheet;
            // Header cells use cell format 1, which is the bold font.
            var header=new Row{RowIndex=1};for(var i=0;i<Headers.Length;i++)header.Append(TextCell(i,1,Headers[i],1));rows.Append(header);
            uint r=2;
            foreach(var x in charges)
            {
                // The first five values start empty for the user to fill in. The number is
                // zero-padded to six digits (42 becomes "000042"). Column N gets the display text
                // from FormatAmount, while P gets the raw invariant integer that Read parses.
                var c=x.Charge;string[] values={"","","","","",c.Number.ToString("D6",CultureInfo.InvariantCulture),c.StudentNumber,c.StudentName,c.Classroom,c.PaymentPurpose,c.AccountNumber,c.Model,c.Reference,ChargeRules.FormatAmount(x.Amount),c.Id.ToString("D"),x.Amount.ToString(CultureInfo.InvariantCulture)};
                // Input columns A–E use cell format 2 and the rest use format 0.
                var row=new Row{RowIndex=r};for(var i=0;i<values.Length;i++)row.Append(TextCell(i,r,values[i],i<5?2u:0u));rows.Append(row);r++;
            }
            // The filter covers only A–N, leaving out the hidden ID and amount columns; for three
            // charges the reference is A1:N4.
            worksheet.Append(new AutoFilter{Reference=$"A1:N{charges.Count+1}"});
            worksheet.Save();
            var meta=workbook.AddNewPart<WorksheetPart>();
            var metadata=new SheetData();
            // Read checks these values in column B, rows 1 to 3, and refuses the file if any
            // differs.
            metadata.Append(MetadataRow(1,"Format",FormatMarker));
            metadata.Append(MetadataRow(2,"Verzija","1"));
            metadata.Append(MetadataRow(3,"Izvoz",exportId.ToString("D")));
            metadata.Append(MetadataRow(4,"Vreme UTC",DateTimeOffset.UtcNow.ToString("O",CultureInfo.InvariantCulture)));
            meta.Worksheet=new Worksheet(metadata);meta.Worksheet.Save();
            var sheets=workbook.Workbook.AppendChild(new Sheets());
            sheets.Append(new Sheet{Id=workbook.GetIdOfPart(sheet),SheetId=1,Name="Dugovanja"});
            // VeryHidden keeps the marker sheet out of Excel's ordinary unhide list.
            sheets.Append(new Sheet{Id=workbook.GetIdOfPart(meta),SheetId=2,Name="K900",State=SheetStateValues.VeryHidden});
            workbook.Workbook.Save();
        }
        catch { if(File.Exists(path)) File.Delete(path); throw; }
        // Returns the number of exported charge rows.
        return charges.Count;
    }

    /// <summary>Otvara samo prethodno određeni xlsx format raspoređen u vidljivi list i skriveni K900 list.</summary>
    public static PaymentConfirmationBatch Read(string path)
    {
        if(!string.Equals(Path.GetExtension(path),".xlsx",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Izaberite Excel .xlsx spisak koji je napravila Školska naplata.");
        using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        if(input.Length<=0||input.Length>MaximumBytes) throw new InvalidOperationException("Excel datoteka može imati najviše 8 MB.");
        // The cast to int cannot overflow, because the length was just capped at 8 MiB.
        var data=new byte[(int)input.Length];input.ReadExactly(data);return Read(data);
    }

    /// <summary>
    /// Every data row counts as exported; only rows marked DA become confirmations, and any other
    /// mark, or an unreadable date or charge, refuses the file naming the row.
    /// </summary>
    public static PaymentConfirmationBatch Read(byte[] content)
    {
        using var stream=new MemoryStream(content,false);
        using var document=SpreadsheetDocument.Open(stream,false);
        var workbook=document.WorkbookPart ?? throw new InvalidOperationException("Excel datoteka nema radnu svesku.");
        // Shared-string cells hold an index into this array, and CellValue resolves it.
        var strings=workbook.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().Select(i=>i.InnerText).ToArray() ?? [];
        // Only columns A–B and rows 1–4 may hold data; anything outside makes ReadRows refuse the
        // sheet.
        var meta=ReadRows(SheetPart(workbook,"K900"),strings,2,4);
        if(Value(meta,1,2)!=FormatMarker||Value(meta,2,2)!="1"||!Guid.TryParseExact(Value(meta,3,2),"D",out var exportId))throw new InvalidOperationException("Excel spisak nije napravila Školska naplata ili je njegov servisni list izmenjen.");
        // Row 1 is the header, so 10,000 exported charges end on row 10,001.
        var rows=ReadRows(SheetPart(workbook,"Dugovanja"),strings,Headers.Length,MaximumRows+1);
        // Value returns "" for a missing row, so a deleted header row fails here as well.
        if(Enumerable.Range(1,Headers.Length).Any(c=>Value(rows,1,c)!=Headers[c-1]))throw new InvalidOperationException("Zaglavlje lista Dugovanja je izmenjeno. Napravite novi Excel spisak.");
        var confirmed=new List<PaymentConfirmationRow>();
        // SortedDictionary yields rows in ascending order, so the first faulty row is the one
        // reported.
        foreach(var r in rows.Keys.Where(r=>r>1))
        {
            var paid=Value(rows,r,1).Trim();
            // A blank mark leaves the row unconfirmed, but it is still counted as exported.
            if(paid.Length==0)continue;
            // "DA" is compared case-insensitively, so "da" and " Da " are also accepted.
            if(!paid.Equals("DA",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException($"Red {r}: u koloni Plaćeno (DA) upišite DA ili ostavite ćeliju praznu.");
            // Excel keeps a typed date as a day number (46280 is 15.09.2026.); a text cell holds dd.MM.yyyy.
            var date=Value(rows,r,2).Trim();DateOnly paymentDate;
            // AllowDecimalPoint without a sign rejects negative numbers, which then fall through
            // to text parsing. DateOnly.FromDateTime drops any time fraction of the serial.
            if(double.TryParse(date,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var serial)&&serial<2958466)paymentDate=DateOnly.FromDateTime(DateTime.FromOADate(serial));
            else if(!DateOnly.TryParseExact(date,"dd.MM.yyyy.",CultureInfo.InvariantCulture,DateTimeStyles.None,out paymentDate))throw new InvalidOperationException($"Red {r}: datum uplate nije ispravan. Unesite ga u obliku dd.MM.yyyy.");
            // NumberStyles.None accepts digits only, so " 42" or "-5" is rejected, just as an
            // edited GUID is.
            if(!int.TryParse(Value(rows,r,6),NumberStyles.None,CultureInfo.InvariantCulture,out var number)||!Guid.TryParseExact(Value(rows,r,15),"D",out var chargeId)||!long.TryParse(Value(rows,r,16),NumberStyles.None,CultureInfo.InvariantCulture,out var cents))
                throw new InvalidOperationException($"Red {r}: broj, ID ili dug zaduženja nije ispravan. Napravite novi Excel spisak.");
            // Columns G–M are copied as exported, and C–E as the user typed them.
            confirmed.Add(new(chargeId,number,Value(rows,r,7),Value(rows,r,8),Value(rows,r,9),Value(rows,r,10),Value(rows,r,11),Value(rows,r,12),Value(rows,r,13),cents,paymentDate,Value(rows,r,3),Value(rows,r,4),Value(rows,r,5)));
        }
        // rows.Count includes the header row, so subtracting one counts every data row, whether
        // marked or not.
        return new(exportId,rows.Count-1,confirmed);
    }

    private static WorksheetPart SheetPart(WorkbookPart workbook,string name)
    {
        var sheets=(workbook.Workbook ?? throw new InvalidOperationException("Excel datoteka nema radnu svesku.")).Sheets;
        // SingleOrDefault also throws if two sheets share the name, so a duplicated sheet is
        // refused.
        var reference=sheets?.Elements<Sheet>().SingleOrDefault(s=>s.Name?.Value==name) ?? throw new InvalidOperationException($"Nedostaje list {name}.");
        return reference.Id?.Value is { } id && workbook.GetPartById(id) is WorksheetPart part ? part : throw new InvalidOperationException($"List {name} nije ispravan.");
    }

    /// <summary>
    /// Returns a map from row number to an array of maximumColumns slots. Cells that are absent
    /// stay null.
    /// </summary>
    private static SortedDictionary<int,string[]> ReadRows(WorksheetPart part,string[] strings,int maximumColumns,int maximumRows)
    {
        var rows=new SortedDictionary<int,string[]>();
        foreach(var row in ((part.Worksheet ?? throw new InvalidOperationException("Excel list nije ispravan.")).GetFirstChild<SheetData>() ?? throw new InvalidOperationException("Excel list je prazan.")).Elements<Row>())
        {
            // Rejects a missing or zero row index, a row beyond the limit and a repeated row
            // number.
            if(row.RowIndex?.Value is not(>=1 and var number)||number>maximumRows||rows.ContainsKey((int)number))throw new InvalidOperationException("Excel spisak ima neispravne ili suvišne redove.");
            var values=new string[maximumColumns];var used=new HashSet<int>();
            foreach(var cell in row.Elements<Cell>())
            {
                if(cell.CellFormula!=null)throw new InvalidOperationException($"Ćelija {cell.CellReference} sadrži formulu. Dozvoljene su samo vrednosti.");
                var reference=cell.CellReference?.Value ?? throw new InvalidOperationException("Ćeliji nedostaje oznaka.");
                // Splits a reference such as "B7" into letters and row. The row part must match
                // the row's own index.
                var letters=new string(reference.TakeWhile(char.IsLetter).ToArray());if(!uint.TryParse(reference[letters.Length..],out var refRow)||refRow!=number)throw new InvalidOperationException("Oznaka Excel ćelije nije ispravna.");
                // Converts letters in base 26, so A is 1, P is 16 and AA is 27. Lowercase letters
                // give values out of range, and checked turns an overflow from a very long run of
                // letters into an exception.
                int column=0;foreach(var c in letters)column=checked((column*26)+(c-'A'+1));if(column<1||column>maximumColumns)throw new InvalidOperationException("Excel spisak sadrži podatke van dozvoljenih kolona.");
                if(!used.Add(column))throw new InvalidOperationException("Excel spisak sadrži dupliranu ćeliju.");
                // Each value is limited to 500 characters before it reaches parsing.
                values[column-1]=CellValue(cell,strings);if(values[column-1].Length>500)throw new InvalidOperationException("Jedna ćelija Excel spiska je predugačka.");
            }
            rows.Add((int)number,values);
        }
        return rows;
    }

    private static string CellValue(Cell cell,string[] strings)
    {
        var value=cell.CellValue?.Text ?? "";
        if(cell.DataType?.Value==CellValues.Error)throw new InvalidOperationException($"Ćelija {cell.CellReference} sadrži Excel grešku.");
        if(cell.DataType?.Value==CellValues.SharedString)
        {
            // The index must fall inside the shared-string table, or the cell is refused.
            if(!int.TryParse(value,out var index)||index<0||index>=strings.Length)throw new InvalidOperationException("Excel tekstualna vrednost nije ispravna.");
            return strings[index];
        }
        if(cell.DataType?.Value==CellValues.InlineString)return cell.InlineString?.InnerText ?? "";
        // Numbers, such as date serials, and other types come back as their raw stored text.
        return value;
    }

    /// <summary>
    /// Returns "" both for a missing row and for a cell that was never filled.
    /// </summary>
    private static string Value(SortedDictionary<int,string[]> rows,int row,int column)=>rows.TryGetValue(row,out var values)?values[column-1]??"":"";
    private static Row MetadataRow(uint row,string label,string value){var r=new Row{RowIndex=row};r.Append(TextCell(0,row,label),TextCell(1,row,value));return r;}
    /// <summary>
    /// Takes a zero-based column. Preserve keeps leading and trailing spaces in the stored text.
    /// </summary>
    private static Cell TextCell(int column,uint row,string value,uint style=0)=>new(new InlineString(new Text(value??"") { Space=SpaceProcessingModeValues.Preserve })){CellReference=ColumnName(column+1)+row.ToString(CultureInfo.InvariantCulture),DataType=CellValues.InlineString,StyleIndex=style};
    /// <summary>
    /// Bijective base 26: for 27, the first pass gives 26 → 'A' and leaves 1, and the second gives
    /// 0 → 'A', so the result is "AA".
    /// </summary>
    private static string ColumnName(int column){string s="";for(;column>0;column/=26){column--;s=(char)('A'+column%26)+s;}return s;}
    /// <summary>
    /// Columns 15–16 (O and P) are hidden, because Read needs the charge ID and the integer amount
    /// but the user does not edit them.
    /// </summary>
    private static Columns Columns()=>new(new Column{Min=1,Max=1,Width=15,CustomWidth=true},new Column{Min=2,Max=2,Width=15,CustomWidth=true},new Column{Min=3,Max=4,Width=22,CustomWidth=true},new Column{Min=5,Max=5,Width=28,CustomWidth=true},new Column{Min=6,Max=7,Width=17,CustomWidth=true},new Column{Min=8,Max=10,Width=25,CustomWidth=true},new Column{Min=11,Max=13,Width=24,CustomWidth=true},new Column{Min=14,Max=14,Width=15,CustomWidth=true},new Column{Min=15,Max=16,Hidden=true});
    /// <summary>
    /// Cell format 0 is the default, 1 applies the bold font and 2 has no formatting of its own.
    /// </summary>
    private static Stylesheet Styles()=>new(new Fonts(new Font(),new Font(new Bold())),new Fills(new Fill(new PatternFill{PatternType=PatternValues.None}),new Fill(new PatternFill{PatternType=PatternValues.Gray125})),new Borders(new Border()),new CellFormats(new CellFormat(),new CellFormat{FontId=1,ApplyFont=true},new CellFormat()));
}
