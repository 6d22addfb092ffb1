/*
 * Tests three capture pieces: CaptureRegion.Crop scaling a region into a 1280×720 frame, the
 * InkLayer pen, eraser, shapes, text, undo and compositing, and the GStreamer launch strings built
 * by AudioCapturePlan.Create. Frames are compared through Pixel, which reads one BGRA pixel as a
 * uint, so it comes out as 0xAARRGGBB on a little-endian machine. InkLayer.Blank serves as a white
 * background. When Composite hands back that very instance, the test takes it as the sign that no
 * ink is left.
 */
using LansaLin.Broadcast.Media;
using LansaLin.Ubuntu;

namespace LansaLin.Tests;

public class CaptureRulesTests
{
    /// <summary>
    /// Opaque white as Pixel returns it, which is what compositing over InkLayer.Blank gives
    /// wherever there is no ink.
    /// </summary>
    private const uint White = 0xffffffff;

    /// <summary>
    /// Reads the four bytes at row y and column x as one uint, using the stride for the row offset,
    /// so a B, G, R, A pixel becomes 0xAARRGGBB on a little-endian machine.
    /// </summary>
    private static uint Pixel(BgraFrame frame, int x, int y) =>
        BitConverter.ToUInt32(frame.Pixels.Span.Slice(y * frame.Stride + x * 4, 4));

    /// <summary>
    /// Builds an opaque grey frame the size of the ink canvas with packed rows: every fourth byte
    /// is alpha 255 and the rest hold value, so Solid(200) reads back as 0xffc8c8c8.
    /// </summary>
    private static BgraFrame Solid(byte value)
    {
        var bytes = new byte[InkLayer.Width * InkLayer.Height * 4];
        for (int i = 0; i < bytes.Length; i++) bytes[i] = i % 4 == 3 ? (byte)255 : value;
        return new BgraFrame(InkLayer.Width, InkLayer.Height, InkLayer.Width * 4, bytes);
    }

    [Fact]
    public void Crop_FitsRegionCentredOverBlackWithNearestSampling()
    {
        // 500×500 source with padded rows; each pixel holds B = x, G = y (low bytes) and R = 0x40.
        const int stride = 500 * 4 + 16;
        // The 16 padding bytes per row make the expected pixels come out wrong if Crop steps
        // through rows by width × 4 instead of by the stride.
        var bytes = new byte[stride * 500];
        for (int y = 0; y < 500; y++)
        for (int x = 0; x < 500; x++)
        {
            int at = y * stride + x * 4;
            bytes[at] = (byte)x; bytes[at + 1] = (byte)y; bytes[at + 2] = 0x40; bytes[at + 3] = 0xff;
        }

        // The region starts at (10, 20) and is 400 square, so the image should show source pixels
        // (10 + u, 20 + v).
        var frame = new CaptureRegion(10, 20, 400, 400).Crop(new BgraFrame(500, 500, stride, bytes));

        // The output is 1280×720 with packed rows (5120 = 1280 × 4), whatever the region size.
        Assert.Equal((1280, 720, 5120), (frame.Width, frame.Height, frame.Stride));
        // Scale 1.8 gives a 720×720 image starting at column 280.
        int image = 0;
        for (int y = 0; y < 720; y++)
        for (int x = 0; x < 1280; x++)
        {
            uint pixel = Pixel(frame, x, y);
            // Inside the centred band every pixel comes from the source (red byte 0x40), and the
            // bars on either side are opaque black.
            if (x is >= 280 and < 1000) { image++; Assert.Equal(0x40u, (pixel >> 16) & 0xff); }
            else Assert.Equal(0xff000000u, pixel);
        }
        Assert.Equal(720 * 720, image);
        // The image's top-left pixel maps to source (10, 20), giving blue 0x0a and green 20.
        Assert.Equal(0xff40000au | (20u << 8), Pixel(frame, 280, 0));
        // Column 640 is 360 into the image and 360 / 1.8 = 200, while row 100 gives 100 / 1.8 =
        // 55.6, truncated to 55, so this is source pixel (210, 75).
        Assert.Equal(0xff400000u | ((20u + 55) << 8) | (10 + 200), Pixel(frame, 640, 100));
        // The last image pixel gives 719 / 1.8 = 399.4, truncated to 399, so source pixel (409,
        // 419), whose coordinates survive only as low bytes.
        Assert.Equal(0xff400000u | ((419u & 0xff) << 8) | (409 & 0xff), Pixel(frame, 999, 719));
    }

    [Fact]
    public void Crop_RejectsRegionsOutsideFrameOrTooSmall()
    {
        // A 100×50 source with 400-byte rows, all zero.
        var source = new BgraFrame(100, 50, 400, new byte[400 * 50]);
        // Each of these throws: a negative origin, one pixel past the right or bottom edge, a
        // width or height of 1, and x = int.MaxValue, where x + width cannot fit in an int.
        CaptureRegion[] bad =
        [
            new(-1, 0, 10, 10), new(0, -1, 10, 10), new(91, 0, 10, 10), new(0, 41, 10, 10),
            new(0, 0, 1, 10), new(0, 0, 10, 1), new(int.MaxValue, 0, 10, 10)
        ];
        foreach (var region in bad) Assert.Throws<InvalidDataException>(() => region.Crop(source));
        // A 10×10 region flush with the bottom-right corner is accepted and still scaled to a
        // width of 1280.
        Assert.Equal(1280, new CaptureRegion(90, 40, 10, 10).Crop(source).Width);
    }

    [Fact]
    public void Draw_PaintsWithPenAndEraserRemovesInk()
    {
        var ink = new InkLayer { Color = 0xffff0000 };
        // A horizontal pen stroke along y = 100 from x = 100 to x = 200.
        ink.Draw(100, 100, 200, 100, erase: false);
        // A dot wholly off the canvas; the corner check below shows that it still leaves ink at
        // (0, 0).
        ink.Draw(-20, -20, -20, -20, erase: false);

        var drawn = ink.Composite(InkLayer.Blank());
        // The pen reaches one pixel below the stroke but not two.
        Assert.Equal(0xffff0000, Pixel(drawn, 150, 101));
        Assert.Equal(White, Pixel(drawn, 150, 102));
        Assert.Equal(0xffff0000, Pixel(drawn, 0, 0));

        // A single eraser dot in the middle of the stroke.
        ink.Draw(150, 100, 150, 100, erase: true);
        var erased = ink.Composite(InkLayer.Blank());
        Assert.Equal(White, Pixel(erased, 150, 100));
        // The eraser clears four pixels to the side of its point but not five, so it reaches
        // further than the pen.
        Assert.Equal(White, Pixel(erased, 154, 100));
        Assert.Equal(0xffff0000, Pixel(erased, 155, 100));
    }

    [Fact]
    public void Shape_FilledRectangleAndText_ChangeComposite()
    {
        var ink = new InkLayer { Color = 0xff0000ff };
        // The points (50, 40) and (10, 10) act as opposite corners given in reverse order: (30,
        // 25) lies between them and (60, 60) outside.
        ink.Shape(InkTool.FilledRectangle, 50, 40, 10, 10);
        // Text mixing Hangul and Latin, with its own colour and size, placed at (300, 300); the
        // count below looks for it in the 200×60 area to the right of and below that point.
        ink.Shape(InkTool.Text, 300, 300, 0, 0, "가나 Hi", fontSize: 40, textColor: 0xff00ff00);

        var frame = ink.Composite(InkLayer.Blank());
        Assert.Equal(0xff0000ffu, Pixel(frame, 30, 25));
        Assert.Equal(White, Pixel(frame, 60, 60));
        int green = 0;
        for (int y = 300; y < 360; y++)
        for (int x = 300; x < 500; x++)
            if (Pixel(frame, x, y) == 0xff00ff00) green++;
        // More than 50 green pixels shows that glyphs were drawn, without pinning down their exact
        // shape.
        Assert.True(green > 50, $"only {green} text pixels");
    }

    [Fact]
    public void Undo_RestoresStateBeforeEachAction()
    {
        var ink = new InkLayer();
        var blank = InkLayer.Blank();
        // Each BeginAction marks a point that Undo returns to, so two actions give two undo steps.
        ink.BeginAction();
        ink.Draw(10, 10, 10, 10, false);
        ink.BeginAction();
        ink.Draw(20, 20, 20, 20, false);

        ink.Undo();
        var first = ink.Composite(blank);
        Assert.NotEqual(White, Pixel(first, 10, 10));
        Assert.Equal(White, Pixel(first, 20, 20));

        ink.Undo();
        // After both actions are undone no ink remains, which Composite shows by returning the
        // background instance itself.
        Assert.Same(blank, ink.Composite(blank));

        // With the history used up, Undo leaves new ink alone.
        ink.Draw(30, 30, 30, 30, false);
        // Ink drawn without BeginAction has no undo point, so this Undo has nothing to restore.
        ink.Undo();
        Assert.NotEqual(White, Pixel(ink.Composite(blank), 30, 30));
    }

    [Fact]
    public void Composite_ReturnsSameFrameWithoutInkAndBlendsOverCopyWithIt()
    {
        // Half-transparent ink: alpha 0x80, blue byte 0x64, red and green zero.
        var ink = new InkLayer { Color = 0x80000064 };
        var frame = Solid(200);
        // With no ink, the input frame itself comes back rather than a copy.
        Assert.Same(frame, ink.Composite(frame));

        ink.Draw(5, 5, 5, 5, false);
        var blended = ink.Composite(frame);
        Assert.NotSame(frame, blended);
        // The expected value fits ink + background × (255 − 128) / 255, rounded down per channel:
        // red and green give 0 + 99 = 0x63, blue gives 100 + 99 = 0xc7, so the colour acts as
        // already premultiplied by its alpha.
        Assert.Equal(0xff6363c7u, Pixel(blended, 5, 5));
        // (9, 9) lies beyond the dot's reach and keeps the background.
        Assert.Equal(0xffc8c8c8u, Pixel(blended, 9, 9));
        // The source frame is untouched, because blending writes into a copy.
        Assert.Equal(0xffc8c8c8u, Pixel(frame, 5, 5));

        ink.Color = 0xff00ff00;
        ink.Draw(9, 9, 9, 9, false);
        // Opaque ink replaces the background completely.
        Assert.Equal(0xff00ff00u, Pixel(ink.Composite(frame), 9, 9));
    }

    [Fact]
    public void Clear_RemovesAllInk()
    {
        var ink = new InkLayer();
        ink.Draw(0, 0, 1279, 719, false);
        ink.Shape(InkTool.FilledEllipse, 100, 100, 300, 200);
        // Clear removes both the full-canvas stroke and the ellipse, so Composite returns the
        // frame unchanged.
        ink.Clear();
        var frame = InkLayer.Blank();
        Assert.Same(frame, ink.Composite(frame));
    }

    /// <summary>
    /// Mono, 16-bit little-endian samples at 48 kHz; every plan must contain these caps.
    /// </summary>
    private const string Caps = "audio/x-raw,format=S16LE,rate=48000,channels=1";

    [Fact]
    public void AudioPlan_SingleSourceFeedsAppsinkDirectly()
    {
        string microphone = AudioCapturePlan.Create(true, false, false);
        Assert.StartsWith("pulsesrc device=@DEFAULT_SOURCE@ ", microphone);
        Assert.Contains(Caps, microphone);
        Assert.EndsWith("! appsink name=microphone max-buffers=10 drop=true sync=false", microphone);
        Assert.DoesNotContain("@DEFAULT_MONITOR@", microphone);
        // With the third flag false, asking for PC sound as well leaves the microphone-only plan
        // unchanged.
        Assert.Equal(microphone, AudioCapturePlan.Create(true, true, false));

        // With the third flag set, PC sound alone reads the default monitor instead of the default
        // source and still feeds the appsink named microphone.
        string pcSound = AudioCapturePlan.Create(false, true, true);
        Assert.Equal(microphone.Replace("@DEFAULT_SOURCE@", "@DEFAULT_MONITOR@"), pcSound);
    }

    [Fact]
    public void AudioPlan_BothSourcesWhileTeachingGoThroughMixer()
    {
        // Both sources with the third flag set are mixed: the mixer output gets the caps and goes
        // to the appsink, and each pulsesrc branch ends by linking into mix.
        string plan = AudioCapturePlan.Create(true, true, true);
        Assert.StartsWith($"audiomixer name=mix ! {Caps}", plan);
        Assert.Contains("! appsink name=microphone ", plan);
        // The microphone branch must come first and the monitor branch last, and each ends at the
        // mixer reference mix.
        Assert.Matches("pulsesrc device=@DEFAULT_SOURCE@ [^.]* ! mix\\. pulsesrc device=@DEFAULT_MONITOR@ [^.]* ! mix\\.$", plan);
    }

    [Fact]
    public void AudioPlan_NothingToSend_Throws()
    {
        // With no microphone and no PC sound that can be used, there is nothing to capture, so
        // Create throws.
        Assert.Throws<InvalidOperationException>(() => AudioCapturePlan.Create(false, false, true));
        Assert.Throws<InvalidOperationException>(() => AudioCapturePlan.Create(false, true, false));
    }
}
