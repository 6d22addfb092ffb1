/*
 * Captures a shared screen through a portal session and a PipeWire-fed GStreamer pipeline that
 * delivers 1280x720 BGRA frames at 8 frames per second. The constructor opens the portal first and
 * disposes it if the pipeline cannot be built; Dispose releases the pipeline before the portal.
 * Read polls the pipeline until a frame arrives and gives up after 10 seconds without one.
 */
using LansaLin.Broadcast.Media;
namespace LansaLin.Ubuntu
{
    sealed class LinuxScreen : IDisposable
    {
        readonly ScreenPortal portal;
        readonly GstPipeline pipeline;
        readonly System.Diagnostics.Stopwatch noFrame = System.Diagnostics.Stopwatch.StartNew();
        internal LinuxScreen(CancellationToken cancellation)
        {
            portal = ScreenPortal.Open(cancellation);
            try
            {
                // Select the PipeWire object, select the portal descriptor and normalize drawable screens to 16:9.
                var target = portal.Serial is ulong serial ? $"target-object={serial}" : $"path={portal.Node}";
                pipeline = new GstPipeline($"pipewiresrc fd={portal.FileDescriptor} {target} do-timestamp=true keepalive-time=125 " +
                    // Keep only the latest frame.
                    "! queue max-size-buffers=1 max-size-bytes=0 max-size-time=0 leaky=downstream ! videoconvert " +
                    "! videoscale add-borders=true ! videorate ! video/x-raw,format=BGRA,width=1280,height=720,pixel-aspect-ratio=1/1,framerate=8/1 ! appsink name=frames max-buffers=1 drop=true sync=false", "frames");
                noFrame.Restart();
            }
            catch { portal.Dispose(); throw; }
        }
        /// <summary>
        /// Each Pull waits up to 200 ms and returns null on timeout, so the loop retries until 10 s
        /// have passed since the last frame, construction or RestartFrameTimeout. Cancellation and
        /// portal closure are checked both before and after each pull. The returned stride is 1280
        /// x 4 = 5,120 bytes.
        /// </summary>
        internal BgraFrame Read(CancellationToken cancellation)
        {
            do
            {
                cancellation.ThrowIfCancellationRequested();
                portal.ThrowIfClosed();
                var frame = pipeline.Pull(1280 * 720 * 4, 1280, 720);
                if (frame is null) continue;
                cancellation.ThrowIfCancellationRequested();
                portal.ThrowIfClosed();
                if (frame.Length != 1280 * 720 * 4) throw new IOException("화면 메모리 배치가 올바르지 않습니다.");
                noFrame.Restart();
                return new BgraFrame(1280, 720, 1280 * 4, frame);
            }
            while (noFrame.Elapsed <= TimeSpan.FromSeconds(10));
            throw new IOException("공유 화면을 받지 못했습니다. 화면을 다시 선택해 주세요.");
        }
        internal void RestartFrameTimeout() => noFrame.Restart();
        public void Dispose() { try { pipeline.Dispose(); } finally { portal.Dispose(); } }
    }
}
