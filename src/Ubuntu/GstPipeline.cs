/*
 * Wraps a GStreamer pipeline built from a launch description, with one named element as its
 * endpoint: an appsink that Pull reads samples from, or an appsrc that Push feeds 16-bit audio
 * into. The constructor initializes GStreamer once per process, parses the description, looks up
 * the endpoint and bus, and sets the pipeline playing, disposing whatever was acquired if any step
 * fails. After each pull or push the bus is checked, so an error or end-of-stream message surfaces
 * as an IOException. After Dispose, Pull and Push throw ObjectDisposedException.
 */
using System.Runtime.InteropServices;
namespace LansaLin.Ubuntu
{
    sealed class GstPipeline : IDisposable
    {
        /// <summary>
        /// Guards the one-time gst_init call across threads; initialized is only read and written
        /// under this lock.
        /// </summary>
        static readonly object initialization = new object();
        static class Native
        {
            const string Gst = "libgstreamer-1.0.so.0";
            const string App = "libgstapp-1.0.so.0";
            [DllImport(Gst)] internal static extern void gst_init(nint argc, nint argv);
            [DllImport(Gst)] internal static extern nint gst_parse_launch([MarshalAs(UnmanagedType.LPUTF8Str)] string text, out nint error);
            [DllImport(Gst)] internal static extern nint gst_bin_get_by_name(nint bin, string name);
            [DllImport(Gst)] internal static extern nint gst_element_get_bus(nint element);
            [DllImport(Gst)] internal static extern int gst_element_set_state(nint element, int state);
            [DllImport(Gst)] internal static extern nint gst_sample_get_buffer(nint sample);
            [DllImport(Gst)] internal static extern nint gst_sample_get_caps(nint sample);
            [DllImport(Gst)] internal static extern nint gst_caps_get_structure(nint caps, uint index);
            [DllImport(Gst)] internal static extern int gst_structure_get_int(nint structure, string field, out int value);
            [DllImport(Gst)] internal static extern nuint gst_buffer_get_size(nint buffer);
            [DllImport(Gst)] internal static extern nuint gst_buffer_extract(nint buffer, nuint offset, [Out] byte[] data, nuint size);
            [DllImport(Gst)] internal static extern nint gst_buffer_new_allocate(nint allocator, nuint size, nint parameters);
            [DllImport(Gst)] internal static extern nuint gst_buffer_fill(nint buffer, nuint offset, byte[] data, nuint size);
            [DllImport(Gst)] internal static extern void gst_buffer_unref(nint buffer);
            [DllImport(Gst)] internal static extern void gst_sample_unref(nint sample);
            [DllImport(Gst)] internal static extern void gst_object_unref(nint value);
            [DllImport(Gst)] internal static extern nint gst_bus_pop_filtered(nint bus, uint types);
            [DllImport(Gst)] internal static extern void gst_message_unref(nint message);
            [DllImport(App)] internal static extern nint gst_app_sink_try_pull_sample(nint sink, ulong timeout);
            [DllImport(App)] internal static extern int gst_app_sink_is_eos(nint sink);
            [DllImport(App)] internal static extern int gst_app_src_push_buffer(nint source, nint buffer);
            [DllImport("libglib-2.0.so.0")] internal static extern void g_error_free(nint error);
        }
        nint pipeline, endpoint, bus;
        static bool initialized;
        internal GstPipeline(string description, string name)
        {
            lock (initialization)
            {
                if (!initialized)
                {
                    Native.gst_init(nint.Zero, nint.Zero);
                    initialized = true;
                }
            }
            try
            {
                // gst_parse_launch can return a pipeline and also set error, so the error is
                // checked first; the catch below then releases that pipeline through Dispose,
                // which skips fields still zero.
                pipeline = Native.gst_parse_launch(description, out var error);
                if (error != nint.Zero)
                {
                    Native.g_error_free(error);
                    // Fail closed. Never return a partially initialized pipeline.
                    throw new InvalidOperationException("필요한 GStreamer 구성요소가 없습니다. 설치 안내를 확인해 주세요.");
                }
                if (pipeline == nint.Zero) throw new InvalidOperationException("미디어 장치를 준비하지 못했습니다.");
                endpoint = Native.gst_bin_get_by_name(pipeline, name);
                bus = Native.gst_element_get_bus(pipeline);
                // State 4 is PLAYING, and a return of 0 is the failure result of the state change.
                if (endpoint == nint.Zero || bus == nint.Zero || Native.gst_element_set_state(pipeline, 4) == 0)
                    throw new InvalidOperationException("화면 또는 음성 장치를 시작하지 못했습니다.");
            }
            catch
            {
                Dispose();
                throw;
            }
        }
        internal byte[] Pull(int maximumBytes, int expectedWidth = 0, int expectedHeight = 0)
        {
            ObjectDisposedException.ThrowIf(pipeline == nint.Zero, this);
            // The timeout is in nanoseconds, so this waits up to 200 ms; a zero sample means a
            // timeout or end of stream.
            var sample = Native.gst_app_sink_try_pull_sample(endpoint, 200_000_000UL);
            if (sample == nint.Zero)
            {
                // A timeout returns null so the caller can poll again, but a bus error or end of
                // stream is reported as an exception.
                CheckError();
                if (Native.gst_app_sink_is_eos(endpoint) != 0) throw new IOException("미디어 장치 연결이 종료됐습니다.");
                return null;
            }
            // The sample is unreffed in the finally block on every exit; the buffer taken from it
            // is borrowed and is not unreffed separately.
            try
            {
                // Size is only checked when a width is given; the first caps structure must carry
                // both width and height and match them exactly.
                if (expectedWidth > 0)
                {
                    var caps = Native.gst_sample_get_caps(sample);
                    if (caps == nint.Zero) throw new InvalidDataException("공유 화면 형식이 없습니다.");
                    var structure = Native.gst_caps_get_structure(caps, 0);
                    if (structure == nint.Zero || Native.gst_structure_get_int(structure, "width", out var width) == 0 || Native.gst_structure_get_int(structure, "height", out var height) == 0 || width != expectedWidth || height != expectedHeight)
                        throw new InvalidDataException("공유 화면의 크기를 처리하지 못했습니다.");
                }
                var buffer = Native.gst_sample_get_buffer(sample);
                if (buffer == nint.Zero) throw new InvalidDataException("미디어 버퍼가 없습니다.");
                var length = Native.gst_buffer_get_size(buffer);
                // maximumBytes bounds the managed allocation, for example 1280 x 720 x 4 =
                // 3,686,400 bytes for a BGRA frame; an empty buffer is rejected too.
                if (length == 0 || length > (nuint)maximumBytes) throw new InvalidDataException("미디어 버퍼 크기가 올바르지 않습니다.");
                var result = new byte[(int)length];
                if (Native.gst_buffer_extract(buffer, 0, result, length) != length) throw new IOException("미디어 버퍼를 읽지 못했습니다.");
                CheckError();
                return result;
            }
            finally { Native.gst_sample_unref(sample); }
        }
        internal void Push(short[] samples)
        {
            ObjectDisposedException.ThrowIf(pipeline == nint.Zero, this);
            // Samples are copied as raw 16-bit values in machine byte order, so 960 samples become
            // a 1,920-byte buffer.
            var size = (nuint)(samples.Length * sizeof(short));
            var buffer = Native.gst_buffer_new_allocate(nint.Zero, size, nint.Zero);
            if (buffer == nint.Zero) throw new IOException("음성 버퍼를 만들지 못했습니다.");
            var data = new byte[(int)size];
            Buffer.BlockCopy(samples, 0, data, 0, data.Length);
            if (Native.gst_buffer_fill(buffer, 0, data, size) != size)
            {
                // The buffer is still owned here, so it is released before throwing.
                Native.gst_buffer_unref(buffer);
                throw new IOException("음성 버퍼를 채우지 못했습니다.");
            }
            // gst_app_src_push_buffer takes ownership of the buffer, so it is not unreffed after
            // this call, even when the push fails.
            if (Native.gst_app_src_push_buffer(endpoint, buffer) != 0) throw new IOException("스피커 출력을 계속할 수 없습니다.");
            CheckError();
        }
        void CheckError()
        {
            // Pops at most one message without waiting; mask 3 selects end-of-stream and error
            // messages, and either one ends use of the pipeline.
            var message = Native.gst_bus_pop_filtered(bus, 3u);
            if (message == nint.Zero) return;
            Native.gst_message_unref(message);
            throw new IOException("화면 또는 음성 장치가 중단됐습니다.");
        }
        public void Dispose()
        {
            // State 1 is NULL, so the pipeline stops before its references are dropped; zeroing
            // the fields afterwards makes a second Dispose do nothing.
            if (pipeline != nint.Zero) Native.gst_element_set_state(pipeline, 1);
            if (endpoint != nint.Zero) Native.gst_object_unref(endpoint);
            if (bus != nint.Zero) Native.gst_object_unref(bus);
            if (pipeline != nint.Zero) Native.gst_object_unref(pipeline);
            pipeline = endpoint = bus = nint.Zero;
        }
    }
}
