/*
 * Renders payment slips for charges onto A4 pages, either as PDF bytes through PdfSharp or as a
 * WPF FixedDocument for printing, and writes PDF bytes to a new file. Create and
 * CreatePrintDocument both reject empty, oversized or cancelled batches, then call DrawPage once
 * per slip with a 1-based page number and the total. DrawPage lays the form out in millimetres,
 * which X and Y convert to points. It fits each text into its field by shrinking the font, and
 * throws rather than truncating when nothing fits. WriteNew is separate and takes the bytes that
 * Create returns.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Documents; using System.Windows.Media;
using PdfSharp.Drawing; using PdfSharp.Pdf; using SkolskaNaplata.Domain;

namespace SkolskaNaplata.Printing;

/// <summary>Standard NBS 210x99mm payment slip. Payer is intentionally omitted; the QR is the IPS code.</summary>
public static class SlipPdf
{
    /// <summary>
    /// Upper limit on slips per call, checked by both Create and CreatePrintDocument; each slip
    /// becomes one page.
    /// </summary>
    public const int MaximumBatch = 100;
    public const double FormWidthMillimeters = 210, FormHeightMillimeters = 99;
    /// <summary>
    /// Top offset in millimetres that Y adds to every form coordinate; it is also the left edge of
    /// the QR status line.
    /// </summary>
    const double Margin = 8;
    public const string FormSpecificationUrl = "https://www.nbs.rs/export/sites/NBS_site/documents/propisi/propisi-ps/obrasci_platnih_naloga_u_dinarima_2019_p.pdf";

    public static byte[] Create(IReadOnlyList<SlipDocument> slips,bool internalNames=false)
    {
        if(slips.Count<1||slips.Count>MaximumBatch)throw new InvalidOperationException("Izaberite 1–100 zaduženja.");
        if(slips.Any(s=>s.Charge.Cancellation!=null))throw new InvalidOperationException("Stornirano zaduženje ne može se štampati.");
        using var document=new PdfDocument();document.Info.Title=internalNames?"Interna štampa zaduženja":"Uplatnica";document.Info.Author="Školska naplata";
        for(int i=0;i<slips.Count;i++)Draw(document,slips[i],internalNames,i+1,slips.Count);
        // Passing false leaves the MemoryStream open, so ToArray can still read it after saving.
        using var output=new MemoryStream();document.Save(output,false);return output.ToArray();
    }
    static void Draw(PdfDocument document,SlipDocument slip,bool internalNames,int pageNumber,int pages)
    {
        var page=document.AddPage();page.Size=PdfSharp.PageSize.A4;
        using var g=XGraphics.FromPdfPage(page);DrawPage(g,slip,internalNames,pageNumber,pages);
    }
    public static FixedDocument CreatePrintDocument(IReadOnlyList<SlipDocument> slips,bool internalNames)
    {
        if(slips.Count<1||slips.Count>MaximumBatch||slips.Any(s=>s.Charge.Cancellation!=null))throw new InvalidOperationException("Izaberite 1–100 aktivnih zaduženja.");
        // 793.70 x 1122.52 is A4 in WPF units of 1/96 inch, for example 210 / 25.4 * 96 = 793.70.
        var document=new FixedDocument(){DocumentPaginator={PageSize=new Size(793.7007874015749,1122.5196850393702)}};
        for(int i=0;i<slips.Count;i++)
        {
            var page=new FixedPage{Width=793.7007874015749,Height=1122.5196850393702,Background=Brushes.White};
            var canvas=new Canvas{Width=page.Width,Height=page.Height};
            // The canvas is declared as 595.28 x 841.89 points, the same A4 page in 1/72 inch, so
            // DrawPage's point coordinates land where they do in the PDF.
            using(var g=XGraphics.FromCanvas(canvas,new XSize(595.2755905511812,841.8897637795276),XGraphicsUnit.Point))DrawPage(g,slips[i],internalNames,i+1,slips.Count);
            page.Children.Add(canvas);document.Pages.Add(new PageContent{Child=page});
        }
        return document;
    }
    static void DrawPage(XGraphics g,SlipDocument slip,bool internalNames,int pageNumber,int pages)
    {
        var charge=slip.Charge;var label=new XFont("Arial",8);var small=new XFont("Arial",10,XFontStyleEx.Bold);var title=new XFont("Arial",15,XFontStyleEx.Bold);
        var pen=new XPen(XColors.Black,.6);var ink=XBrushes.Black;
        // Y counts from the top margin, so Y(10) is 18 mm below the page edge, which is 51.02
        // points.
        g.DrawString("NALOG ZA UPLATU",title,ink,X(110),Y(10));
        g.DrawLine(pen,X(104),Y(13),X(104),Y(79));
        // The payer box gets an empty value, so Box draws only its caption and frame and leaves
        // the box blank.
        Box("platilac","",8,15,90,17,10,3);Box("svrha uplate",charge.PaymentPurpose,8,38,90,17,10,3);Box("primalac",charge.Recipient,8,61,90,17,10,3);
        Box("šifra plaćanja",charge.PaymentCode,110,25,16,8,11);Box("valuta","RSD",130,25,16,8,11);Box("iznos","**"+charge.AmountText,150,25,52,8,11);
        Box("račun primaoca",charge.AccountNumber,110,47,92,8,11);Box("model",charge.Model,110,69,13,8,11);Box("poziv na broj (odobrenje)",charge.Reference,127,69,75,8,10);
        Caption("potpis platioca",8,61);Caption("mesto i datum prijema",82,59);Caption("datum izvršenja",151,35);g.DrawString("hitno",label,ink,X(193),Y(81));g.DrawRectangle(pen,X(193),Y(83),X(9),X(8));
        // Dashed cut line along the bottom of the 99 mm form, 107 mm from the top of the page.
        var cut=new XPen(XColors.Gray,.45){DashStyle=XDashStyle.Dash};g.DrawLine(cut,X(8),Y(FormHeightMillimeters),X(202),Y(FormHeightMillimeters));
        if(slip.QrPayload!=null)
        {
            // The code is drawn 33 mm square, so the module size follows the matrix: with 41
            // modules per side, each is 93.54 / 41 ≈ 2.28 points. The white square is painted
            // first. These positions use X, so they count from the page top without the margin.
            using var data=IpsQr.Encode(slip.QrPayload);var n=data.ModuleMatrix.Count;var module=X(33)/n;g.DrawRectangle(XBrushes.White,X(8),X(116),X(33),X(33));
            for(int r=0;r<n;r++)for(int c=0;c<n;c++)if(data.ModuleMatrix[r][c])g.DrawRectangle(XBrushes.Black,X(8)+c*module,X(116)+r*module,module,module);
            g.DrawString("NBS IPS QR",small,ink,X(8),X(154));
        }
        // Text places y through X, not Y, so these lines sit below the cut line at absolute page
        // millimetres.
        Text(charge.SchoolName,49,118,153,4,10,9);Text("Period: "+charge.Period+" | Rata: "+(charge.Installment.Length==0?"-":charge.Installment),49,137,153,2,9,9);
        Text($"Izdato: {charge.IssueDateText} | Rok plaćanja: {charge.DueDateText} | Zaduženje: {charge.Number:D6}",49,149,153,2,9,9);
        Text(slip.HasQr?"QR sadrži podatke naloga; nije potvrda izvršene uplate.":"QR NIJE GENERISAN: "+slip.QrProblem,Margin,166,194,4,9,9);
        if(internalNames)
        {
            g.DrawString("INTERNA ŠTAMPA SA IMENIMA - NE DELITI RODITELJIMA",small,ink,X(8),X(191));Text($"{charge.StudentName} | {charge.Classroom} | interni broj {charge.StudentNumber}",8,199,194,3,10,9);
        }
        g.DrawLine(new XPen(XColors.Gray,.45),X(8),Y(280),X(202),Y(280));g.DrawString("Školska naplata",label,ink,X(8),Y(286));g.DrawString($"{pageNumber} / {pages}",label,ink,X(191),Y(286));
        void Caption(string caption,double x,double width){g.DrawLine(pen,X(x),Y(87),X(x+width),Y(87));g.DrawString(caption,label,ink,X(x),Y(91));}
        void Box(string caption,string value,double x,double y,double width,double height,double fontSize,int maximumLines=1)
        {
            // Height goes through X rather than Y because it is a size, not a position; going
            // through Y would add the 8 mm margin.
            g.DrawString(caption,label,ink,X(x),Y(y-2));g.DrawRectangle(pen,X(x),Y(y),X(width),X(height));if(value.Length==0)return;
            // Single-line fields keep 2 mm of padding on each side and may shrink to 9 pt,
            // multi-line fields to 8 pt. One line is centred with its baseline 0.35 font sizes
            // below the middle; several lines start 1.5 mm plus one font size below the top.
            var fitted=FitText(value,X(width-4),maximumLines,fontSize,maximumLines==1?9:8);double top=maximumLines==1?Y(y+height/2)+fitted.Font.Size*.35:Y(y+1.5)+fitted.Font.Size;
            for(int i=0;i<fitted.Lines.Count;i++)g.DrawString(fitted.Lines[i],fitted.Font,ink,X(x+2),top+i*fitted.Font.Size*1.15);
        }
        void Text(string value,double x,double y,double width,int maximumLines,double fontSize,double minimumSize)
        {
            var fitted=FitText(value,X(width),maximumLines,fontSize,minimumSize);
            for(int i=0;i<fitted.Lines.Count;i++)g.DrawString(fitted.Lines[i],fitted.Font,ink,X(x),X(y)+i*fitted.Font.Size*1.2);
        }
        (XFont Font,List<string> Lines) FitText(string text,double width,int maximumLines,double fontSize,double minimumSize)
        {
            // Sizes step down by 0.25 pt, so 10 down to 9 gives five attempts. Each attempt wraps
            // greedily, character by character, even inside words, and every newline starts a new
            // line. The first size whose line count fits wins, and empty text gives zero lines and
            // always fits.
            for(double size=fontSize;size>=minimumSize;size-=.25)
            {
                var font=new XFont("Arial",size);var lines=new List<string>();var current="";
                foreach(char c in text.Replace("\r\n","\n"))
                {
                    if(c=='\n'){lines.Add(current);current="";continue;}
                    if(g.MeasureString(current+c,font).Width<=width){current+=c;continue;}
                    lines.Add(current);current=c.ToString();
                }
                if(current.Length>0)lines.Add(current);
                if(lines.Count<=maximumLines)return(font,lines);
            }
            throw new InvalidOperationException("Tekst ne staje u polje standardne uplatnice pri čitljivoj veličini slova. Izvoz je prekinut bez skraćivanja; proverite podatke zaduženja.");
        }
    }
    public static void WriteNew(string path,byte[] bytes)
    {
        // The extension is checked on the full path, so case does not matter but only .pdf passes.
        var full=Path.GetFullPath(path);
        if(!string.Equals(Path.GetExtension(full),".pdf",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Izaberite novu .pdf datoteku.");
        string directory=Path.GetDirectoryName(full)!,temp=Path.Combine(directory,".uplatnica-"+Guid.NewGuid().ToString("N")+".tmp");
        // Bytes go to a uniquely named temp file in the target's directory and are flushed to
        // disk, then moved with overwrite off, so an existing file at the target makes the move
        // throw and is left untouched. The finally block deletes the temp file whenever the move
        // did not happen.
        try{using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(bytes);output.Flush(true);}File.Move(temp,full,false);}
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
    /// <summary>
    /// X converts millimetres to points, so X(25.4) = 72; Y adds the 8 mm margin before converting.
    /// </summary>
    internal static double X(double value)=>value*72/25.4;internal static double Y(double value)=>X(Margin+value);
}
