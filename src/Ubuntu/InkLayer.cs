/*
 * Keeps a 1280×720 ink overlay as packed 32-bit BGRA pixels and blends it onto video frames of the
 * same size. Freehand strokes are stamped straight into the array, while shapes and text are
 * rendered into it by SkiaSharp through a pinned surface. A revision counter and a bounding box of
 * drawn pixels let Composite skip frames with no ink and reuse its last result; Draw, Shape, Clear
 * and Undo all bump the revision. BeginAction stores a compressed snapshot of the current pixels
 * and Undo restores the newest one, with all state guarded by one lock.
 */
using LansaLin.Broadcast.Media;
using SkiaSharp;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace LansaLin.Ubuntu;

internal sealed class InkLayer
{
    private readonly object gate = new();
    private int cachedRevision = -1;
    /// <summary>
    /// Inclusive bounds of pixels that may hold ink; maxX below zero means empty, which Composite
    /// uses to return the frame untouched. Draw only grows the box, even when erasing, so it can be
    /// larger than the real ink.
    /// </summary>
    private int minX = Width;
    private int minY = Height;
    private int maxX = -1;
    private int maxY = -1;
    /// <summary>
    /// Deflate-compressed full-canvas snapshots, oldest first; historyBytes is their total
    /// compressed size.
    /// </summary>
    private readonly LinkedList<byte[]> history = new();
    internal const int Width = 1280;
    internal const int Height = 720;
    internal uint Color { get; set; } = 0xff000000;
    internal int PenWidth { get; set; } = 3;
    internal int EraserWidth { get; set; } = 8;
    /// <summary>
    /// Allocated on the first edit; null means nothing has been drawn yet.
    /// </summary>
    private uint[]? pixels;
    /// <summary>
    /// The frame last composited and its result, reused only while cachedRevision still equals
    /// revision.
    /// </summary>
    private BgraFrame? cachedSource;
    private BgraFrame? cachedComposite;
    private int revision;
    private int historyBytes;
    /// <summary>
    /// Snapshots the pixels before an edit. With nothing drawn yet, a zeroed buffer is compressed
    /// so Undo can return to a blank layer.
    /// </summary>
    internal void BeginAction()
    {
        lock (gate)
        {
            using MemoryStream output = new();
            using (DeflateStream deflate = new(output, CompressionLevel.Fastest, true))
                deflate.Write(MemoryMarshal.AsBytes((pixels ?? new uint[Width * Height]).AsSpan()));
            byte[] action = output.ToArray();
            history.AddLast(action);
            historyBytes += action.Length;
            // Drops the oldest snapshots until at most 32 remain and their compressed total is at
            // most 16 MiB; a single snapshot over that size is itself discarded.
            while (history.Count > 32 || historyBytes > 16 * 1024 * 1024)
            {
                historyBytes -= history.First!.Value.Length;
                history.RemoveFirst();
            }
        }
    }
    /// <summary>
    /// Pops the newest snapshot and inflates it over the pixel array; with an empty history it does
    /// nothing.
    /// </summary>
    internal void Undo()
    {
        lock (gate)
        {
            if (history.Last is null) return;
            byte[] action = history.Last.Value;
            history.RemoveLast();
            historyBytes -= action.Length;
            pixels ??= new uint[Width * Height];
            using DeflateStream inflate = new(new MemoryStream(action), CompressionMode.Decompress);
            // ReadExactly throws if the snapshot inflates to fewer than Width*Height*4 bytes, so
            // every entry must be a full-size capture.
            inflate.ReadExactly(MemoryMarshal.AsBytes(pixels.AsSpan()));
            // The restored image may have ink anywhere, so the bounding box is rebuilt by a full
            // scan.
            InvalidateAll();
        }
    }
    /// <summary>
    /// Drops the composite cache and recomputes the bounding box from every pixel whose alpha byte
    /// is nonzero. It dereferences pixels, so callers make sure the array exists first.
    /// </summary>
    private void InvalidateAll()
    {
        revision++;
        cachedSource = cachedComposite = null;
        cachedRevision = -1;
        minX = Width; minY = Height; maxX = maxY = -1;
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                if (pixels![y * Width + x] >> 24 != 0)
                { minX = Math.Min(minX, x); minY = Math.Min(minY, y); maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y); }
    }
    /// <summary>
    /// Erases all ink and empties the bounding box; it pushes no snapshot of its own.
    /// </summary>
    internal void Clear()
    {
        lock (gate)
        {
            if (pixels is not null) Array.Clear(pixels);
            cachedSource = cachedComposite = null;
            cachedRevision = -1;
            minX = Width; minY = Height; maxX = maxY = -1;
            revision++;
        }
    }

    /// <summary>
    /// Stamps filled discs along a Bresenham line from (x0,y0) to (x1,y1), writing Color or, when
    /// erasing, fully transparent pixels. Endpoints are clamped first, so a stroke leaving the
    /// canvas runs along its border.
    /// </summary>
    internal void Draw(int x0, int y0, int x1, int y1, bool erase)
    {
        x0 = Math.Clamp(x0, 0, Width - 1); x1 = Math.Clamp(x1, 0, Width - 1);
        y0 = Math.Clamp(y0, 0, Height - 1); y1 = Math.Clamp(y1, 0, Height - 1);
        lock (gate)
        {
        pixels ??= new uint[Width * Height];
        revision++;
        int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
        int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
        int error = dx + dy;
        // Width is clamped to 1..64 and halved: the default pen width 3 gives radius 1 (a 3-pixel
        // disc), width 1 gives radius 0 (one pixel).
        int radius = Math.Clamp(erase ? EraserWidth : PenWidth, 1, 64) / 2;
        while (true)
        {
            int left = Math.Max(0, x0 - radius), right = Math.Min(Width - 1, x0 + radius);
            int top = Math.Max(0, y0 - radius), bottom = Math.Min(Height - 1, y0 + radius);
            for (int y = top; y <= bottom; y++)
                for (int x = left; x <= right; x++)
                    if ((x - x0) * (x - x0) + (y - y0) * (y - y0) <= radius * radius)
                        pixels[y * Width + x] = erase ? 0 : Color;
            minX = Math.Min(minX, left); minY = Math.Min(minY, top);
            maxX = Math.Max(maxX, right); maxY = Math.Max(maxY, bottom);
            // The steps below are integer Bresenham: error holds dx+dy and decides whether to
            // advance in x, in y, or both.
            if (x0 == x1 && y0 == y1) break;
            int doubled = 2 * error;
            if (doubled >= dy) { error += dy; x0 += sx; }
            if (doubled <= dx) { error += dx; y0 += sy; }
        }
        }
    }

    /// <summary>
    /// Renders a line, arrow, rectangle, ellipse or text into the ink array with antialiasing,
    /// using Color and PenWidth; textColor, when given, overrides Color for text only.
    /// </summary>
    internal void Shape(InkTool tool, int x0, int y0, int x1, int y1, string text = "", string font = "sans-serif", int fontSize = 18, bool bold = false, bool italic = false, uint? textColor = null)
    {
        lock (gate)
        {
            pixels ??= new uint[Width * Height];
            // Pinning keeps the array in place while Skia writes through its raw address; the pin
            // is freed in finally.
            GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                using SKSurface surface = SKSurface.Create(new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Premul), pin.AddrOfPinnedObject(), Width * 4);
                using SKPaint paint = new()
                {
                    Color = new SKColor(Color), IsAntialias = true,
                    StrokeWidth = Math.Clamp(PenWidth, 1, 64), Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round
                };
                // Normalised so dragging in any direction yields a positive width and height.
                SKRect rect = new(Math.Min(x0,x1), Math.Min(y0,y1), Math.Max(x0,x1), Math.Max(y0,y1));
                switch (tool)
                {
                    case InkTool.Line: surface.Canvas.DrawLine(x0,y0,x1,y1,paint); break;
                    case InkTool.Arrow:
                        surface.Canvas.DrawLine(x0,y0,x1,y1,paint);
                        // Arrowhead length is the larger of 12 and four stroke widths, e.g.
                        // PenWidth 5 gives 20; the two barbs run back from (x1,y1) at ±30° from
                        // the shaft.
                        double angle = Math.Atan2(y1-y0,x1-x0), head = Math.Max(12, paint.StrokeWidth*4);
                        foreach (double side in new[]{angle-Math.PI/6,angle+Math.PI/6}) surface.Canvas.DrawLine(x1,y1,(float)(x1-head*Math.Cos(side)),(float)(y1-head*Math.Sin(side)),paint);
                        break;
                    case InkTool.FilledRectangle: paint.Style = SKPaintStyle.Fill; surface.Canvas.DrawRect(rect,paint); break;
                    case InkTool.Rectangle: surface.Canvas.DrawRect(rect,paint); break;
                    case InkTool.FilledEllipse: paint.Style = SKPaintStyle.Fill; surface.Canvas.DrawOval(rect,paint); break;
                    case InkTool.Ellipse: surface.Canvas.DrawOval(rect,paint); break;
                    case InkTool.Text:
                        paint.Style=SKPaintStyle.Fill;
                        if (textColor.HasValue) paint.Color=new SKColor(textColor.Value);
                        // Keep the requested family, weight and slant; when a visible
                        // character is missing from it, the text is drawn with a
                        // matching Korean-capable font so Korean never comes out empty.
                        using (SKTypeface primary = SKTypeface.FromFamilyName(font, bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright))
                        {
                            SKTypeface? fallback = null;
                            try
                            {
                                // The first visible character (code point above 32) missing from
                                // the primary face triggers one lookup, and the face it finds then
                                // draws the whole text.
                                foreach (System.Text.Rune scalar in text.EnumerateRunes())
                                    if (scalar.Value > 32 && (primary is null || !primary.ContainsGlyph(scalar.Value)))
                                    { fallback = SKFontManager.Default.MatchCharacter(font, bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright, ["ko"], scalar.Value); break; }
                                using SKFont textFont = new((fallback ?? primary)!, Math.Clamp(fontSize, 8, 96));
                                // The first baseline sits one font size below y0; each further
                                // line moves down 1.3× the size, after carriage returns are
                                // stripped.
                                float y = y0 + textFont.Size;
                                foreach (string line in text.Replace("\r", string.Empty).Split('\n'))
                                {
                                    surface.Canvas.DrawText(line, x0, y, textFont, paint);
                                    y += textFont.Size * 1.3f;
                                }
                            }
                            finally { fallback?.Dispose(); }
                        }
                        break;
                }
                // Flushes Skia's pending drawing into the pinned array before it is scanned.
                surface.Canvas.Flush();
                // Antialiased edges make the touched area hard to predict, so the bounding box is
                // recomputed from the whole array.
                InvalidateAll();
            }
            finally { pin.Free(); }
        }
    }
    /// <summary>
    /// Returns a new frame with the ink blended over a copy of the input, or the input itself when
    /// the bounding box is empty. The copy is indexed as a packed 1280-wide buffer, so the frame
    /// must share this layer's size and stride.
    /// </summary>
    internal BgraFrame Composite(BgraFrame frame)
    {
        lock (gate)
        {
            if (maxX < 0) return frame;
            // Same frame instance and no edit since: the previous result is returned.
            if (ReferenceEquals(cachedSource, frame) && cachedRevision == revision) return cachedComposite!;
            byte[] bytes = frame.Pixels.ToArray();
            Span<uint> target = MemoryMarshal.Cast<byte, uint>(bytes.AsSpan());
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    int offset = y * Width + x;
                    uint ink = pixels![offset]; uint alpha = ink >> 24;
                    if (alpha == 255) target[offset] = ink;
                    else if (alpha > 0)
                    {
                        uint bg = target[offset], inverse = 255 - alpha;
                        // Premultiplied source-over per channel, ink + background × (255 − alpha)
                        // / 255; e.g. alpha 128, ink channel 100 over background 200 gives 100 +
                        // 25400/255 = 199, and the result is forced opaque.
                        uint b = (ink & 255) + ((bg & 255) * inverse / 255);
                        uint g = ((ink >> 8) & 255) + (((bg >> 8) & 255) * inverse / 255);
                        uint r = ((ink >> 16) & 255) + (((bg >> 16) & 255) * inverse / 255);
                        target[offset] = 0xff000000u | (r << 16) | (g << 8) | b;
                    }
                }
            cachedSource = frame; cachedRevision = revision;
            return cachedComposite = new BgraFrame(Width, Height, Width * 4, bytes);
        }
    }
    /// <summary>
    /// An opaque white frame the size of the layer, with every BGRA byte set to 255.
    /// </summary>
    internal static BgraFrame Blank()
    {
        byte[] bytes = new byte[Width * Height * 4]; Array.Fill(bytes, (byte)255);
        return new BgraFrame(Width, Height, Width * 4, bytes);
    }
}
