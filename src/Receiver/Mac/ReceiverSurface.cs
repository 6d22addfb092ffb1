/*
 * Shows the latest received screen frame and draws whiteboard shapes over it in the frame's pixel
 * coordinates. SetFrame either decodes an encoded image or copies raw BGRA rows into a new bitmap,
 * then swaps it in and disposes the old one. It raises FrameAvailabilityChanged only when the
 * surface moves between having a picture and having none. UpdateExtent sizes the control to the
 * frame in 1:1 mode and leaves sizing to layout when fitting. Render applies Mapping's scale and
 * centring offsets to both the image and the Board snapshot, so shapes stay aligned with the
 * picture.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace LansaLin.Receiver.Mac;

internal sealed class ReceiverSurface : Control, IDisposable
{
    private Bitmap? bitmap;
    /// <summary>
    /// Size of the last frame, kept even when that frame produced no bitmap.
    /// </summary>
    private int sourceWidth, sourceHeight;
    public WhiteboardState? Board { get; set; }
    public event Action<bool>? FrameAvailabilityChanged;
    public bool Fit { get; set; } = true;

    public ReceiverSurface()
    {
        ClipToBounds = true;
        MinHeight = 120;
    }

    public void SetFrame(ScreenFrame frame)
    {
        Bitmap? newBitmap = null;
        // An encoded image wins over raw pixels. A frame with neither, or with zero size, leaves
        // the surface without a bitmap.
        if (frame.EncodedImage is not null)
        {
            using var stream = new MemoryStream(frame.EncodedImage);
            newBitmap = new Bitmap(stream);
        }
        else if (frame.Width > 0 && frame.Height > 0)
        {
            var writeable = new WriteableBitmap(new PixelSize(frame.Width, frame.Height),
                new Avalonia.Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888,
                AlphaFormat.Opaque);
            // Copied row by row because the locked buffer's RowBytes can exceed width * 4, while
            // the source rows are tightly packed; a 100-pixel-wide row is 400 source bytes.
            using (var buffer = writeable.Lock())
                for (var row = 0; row < frame.Height; ++row)
                    Marshal.Copy(frame.Bgra, row * frame.Width * 4, buffer.Address + row * buffer.RowBytes,
                        frame.Width * 4);
            newBitmap = writeable;
        }

        var hadBitmap = bitmap is not null;
        // The old bitmap is disposed only after the new one has been built, so an exception while
        // decoding leaves the previous frame in place.
        bitmap?.Dispose();
        bitmap = newBitmap;
        if (hadBitmap != (newBitmap is not null)) FrameAvailabilityChanged?.Invoke(newBitmap is not null);
        sourceWidth = frame.Width;
        sourceHeight = frame.Height;
        UpdateExtent();
        InvalidateVisual();
    }

    /// Fit without scrolling shrinks to the viewer; 1:1 presents the full pixels and scrolls them.
    public void UpdateExtent()
    {
        // NaN lets layout size the control in fit mode; in 1:1 mode the size is the frame's, at
        // least 1.
        Width = Fit ? double.NaN : Math.Max(1, sourceWidth);
        Height = Fit ? double.NaN : Math.Max(1, sourceHeight);
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// The fitted scale and the offsets that centre it.
    private (double Scale, double X, double Y) Mapping()
    {
        // Example: a 1920x1080 frame in 960x720 bounds gives min(0.5, 0.667) = 0.5, drawn at
        // 960x540 with offsets (0, 90). In 1:1 mode the scale is 1.
        var scale = Fit && sourceWidth > 0 && sourceHeight > 0
            ? Math.Min(Bounds.Width / sourceWidth, Bounds.Height / sourceHeight) : 1;
        return (scale, (Bounds.Width - sourceWidth * scale) / 2, (Bounds.Height - sourceHeight * scale) / 2);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        context.FillRectangle(MacAppearance.Screen, Bounds.WithX(0).WithY(0));
        if (bitmap is null) return;
        var (scale, offsetX, offsetY) = Mapping();
        // Scaling beyond the viewport is clipped; scrolling reveals the rest.
        using (context.PushClip(new Rect(Bounds.Size)))
        using (context.PushTransform(Matrix.CreateScale(scale, scale)
               * Matrix.CreateTranslation(offsetX, offsetY)))
        {
            context.DrawImage(bitmap, new Rect(0, 0, sourceWidth, sourceHeight));
            // Shapes share the image's transform, so their points are frame-pixel coordinates.
            foreach (var shape in Board?.Snapshot ?? []) DrawShape(context, shape);
        }
    }

    private static void DrawShape(DrawingContext ctx, BoardShape shape)
    {
        if (shape.Points.Length == 0 || shape.Style == ShapeStyle.None) return;
        var color = new SolidColorBrush(Color.FromUInt32(shape.Color));
        // Pen width is at least 1, whatever the shape's size.
        var pen = new Pen(color, Math.Max(1, shape.Size), lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        var a = new Point(shape.Points[0].X, shape.Points[0].Y);
        var b = new Point(shape.Points[^1].X, shape.Points[^1].Y);
        // Normalize keeps the rectangle positive when the end point lies above or left of the
        // start.
        var bounds = new Rect(a, b).Normalize();
        switch (shape.Style)
        {
            case ShapeStyle.Pencil:
                // A one-point pencil stroke becomes a dot whose diameter equals the pen thickness.
                if (shape.Points.Length == 1) ctx.DrawEllipse(color, null, a, pen.Thickness / 2, pen.Thickness / 2);
                for (var i = 1; i < shape.Points.Length; ++i)
                    ctx.DrawLine(pen, new Point(shape.Points[i - 1].X, shape.Points[i - 1].Y),
                        new Point(shape.Points[i].X, shape.Points[i].Y));
                break;
            case ShapeStyle.Line:
                ctx.DrawLine(pen, a, b);
                break;
            case ShapeStyle.RectanglePen:
                ctx.DrawRectangle(null, pen, bounds);
                break;
            case ShapeStyle.EllipsePen:
                ctx.DrawEllipse(null, pen, bounds);
                break;
            case ShapeStyle.RectangleFill:
                ctx.DrawRectangle(color, null, bounds);
                break;
            case ShapeStyle.EllipseFill:
                ctx.DrawEllipse(color, null, bounds);
                break;
            case ShapeStyle.Text:
                var text = new FormattedText(shape.Text, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(string.IsNullOrWhiteSpace(shape.Font) ? FontFamily.Default : new FontFamily(shape.Font)),
                    Math.Max(8, shape.Size) * 96.0 / 72.0, color);
                ctx.DrawText(text, a);
                break;
            case ShapeStyle.Arrow:
                ctx.DrawLine(pen, a, b);
                // Each head stroke is 0.5 rad to one side of the backward direction. Its length is
                // at least 10, else 4 × size, so size 3 gives 12.
                var angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
                var head = Math.Max(10, shape.Size * 4);
                ctx.DrawLine(pen, b, new Point(b.X - head * Math.Cos(angle - 0.5), b.Y - head * Math.Sin(angle - 0.5)));
                ctx.DrawLine(pen, b, new Point(b.X - head * Math.Cos(angle + 0.5), b.Y - head * Math.Sin(angle + 0.5)));
                break;
        }
    }

    /// <summary>
    /// Leaves the surface bitmap-free; FrameAvailabilityChanged is not raised here.
    /// </summary>
    public void Dispose()
    {
        bitmap?.Dispose();
        bitmap = null;
    }
}
