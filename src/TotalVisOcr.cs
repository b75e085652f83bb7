namespace RenvaLin;
using System.Security.Cryptography;
using Tesseract;
using UglyToad.PdfPig;

public sealed record ReceiptPageText(int Page, string Text, string Warning)
{
    public List<ReceiptOcrWord> Words { get; init; } = [];
}
public sealed record ReceiptOcrWord(
    string Text,
    int ImageIndex,
    int X,
    int Y,
    int Width,
    int Height,
    int ImageWidth,
    int ImageHeight);
/// <summary>
/// Reads a receipt PDF page by page. Pages without images keep their embedded text. Each image is
/// read twice: once for full text, and once digits-only to get positioned number words.
/// </summary>
public sealed class TotalVisOcr
{
    const string ModelHash = "7D4322BD2A7749724879683FC3912CB542F19906C83BCC1A52132556427170B2";
    readonly string modelDirectory = Path.Combine(AppContext.BaseDirectory, "Ocr");

    public List<ReceiptPageText> Read(byte[] bytes, CancellationToken ct)
    {
        // The model file must match ModelHash byte for byte, so a missing or altered file stops
        // the import before any engine loads it.
        if (!ModelIsIntact()) throw new InvalidDataException("The bundled offline OCR language model is missing or damaged. Reinstall the app before importing scans.");
        using var textEngine = new TesseractEngine(modelDirectory, "eng", EngineMode.LstmOnly);
        // A second engine is needed because the digit whitelist applies to the whole engine;
        // setting it on textEngine would strip letters from the page text.
        using var numericEngine = new TesseractEngine(modelDirectory, "eng", EngineMode.LstmOnly);
        if (!numericEngine.SetVariable("tessedit_char_whitelist", "0123456789")) throw new InvalidDataException("Offline OCR could not configure numeric table recognition.");
        using var pdf = PdfDocument.Open(bytes);
        var pageCount = pdf.NumberOfPages;
        // Empty PDFs are refused, and so are PDFs over 100 pages.
        Accounting.Require(pageCount > 0 && pageCount <= 100, "Receipt PDF must have 1 to 100 pages.");
        var result = new List<ReceiptPageText>();
        foreach (var pdfPage in pdf.GetPages())
        {
            ct.ThrowIfCancellationRequested();
            var images = pdfPage.GetImages().ToList();
            if (images.Count == 0)
            {
                // A page with neither images nor embedded text still gives an entry, carrying a
                // warning.
                result.Add(new(pdfPage.Number, pdfPage.Text, pdfPage.Text.Length == 0 ? "No readable text or scanned image on this page." : ""));
                continue;
            }
            var pageText = new List<string>();
            var words = new List<ReceiptOcrWord>();
            var warnings = new List<string>();
            for (var index = 0; index < images.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                // An image that cannot be decoded adds a warning, and the page's other images are
                // still read.
                if (!images[index].TryGetPng(out var png) || png is null) { warnings.Add("A scanned image could not be decoded for local OCR."); continue; }
                using var pix = Pix.LoadFromMemory(png);
                using var textPage = textEngine.Process(pix, PageSegMode.Auto);
                pageText.Add(textPage.GetText());
                if (textPage.GetMeanConfidence() < .60) warnings.Add("Low OCR confidence; check the original scan before confirming.");
                // SparseText picks up scattered numbers, such as table cells, rather than flowing
                // paragraphs.
                using var numericPage = numericEngine.Process(pix, PageSegMode.SparseText);
                using var iterator = numericPage.GetIterator();
                iterator.Begin();
                do
                {
                    var text = iterator.GetText(PageIteratorLevel.Word)?.Trim() ?? "";
                    // Only tokens of 1 to 8 digits are kept; longer digit runs are dropped.
                    if (text.Length == 0 || text.Length > 8 || !text.All(char.IsDigit)) continue;
                    // Corner coordinates become width and height. Image size and index are stored
                    // so each box can be placed on the right image at its own scale.
                    if (iterator.TryGetBoundingBox(PageIteratorLevel.Word, out var bounds))
                        words.Add(new(text, index, bounds.X1, bounds.Y1, bounds.X2 - bounds.X1, bounds.Y2 - bounds.Y1, pix.Width, pix.Height));
                } while (iterator.Next(PageIteratorLevel.Word));
            }
            // Texts from several images are joined by newlines and warnings by spaces; Words may
            // be empty.
            result.Add(new(pdfPage.Number, string.Join("\n", pageText), string.Join(" ", warnings)) { Words = words });
        }
        return result;
    }
    bool ModelIsIntact()
    {
        var path = Path.Combine(modelDirectory, "eng.traineddata");
        return File.Exists(path) && Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) == ModelHash;
    }
}
