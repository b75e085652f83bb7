// Stand-in for the Tesseract .NET wrapper (NuGet "Tesseract", not served here), over the system library:
// only the members RenvaLin's TotalVisOcr calls, doing real recognition through Debian's libtesseract 5 C API
// (libtesseract.so.5) and leptonica (liblept.so.5).
using System.Runtime.InteropServices;

namespace Tesseract;

/// <summary>
/// Binds the engine, page, iterator and image types to the libtesseract and leptonica C API through
/// P/Invoke. A Pix decoded from bytes is handed to the engine by Process. The returned Page runs
/// recognition on its first text, confidence or iterator call and then reuses the result. Disposing
/// the Page clears the engine's results.
/// </summary>
public enum EngineMode { TesseractOnly = 0, LstmOnly = 1, TesseractAndLstm = 2, Default = 3 }
public enum PageSegMode { Auto = 3, SparseText = 11 }
public enum PageIteratorLevel { Block = 0, Para = 1, TextLine = 2, Word = 3, Symbol = 4 }
public readonly record struct Rect(int X1, int Y1, int X2, int Y2);

static class Native
{
    const string Tess = "libtesseract.so.5", Lept = "liblept.so.5";
    [DllImport(Tess)] public static extern IntPtr TessBaseAPICreate();
    [DllImport(Tess)] public static extern void TessBaseAPIDelete(IntPtr api);
    [DllImport(Tess)] public static extern int TessBaseAPIInit2(IntPtr api, [MarshalAs(UnmanagedType.LPUTF8Str)] string datapath, [MarshalAs(UnmanagedType.LPUTF8Str)] string language, int oem);
    [DllImport(Tess)] public static extern int TessBaseAPISetVariable(IntPtr api, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [DllImport(Tess)] public static extern void TessBaseAPISetImage2(IntPtr api, IntPtr pix);
    [DllImport(Tess)] public static extern void TessBaseAPISetPageSegMode(IntPtr api, int mode);
    [DllImport(Tess)] public static extern int TessBaseAPIRecognize(IntPtr api, IntPtr monitor);
    [DllImport(Tess)] public static extern IntPtr TessBaseAPIGetUTF8Text(IntPtr api);
    [DllImport(Tess)] public static extern int TessBaseAPIMeanTextConf(IntPtr api);
    [DllImport(Tess)] public static extern IntPtr TessBaseAPIGetIterator(IntPtr api);
    [DllImport(Tess)] public static extern void TessBaseAPIClear(IntPtr api);
    [DllImport(Tess)] public static extern void TessDeleteText(IntPtr text);
    [DllImport(Tess)] public static extern IntPtr TessResultIteratorGetPageIterator(IntPtr iterator);
    [DllImport(Tess)] public static extern void TessPageIteratorBegin(IntPtr iterator);
    [DllImport(Tess)] public static extern int TessPageIteratorBoundingBox(IntPtr iterator, int level, out int left, out int top, out int right, out int bottom);
    [DllImport(Tess)] public static extern IntPtr TessResultIteratorGetUTF8Text(IntPtr iterator, int level);
    [DllImport(Tess)] public static extern int TessResultIteratorNext(IntPtr iterator, int level);
    [DllImport(Tess)] public static extern void TessResultIteratorDelete(IntPtr iterator);
    [DllImport(Lept)] public static extern IntPtr pixReadMem(byte[] data, UIntPtr size);
    [DllImport(Lept)] public static extern void pixDestroy(ref IntPtr pix);
    [DllImport(Lept)] public static extern int pixGetWidth(IntPtr pix);
    [DllImport(Lept)] public static extern int pixGetHeight(IntPtr pix);

    public static string? TakeText(IntPtr text)
    {
        if (text == IntPtr.Zero) return null;
        try { return Marshal.PtrToStringUTF8(text); }
        finally { TessDeleteText(text); }
    }
}

public sealed class TesseractEngine : IDisposable
{
    internal IntPtr Handle;

    public TesseractEngine(string datapath, string language, EngineMode engineMode)
    {
        Handle = Native.TessBaseAPICreate();
        if (Native.TessBaseAPIInit2(Handle, datapath, language, (int)engineMode) != 0)
        {
            Dispose();
            // A failed init throws InvalidOperationException in this stub, unlike the wrapper,
            // which throws TesseractException.
            throw new InvalidOperationException($"Tesseract could not load language '{language}' from {datapath}.");
        }
    }

    public bool SetVariable(string name, string value) => Native.TessBaseAPISetVariable(Handle, name, value) != 0;

    /// <summary>
    /// This stub does not check whether an earlier Page is still open, unlike the wrapper, which
    /// throws InvalidOperationException when Process is called before the last Page is disposed.
    /// </summary>
    public Page Process(Pix image, PageSegMode pageSegMode)
    {
        Native.TessBaseAPISetPageSegMode(Handle, (int)pageSegMode);
        Native.TessBaseAPISetImage2(Handle, image.Handle);
        return new Page(this);
    }

    public void Dispose()
    {
        if (Handle == IntPtr.Zero) return;
        Native.TessBaseAPIDelete(Handle);
        Handle = IntPtr.Zero;
    }
}

public sealed class Page : IDisposable
{
    readonly TesseractEngine engine;
    bool recognized;

    internal Page(TesseractEngine engine) => this.engine = engine;

    void Recognize()
    {
        if (recognized) return;
        if (Native.TessBaseAPIRecognize(engine.Handle, IntPtr.Zero) != 0) throw new InvalidOperationException("Tesseract could not recognize the image.");
        recognized = true;
    }

    public string GetText()
    {
        Recognize();
        return Native.TakeText(Native.TessBaseAPIGetUTF8Text(engine.Handle)) ?? "";
    }

    public float GetMeanConfidence()
    {
        Recognize();
        return Native.TessBaseAPIMeanTextConf(engine.Handle) / 100f;
    }

    public ResultIterator GetIterator()
    {
        Recognize();
        return new ResultIterator(Native.TessBaseAPIGetIterator(engine.Handle));
    }

    public void Dispose() => Native.TessBaseAPIClear(engine.Handle);
}

public sealed class ResultIterator : IDisposable
{
    IntPtr handle;

    internal ResultIterator(IntPtr handle) => this.handle = handle;

    public void Begin()
    {
        if (handle != IntPtr.Zero) Native.TessPageIteratorBegin(Native.TessResultIteratorGetPageIterator(handle));
    }

    public string? GetText(PageIteratorLevel level) =>
        handle == IntPtr.Zero ? null : Native.TakeText(Native.TessResultIteratorGetUTF8Text(handle, (int)level));

    public bool TryGetBoundingBox(PageIteratorLevel level, out Rect bounds)
    {
        bounds = default;
        if (handle == IntPtr.Zero ||
            Native.TessPageIteratorBoundingBox(Native.TessResultIteratorGetPageIterator(handle), (int)level, out var left, out var top, out var right, out var bottom) == 0)
            return false;
        bounds = new Rect(left, top, right, bottom);
        return true;
    }

    public bool Next(PageIteratorLevel level) => handle != IntPtr.Zero && Native.TessResultIteratorNext(handle, (int)level) != 0;

    public void Dispose()
    {
        if (handle == IntPtr.Zero) return;
        Native.TessResultIteratorDelete(handle);
        handle = IntPtr.Zero;
    }
}

public sealed class Pix : IDisposable
{
    internal IntPtr Handle;

    Pix(IntPtr handle) => Handle = handle;

    public static Pix LoadFromMemory(byte[] bytes)
    {
        var handle = Native.pixReadMem(bytes, (UIntPtr)bytes.Length);
        return handle == IntPtr.Zero ? throw new IOException("Leptonica could not decode the image.") : new Pix(handle);
    }

    public int Width => Native.pixGetWidth(Handle);
    public int Height => Native.pixGetHeight(Handle);

    public void Dispose()
    {
        if (Handle != IntPtr.Zero) Native.pixDestroy(ref Handle);
    }
}
