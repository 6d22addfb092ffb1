/*
 * Checks screen capture from LinuxScreen and its path to a student. Each test first starts a
 * moving ball on display :0 and kills it in a finally block, so no gst-launch process outlives the
 * test. The portal needs that motion to deliver frames at all. The first test reads one raw frame
 * and checks its size. The second test crops a frame, composites ink over it and starts a
 * BroadcastSession with it. It then decodes the screen message that a client joined through
 * StandInServer receives.
 */
using System.Diagnostics;
using LansaLin.Broadcast.Transport;
using LansaLin.Ubuntu;
using SkiaSharp;

namespace LansaLin.Tests;

/// <summary>
/// The screen share on the hosts' portal stack (sway's Xwayland is DISPLAY=:0). The portal sends
/// frames only while the screen changes, so a moving ball window runs on :0 meanwhile.
/// </summary>
public sealed class ScreenShareJobTests
{
    /// <summary>
    /// Starts gst-launch-1.0 with videotestsrc's ball pattern drawn through ximagesink on :0. The
    /// process is never waited on, so every caller must Kill it.
    /// </summary>
    private static Process Ball() => Process.Start(new ProcessStartInfo("gst-launch-1.0",
        ["-q", "videotestsrc", "pattern=ball", "!", "videoconvert", "!", "ximagesink", "display=:0"]))!;

    [Fact]
    public void LinuxScreen_gives_1280x720_frames_from_the_portal()
    {
        using var ball = Ball();
        try
        {
            // One 30-second token bounds both the portal setup in the constructor and the frame
            // read, so a portal that never answers fails the test instead of hanging it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var screen = new LinuxScreen(timeout.Token);
            var frame = screen.Read(timeout.Token);
            // The stride of 5120 is 1280 pixels times 4 bytes, so rows carry no padding. The next
            // line checks that the buffer holds exactly 1280*720*4 = 3,686,400 bytes.
            Assert.Equal((1280, 720, 5120), (frame.Width, frame.Height, frame.Stride));
            Assert.Equal(1280 * 720 * 4, frame.Pixels.Length);
        }
        finally { ball.Kill(); }
    }

    [Fact]
    public async Task A_cropped_inked_region_reaches_the_student()
    {
        using var server = new StandInServer();
        using var ball = Ball();
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var screen = new LinuxScreen(timeout.Token);
            // The region (320,180,640,360) is the centre quarter of a 1280x720 frame. The
            // student's message is still expected to be 1280x720 below.
            var cropped = new CaptureRegion(320, 180, 640, 360).Crop(screen.Read(timeout.Token));
            // Read as ARGB, 0xffff0000 is opaque red, which is the colour the pixel check below
            // looks for.
            var ink = new InkLayer { Color = 0xffff0000 };
            // The rectangle runs from (100,100) to (300,300), so the sampled pixel (200,200) lies
            // inside it.
            ink.Shape(InkTool.FilledRectangle, 100, 100, 300, 300);
            var first = ink.Composite(cropped);
            // The student joins before the teacher starts, so the first screen message it waits
            // for is the inked frame.
            using var student = server.Join(server.StudentLink, "학생");
            await using var teacher = await BroadcastSession.ConnectAsync(server.TeacherLink, timeout.Token);
            await teacher.StartAsync(first, timeout.Token);
            var message = await student.Next("screen");
            Assert.Equal((1280, 720), ((int)message["width"]!, (int)message["height"]!));
            using var image = SKBitmap.Decode(Convert.FromBase64String((string)message["image"]!));
            var pixel = image.GetPixel(200, 200);
            // The check uses thresholds rather than an exact colour. The failure message carries
            // the pixel that was actually read.
            Assert.True(pixel.Red > 200 && pixel.Green < 60 && pixel.Blue < 60, $"{pixel}");
        }
        finally { ball.Kill(); }
    }
}
