/*
 * Parses tab-separated text pasted from Excel into student import rows. Parse splits the text into
 * cells, handles Excel quoting and enforces limits on columns, rows and cell length. Read then
 * checks the header, finds each cell by its header name and validates every data row. A problem in
 * one row is stored on that row rather than stopping the import. Problems with the text's
 * structure throw InvalidOperationException.
 */
using System.Text;

namespace SkolskaNaplata.Domain;

/// <summary>Nalepljeni Excel opsezi sa zaglavljem i izbornim kolonama.</summary>
public static class StudentImportText
{
 /// <summary>
 /// MaximumCharacters is checked before parsing, so a very large paste fails quickly. MaximumRows
 /// counts data rows and does not include the header.
 /// </summary>
 public const int MaximumRows = 1000; public const int MaximumCharacters = 2_000_000;
 static readonly string[] AllowedHeaders = ["Ime","Prezime","Odeljenje","Interni broj","Aktivan"];
 /// <summary>Čita prvi red kao zaglavlje.</summary>
 public static IReadOnlyList<StudentImportRow> Read(string text)
 {
  if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("Nalepite redove iz Excela, uključujući zaglavlje.");
  if (text.Length > MaximumCharacters) throw new InvalidOperationException("Tekst uvoza je prevelik. Najviše 1.000 redova po uvozu.");
  var rows = Parse(text);
  // Trimming the byte order mark lets the first header cell match when the copied text starts with
  // one.
  var headers = rows[0].Select(h=>h.Trim().TrimStart('\uFEFF')).ToArray();
  // Header names must be unique ignoring case and come only from the allowed list. Ime, Prezime
  // and Odeljenje must all be present, and the columns may appear in any order.
  if (headers.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=headers.Length || headers.Any(h=>!AllowedHeaders.Contains(h,StringComparer.OrdinalIgnoreCase)) || AllowedHeaders.Take(3).Any(n=>!headers.Contains(n,StringComparer.OrdinalIgnoreCase))) throw new InvalidOperationException("Zaglavlje mora sadržati Ime, Prezime i Odeljenje. Dozvoljene dodatne kolone su Interni broj i Aktivan. Ostale kolone nisu dozvoljene.");
  var output=new List<StudentImportRow>();
  for(int r=1;r<rows.Count;r++){
   // Cells are found by header name. A short row gives empty strings instead of an index error,
   // and the length check below then reports the mismatch.
   var cells=rows[r]; string Cell(string name){int i=Array.FindIndex(headers,h=>string.Equals(h,name,StringComparison.OrdinalIgnoreCase)); return i>=0&&i<cells.Length?cells[i].Trim():"";}
   // Blank lines, which become a single empty cell, are skipped without an error.
   if(cells.All(string.IsNullOrWhiteSpace))continue; var first=Cell("Ime"); var last=Cell("Prezime"); var classroom=Cell("Odeljenje"); var number=Cell("Interni broj"); bool active=true; StudentDraft? valid=null; var error="";
   try{
    if(cells.Length!=headers.Length) throw new InvalidOperationException("Broj ćelija se razlikuje od zaglavlja.");
    var activeText=Cell("Aktivan"); if(activeText.Length>0) active=activeText.ToUpperInvariant() switch {"DA"or"1"or"TRUE"=>true,"NE"or"0"or"FALSE"=>false,_=>throw new InvalidOperationException("Aktivan: unesite Da/Ne, 1/0 ili ostavite prazno za aktivnog učenika.")};
    if(number.Length>0&&(number.Length!=8||number[0]=='0'||!number.All(char.IsAsciiDigit))) throw new InvalidOperationException("Interni broj mora imati osam cifara; za novog učenika ostavite ga praznim.");
    valid=StudentRules.Validate(new(null,first,last,classroom,active));
    first=valid.FirstName;last=valid.LastName;classroom=valid.Classroom;
   }catch(InvalidOperationException ex){error=ex.Message;}
   // r+1 is the sheet line number counting the header; for example, the first data row, r=1, is
   // reported as 2.
   output.Add(new(r+1,number,first,last,classroom,active,valid,error,false,null,""));
  }
  return output.Count==0?throw new InvalidOperationException("Nema redova učenika za pregled."):output.AsReadOnly();
 }
 static List<string[]> Parse(string text)
 {
  var rows=new List<string[]>(); var row=new List<string>(); var value=new StringBuilder(); bool quoted=false, closed=false;
  // The five-column limit matches the number of allowed headers, so extra columns fail while
  // parsing, before the header is checked.
  void EndCell(){row.Add(value.ToString());value.Clear();closed=false; if(row.Count>5) throw new InvalidOperationException("Dozvoljeno je najviše pet kolona: Ime, Prezime, Odeljenje, Interni broj i Aktivan.");}
  void EndRow(){EndCell();rows.Add([.. row]);row.Clear(); if(rows.Count>MaximumRows+1) throw new InvalidOperationException("Najviše 1.000 redova po uvozu. Podelite tabelu na manje delove.");}
  for(int i=0;i<text.Length;i++)
  {
   char c=text[i];
   if(quoted)
   {
    // Inside quotes, a doubled quote is a literal quote, so "a""b" gives a"b. A single quote ends
    // the quoting and sets closed, after which only a tab or a line break may follow.
    if(c=='"'){if(i+1<text.Length&&text[i+1]=='"'){value.Append('"');i++;} else {quoted=false;closed=true;}}
    else value.Append(c);
   }
   else if(c=='\t') EndCell();
   else if(c=='\n'||c=='\r') {EndRow();if(c=='\r'&&i+1<text.Length&&text[i+1]=='\n')i++;}
   else if(c=='"'&&value.Length==0&&!closed) quoted=true;
   else if(closed||c=='"') throw new InvalidOperationException("Neispravni navodnici u tekstu. Ponovo kopirajte pravougaoni opseg ćelija sa zaglavljem iz Excela.");
   else value.Append(c);
   // The length is checked after every character, so no cell can grow past 2,000 characters.
   if(value.Length>2_000) throw new InvalidOperationException("Jedna ćelija uvoza je predugačka.");
  }
  if(quoted) throw new InvalidOperationException("Navodnici u poslednjoj ćeliji nisu zatvoreni.");
  // Flushes a last line that has no line break at the end. The rows.Count==0 case means Read
  // always finds a header at index 0.
  if(value.Length>0||row.Count>0||closed||rows.Count==0)EndRow();
  return rows;
 }
}
