/*
 * Maps each PdfSharp font request to a regular or bold face by the bold flag alone, then reads
 * that face's file from the system fonts folder.
 */
using PdfSharp.Fonts;

namespace RenvaLin;

public sealed class LocalFontResolver : IFontResolver
{
    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
        new(bold ? "local-bold" : "local-regular");

    public byte[] GetFont(string faceName)
    {
        // Any face name other than the bold one falls back to the regular file.
        var fileName = faceName == "local-bold" ? "arialbd.ttf" : "arial.ttf";
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), fileName);
        if (!File.Exists(path))
            throw new InvalidOperationException($"Local font {fileName} is unavailable. Configure a licensed local font before exporting.");
        return File.ReadAllBytes(path);
    }
}
