// Stand-in for the Arial font that Windows has and Linux doesn't, compiled into the tests only:
// this PDFsharp font resolver serves Liberation Sans (Debian's fonts-liberation, metric-compatible
// with Arial) for "Arial" regular and bold, so SlipPdf renders PDFs on this machine.
using System.Runtime.CompilerServices;
using PdfSharp.Fonts;

namespace SkolskaNaplata.Tests;

public sealed class ArialFontResolver : IFontResolver
{
    private const string Folder = "/usr/share/fonts/truetype/liberation/";

    [ModuleInitializer]
    internal static void Register() => GlobalFontSettings.FontResolver ??= new ArialFontResolver();

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
        string.Equals(familyName, "Arial", StringComparison.OrdinalIgnoreCase)
            ? new FontResolverInfo(isBold ? "LiberationSans-Bold" : "LiberationSans-Regular")
            : null;

    public byte[]? GetFont(string faceName) => File.ReadAllBytes(Folder + faceName + ".ttf");
}
