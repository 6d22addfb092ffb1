using System;
using System.IO;
using LansaLin.Broadcast.Media;

namespace LansaLin.Ubuntu;

/// <summary>
/// Screen coordinates for an optional client-area crop. Selected regions are
/// aspect-fitted over black into the fixed streaming canvas because the wire
/// format intentionally has one canonical physical size.
/// </summary>
internal sealed record CaptureRegion(int X, int Y, int Width, int Height)
{
    internal BgraFrame Crop(BgraFrame source)
    {
        // The long casts stop X + Width from overflowing int before the bounds check.
        if (Width < 2 || Height < 2 || X < 0 || Y < 0 || (long)X + Width > source.Width
            || (long)Y + Height > source.Height)
            throw new InvalidDataException("전송 영역이 화면 범위를 벗어났습니다. 영역을 다시 지정해 주세요.");
        // 1280 × 720 × 4 BGRA bytes = 3686400.
        byte[] canvas = new byte[3686400];
        // A 1000×1000 region gives scale 0.72, a 720×720 image and offsetX 280.
        double scale = Math.Min(1280 / (double)Width, 720 / (double)Height);
        int fittedWidth = Math.Max(1, (int)(Width * scale));
        int fittedHeight = Math.Max(1, (int)(Height * scale));
        // Keep the monitor selection unstretched; only the unused wire area is black.
        int offsetX = (1280 - fittedWidth) / 2;
        int offsetY = (720 - fittedHeight) / 2;
        var pixels = source.Pixels.Span;
        // Sets only alpha to opaque, so the area outside the image stays black.
        for (int i = 3; i < canvas.Length; i += 4) canvas[i] = 0xFF;
        for (int y = 0; y < fittedHeight; y++)
        for (int x = 0; x < fittedWidth; x++)
        {
            // Nearest-neighbour sampling. Integer division keeps the source row and column inside
            // the region.
            int sourceOffset = (Y + y * Height / fittedHeight) * source.Stride
                + (X + x * Width / fittedWidth) * 4;
            int target = ((offsetY + y) * 1280 + offsetX + x) * 4;
            pixels.Slice(sourceOffset, 4).CopyTo(canvas.AsSpan(target, 4));
        }
        return new BgraFrame(1280, 720, 5120,
            canvas);
    }
}
