/*
 * Runs the xdg-desktop-portal ScreenCast handshake over GDBus and returns what a PipeWire client
 * needs to read the chosen screen. Open makes a private GLib main context the thread default and
 * connects. It then runs CreateSession, SelectSources and Start in that order, each through
 * Request, which waits for the portal's Response signal by pumping that context. Finally it asks
 * OpenPipeWireRemote for a descriptor. A message filter watches for the session's Closed signal
 * and sets a flag that ThrowIfClosed reports. Dispose releases the descriptor, session and
 * connection, and also runs when any step inside Open fails.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LansaLin.Ubuntu;

// xdg-desktop-portal ScreenCast 화면선택 대화상자
internal sealed class ScreenPortal : IDisposable
{
    const string Bus = "org.freedesktop.portal.Desktop";
    const string Path = "/org/freedesktop/portal/desktop";
    const string Iface = "org.freedesktop.portal.ScreenCast";
    /// <summary>
    /// Delegates handed to native code are kept in static fields so the garbage collector never
    /// collects them while GLib can still call them.
    /// </summary>
    static readonly Native.Filter ClosedFilter = FilterMessage;
    /// <summary>
    /// Runs when GLib drops the filter and frees the GCHandle that Open allocated to pass this
    /// instance as the filter's data.
    /// </summary>
    static readonly Native.Destroy FreeFilter = pointer => GCHandle.FromIntPtr(pointer).Free();
    /// <summary>
    /// Does nothing: the subscription exists so that Closed signals for the session reach the
    /// connection, where FilterMessage records them.
    /// </summary>
    static readonly Native.Signal ClosedSignal = static (_, _, _, _, _, _, _) => { };

    /// <summary>
    /// GDBus connection reference owned by this instance; zero means not yet connected or already
    /// disposed.
    /// </summary>
    IntPtr connection;
    string? session;
    string? portalOwner;
    uint filter, closedSubscription;
    /// <summary>
    /// Set to 1 by the filter on a GDBus worker thread and read with Volatile in ThrowIfClosed,
    /// hence the Interlocked write.
    /// </summary>
    int closed;
    // PipeWire 스트림 선택에 필요한 세션 메타데이터.
    internal uint Node { get; private set; }
    /// <summary>
    /// Stays null when the Start response has no pipewire-serial entry.
    /// </summary>
    internal ulong? Serial { get; private set; }
    /// <summary>
    /// Descriptor from OpenPipeWireRemote, owned here and closed by Dispose; -1 means none.
    /// </summary>
    internal int FileDescriptor { get; private set; } = -1;

    internal static ScreenPortal Open(CancellationToken cancellation)
    {
        var portal = new ScreenPortal();
        IntPtr ctx = Native.g_main_context_new();
        // Pushed before connecting and subscribing, because GDBus dispatches signal callbacks on
        // the thread-default context of the subscribing thread, and Request iterates that context
        // by hand.
        Native.g_main_context_push_thread_default(ctx);
        try
        {
            IntPtr error;
            using var nativeCancellation = new NativeCancellation(cancellation);
            portal.connection = Native.g_bus_get_sync(2, nativeCancellation.Handle, out error);
            Check(error, portal.connection != IntPtr.Zero, cancellation);

            // The session token is fixed here, while each Request call makes its own handle_token.
            string token = Token();
            using (Variant created = portal.Request("CreateSession", t => $"({{'handle_token': <'{t}'>, 'session_handle_token': <'{token}'>}},)", ctx, cancellation))
            using (Variant handle = created.Get("session_handle")) portal.session = handle.Text();
            // Signals carry the sender's unique bus name, not the well-known portal name, so the
            // owner is resolved once for the filter to compare against.
            using (Variant arguments = Variant.Parse("('org.freedesktop.portal.Desktop',)"))
            using (Variant owner = portal.Call("/org/freedesktop/DBus", "org.freedesktop.DBus", "GetNameOwner", arguments, cancellation, 10000, "org.freedesktop.DBus"))
            using (Variant name = owner.Child(0)) portal.portalOwner = name.Text();
            // The handle roots this instance while GLib holds it as filter data; FreeFilter
            // releases it.
            var portalHandle = GCHandle.Alloc(portal);
            portal.filter = Native.g_dbus_connection_add_filter(portal.connection, ClosedFilter, GCHandle.ToIntPtr(portalHandle), FreeFilter);
            portal.closedSubscription = Native.g_dbus_connection_signal_subscribe(portal.connection,
                Bus, "org.freedesktop.portal.Session", "Closed", portal.session, null, 0, ClosedSignal, IntPtr.Zero, IntPtr.Zero);

            // Only success matters here: the results are disposed at once, and a nonzero response
            // code throws inside Request.
            using (portal.Request("SelectSources", t => $"(objectpath '{portal.session}', {{'handle_token': <'{t}'>, 'types': <uint32 3>, 'multiple': <false>}})", ctx, cancellation)) { }

            using (Variant response = portal.Request("Start", t => $"(objectpath '{portal.session}', '', {{'handle_token': <'{t}'>}})", ctx, cancellation))
            using (Variant streams = response.Get("streams"))
            {
                // Exactly one stream is accepted, in line with 'multiple': false; zero or several
                // streams end Open with this error.
                if (Native.g_variant_n_children(streams.Value) != 1)
                    throw new IOException("공유할 화면 하나를 선택해 주세요.");
                // Each stream is a tuple of the PipeWire node id at child 0 and a property
                // dictionary at child 1.
                using var stream = streams.Child(0);
                using (var node = stream.Child(0)) portal.Node = Native.g_variant_get_uint32(node.Value);
                using var properties = stream.Child(1);
                IntPtr serial = Native.g_variant_lookup_value(properties.Value, "pipewire-serial", IntPtr.Zero);
                if (serial != IntPtr.Zero) using (new Variant(serial))
                portal.Serial = Native.g_variant_get_uint64(serial);
            }

            using Variant remoteArgs = Variant.Parse($"(objectpath '{portal.session}', @a{{sv}} {{}})");
            // The reply holds an index into the returned descriptor list, not the descriptor
            // itself, so the list is needed too. The empty dictionary argument is written with an
            // explicit type annotation.
            IntPtr result = Native.g_dbus_connection_call_with_unix_fd_list_sync(portal.connection,
                Bus, Path, Iface, "OpenPipeWireRemote", remoteArgs.Value, IntPtr.Zero, 0, 10000,
                IntPtr.Zero, out IntPtr fdList, nativeCancellation.Handle, out error);
            try
            {
                // After this check, ownership of result moves to a Variant and the local is
                // cleared, so the finally block does not unref it twice.
                Check(error, result != IntPtr.Zero && fdList != IntPtr.Zero, cancellation);
                using Variant valueAndFds = new Variant(result); result = IntPtr.Zero;
                using Variant index = valueAndFds.Child(0);
                // g_unix_fd_list_get returns a duplicate of the descriptor, which stays valid
                // after the list is unreffed below and is closed in Dispose.
                portal.FileDescriptor = Native.g_unix_fd_list_get(fdList, Native.g_variant_get_handle(index.Value), out error);
                Check(error, portal.FileDescriptor >= 0, cancellation);
            }
            finally
            {
                if (result != IntPtr.Zero) Native.g_variant_unref(result);
                if (fdList != IntPtr.Zero) Native.g_object_unref(fdList);
            }
            return portal;
        }
        catch
        {
            // A failure at any step releases whatever part of the portal was already set up before
            // rethrowing.
            portal.Dispose();
            throw;
        }
        finally
        {
            // Popped on every path so the caller's thread default is restored; nothing iterates
            // this context after Open returns.
            Native.g_main_context_pop_thread_default(ctx);
            Native.g_main_context_unref(ctx);
        }
    }

    /// <summary>
    /// Called for every message on the connection, on a GDBus worker thread. It flags only incoming
    /// messages of the checked type whose sender is the portal owner, whose path is this session,
    /// and whose interface and member are Session and Closed. It returns the message unchanged so
    /// normal dispatch goes on.
    /// </summary>
    static IntPtr FilterMessage(IntPtr connection, IntPtr message, int incoming, IntPtr data)
    {
        // Exceptions are swallowed so none propagates into the native caller.
        try
        {
            var portal = (ScreenPortal)GCHandle.FromIntPtr(data).Target!;
            if (incoming != 0
                && Native.g_dbus_message_get_message_type(message) == 4
                && Marshal.PtrToStringUTF8(Native.g_dbus_message_get_sender(message)) == portal.portalOwner
                && Marshal.PtrToStringUTF8(Native.g_dbus_message_get_path(message)) == portal.session
                && Marshal.PtrToStringUTF8(Native.g_dbus_message_get_interface(message)) == "org.freedesktop.portal.Session"
                && Marshal.PtrToStringUTF8(Native.g_dbus_message_get_member(message)) == "Closed")
                Interlocked.Exchange(ref portal.closed, 1);
        }
        catch { }
        return message;
    }

    /// <summary>
    /// Request calls this while it waits, so a session closed from the desktop ends a pending wait.
    /// </summary>
    internal void ThrowIfClosed()
    {
        if (Volatile.Read(ref closed) != 0) throw new IOException("Ubuntu에서 화면 공유를 종료했습니다.");
    }

    /// <summary>
    /// Calls a portal method that answers through a Request object and blocks until that object's
    /// Response signal arrives. arguments receives the fresh handle_token and must embed it,
    /// because the expected request path is built from that token. The returned Variant is the
    /// response's results dictionary and belongs to the caller.
    /// </summary>
    Variant Request(string method, Func<string, string> arguments, IntPtr context, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        string token = Token();
        string sender = Marshal.PtrToStringUTF8(Native.g_dbus_connection_get_unique_name(connection))!;
        // Example: the unique name :1.42 becomes 1_42, so the path is
        // /org/freedesktop/portal/desktop/request/1_42/ followed by the token.
        sender = sender.TrimStart(':').Replace('.', '_');
        string response = $"{Path}/request/{sender}/{token}";
        IntPtr typedResponse = IntPtr.Zero;
        // Keeps only the first Response and takes its own reference on the parameters, which GDBus
        // releases after the callback.
        Native.Signal responseHandler = (_, _, _, _, _, value, _) =>
        {
            if (typedResponse == IntPtr.Zero) typedResponse = Native.g_variant_ref(value);
        };
        // Subscribed before the method is called so a Response sent right after the reply cannot
        // be missed.
        uint subscription = Native.g_dbus_connection_signal_subscribe(connection, Bus,
            "org.freedesktop.portal.Request", "Response", response, null, 0, responseHandler, IntPtr.Zero, IntPtr.Zero);
        bool keepRequest = false;
        try
        {
            using Variant arg = Variant.Parse(arguments(token));
            using Variant reply = Call(Path, Iface, method, arg, cancellation);
            // The reply's first child is the request path the portal actually uses; a different
            // path would never match the subscription above.
            using (Variant created = reply.Child(0)) if (created.Text() != response)
                throw new InvalidDataException("화면 공유 요청 경로가 일치하지 않습니다.");
            // Start 는 사용자가 화면을 고를 때까지 끝나지 않으므로 기다림을 2분으로 제한한다.
            Stopwatch wait = Stopwatch.StartNew();
            // Each pass checks cancellation, the Closed flag and the two-minute limit, then
            // dispatches everything pending on the context, which is where responseHandler runs.
            while (typedResponse == IntPtr.Zero)
            {
                cancellation.ThrowIfCancellationRequested();
                ThrowIfClosed();
                if (wait.Elapsed > TimeSpan.FromMinutes(2)) throw new TimeoutException("화면 공유 선택 시간이 초과됐습니다.");
                while (Native.g_main_context_iteration(context, 0) != 0) { }
                // Waiting on the cancellation handle sleeps 20 ms but wakes at once when
                // cancellation is requested.
                if (typedResponse == IntPtr.Zero) cancellation.WaitHandle.WaitOne(20);
            }
            using Variant value = new Variant(typedResponse);
            // Cleared because value now owns the reference; otherwise the finally block would
            // unref it again.
            typedResponse = IntPtr.Zero;
            using Variant code = value.Child(0);
            // Any nonzero response code is reported as cancellation.
            if (Native.g_variant_get_uint32(code.Value) != 0) throw new OperationCanceledException("화면 공유가 취소됐습니다.");
            keepRequest = true;
            // The child holds its own reference, so disposing value does not invalidate it.
            return value.Child(1);
        }
        finally
        {
            // 응답을 받지 못한 요청(취소·실패·시간 초과)만 Request를 닫는다.
            if (!keepRequest) TryClose(response, "org.freedesktop.portal.Request");
            // Unsubscribed on every exit; KeepAlive holds responseHandler until then, since native
            // code keeps only a pointer to it.
            Native.g_dbus_connection_signal_unsubscribe(connection, subscription);
            GC.KeepAlive(responseHandler);
            // Frees a response that arrived before an exception ended the wait.
            if (typedResponse != IntPtr.Zero) Native.g_variant_unref(typedResponse);
        }
    }

    /// <summary>
    /// Synchronous D-Bus call that returns the reply tuple, owned by the caller. The defaults
    /// target the portal with a 10 s timeout, and busName lets the bus daemon itself be called.
    /// </summary>
    Variant Call(string path, string interfaceName, string method, Variant? parameters = null, CancellationToken cancellation = default,
        int timeout = 10000, string busName = Bus)
    {
        using var nativeCancellation = new NativeCancellation(cancellation);
        IntPtr result = Native.g_dbus_connection_call_sync(connection,
            busName, path, interfaceName, method, parameters?.Value ?? IntPtr.Zero, IntPtr.Zero, 0, timeout, nativeCancellation.Handle, out IntPtr error);
        try
        {
            Check(error, result != IntPtr.Zero, cancellation);
            return new Variant(result);
        }
        catch
        {
            if (result != IntPtr.Zero) Native.g_variant_unref(result);
            throw;
        }
    }

    // 실패한 요청의 Request/Session 정리. XDG 포털 약속 형태로 Close 한다.
    void TryClose(string path, string interfaceName)
    {
        // Close failures are ignored, and the 1.5 s timeout bounds how long cleanup can block.
        try
        {
            using Variant ignored = Call(path, interfaceName, "Close", timeout: 1500);
        }
        catch { }
    }

    /// <summary>
    /// Handles a partly built portal from Open's catch and does nothing on a second call, because
    /// each resource is checked before release and its field is reset.
    /// </summary>
    public void Dispose()
    {
        if (FileDescriptor >= 0) Native.close(FileDescriptor);
        FileDescriptor = -1;
        if (connection != IntPtr.Zero)
        {
            // The Closed subscription and filter are removed while the connection is still valid,
            // before its last reference is dropped.
            if (closedSubscription != 0) Native.g_dbus_connection_signal_unsubscribe(connection, closedSubscription);
            closedSubscription = 0;
            if (filter != 0) Native.g_dbus_connection_remove_filter(connection, filter);
            filter = 0;
            if (session is not null) TryClose(session, "org.freedesktop.portal.Session");
            Native.g_object_unref(connection);
        }
        connection = IntPtr.Zero; session = null; portalOwner = null;
    }

    /// <summary>
    /// The N format gives letters and digits only, which keeps the token valid as a D-Bus object
    /// path element.
    /// </summary>
    static string Token() => "ls" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Frees any GError first, then checks cancellation, so a native call aborted by the token
    /// surfaces as OperationCanceledException instead of the generic IOException.
    /// </summary>
    static void Check(IntPtr error, bool success, CancellationToken cancellation = default)
    {
        if (error != IntPtr.Zero) Native.g_error_free(error);
        cancellation.ThrowIfCancellationRequested();
        if (!success || error != IntPtr.Zero)
            throw new IOException("Ubuntu 화면 공유 권한 서비스를 사용할 수 없습니다.");
    }

    /// <summary>
    /// Ties a CancellationToken to a GCancellable so blocking GIO calls return when the token is
    /// cancelled. A token that cannot be cancelled leaves Handle zero, which GIO takes as no
    /// cancellable.
    /// </summary>
    sealed class NativeCancellation : IDisposable
    {
        readonly CancellationTokenRegistration registration;
        internal IntPtr Handle { get; }
        internal NativeCancellation(CancellationToken cancellation)
        {
            if (!cancellation.CanBeCanceled) return;
            Handle = Native.g_cancellable_new();
            if (Handle == IntPtr.Zero) throw new IOException("화면 공유 취소 처리를 준비하지 못했습니다.");
            // The handle is passed as callback state so the lambda captures nothing.
            registration = cancellation.Register(value => Native.g_cancellable_cancel((IntPtr)value!), Handle);
        }
        public void Dispose()
        {
            registration.Dispose();
            if (Handle != IntPtr.Zero) Native.g_object_unref(Handle);
        }
    }

    /// <summary>
    /// Owns one GVariant reference, which Dispose releases. Child and Get return new owning
    /// wrappers that must each be disposed, and Get throws instead of returning null when the key
    /// is missing.
    /// </summary>
    sealed class Variant : IDisposable
    {
        public Variant(IntPtr value) => Value = value;
        internal IntPtr Value { get; }
        internal Variant Child(nuint index) => new(Native.g_variant_get_child_value(Value, index));
        internal Variant Get(string key)
        {
            IntPtr value = Native.g_variant_lookup_value(Value, key, IntPtr.Zero);
            if (value == IntPtr.Zero) throw new InvalidDataException("화면 공유 응답이 올바르지 않습니다.");
            return new Variant(value);
        }
        internal string? Text() => Marshal.PtrToStringUTF8(Native.g_variant_get_string(Value, out _));
        internal static Variant Parse(string text)
        {
            // Parses GVariant text format; a syntax error comes out as IOException through Check.
            IntPtr result = Native.g_variant_parse(IntPtr.Zero, text, IntPtr.Zero, IntPtr.Zero, out IntPtr error);
            Check(error, result != IntPtr.Zero);
            return new Variant(result);
        }
        public void Dispose() => Native.g_variant_unref(Value);
    }

    /// <summary>
    /// P/Invoke declarations for GIO, GLib, GObject and libc. The callback delegates use cdecl to
    /// match how GLib calls them.
    /// </summary>
    static class Native
    {
        const string Gio = "libgio-2.0.so.0";
        const string Glib = "libglib-2.0.so.0";
        const string Object = "libgobject-2.0.so.0";
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate IntPtr Filter(IntPtr connection, IntPtr message, int incoming, IntPtr data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void Destroy(IntPtr data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void Signal(IntPtr connection, IntPtr sender, IntPtr path, IntPtr interfaceName, IntPtr signal, IntPtr parameters, IntPtr data);

        [DllImport(Gio)] internal static extern uint g_dbus_connection_add_filter(IntPtr connection, Filter callback, IntPtr data, Destroy free);
        [DllImport(Gio)] internal static extern void g_dbus_connection_remove_filter(IntPtr connection, uint filter);
        [DllImport(Gio)] internal static extern int g_dbus_message_get_message_type(IntPtr message);
        [DllImport(Gio)] internal static extern IntPtr g_dbus_message_get_path(IntPtr message);
        [DllImport(Gio)] internal static extern IntPtr g_dbus_message_get_interface(IntPtr message);
        [DllImport(Gio)] internal static extern IntPtr g_dbus_message_get_member(IntPtr message);
        [DllImport(Gio)] internal static extern IntPtr g_dbus_message_get_sender(IntPtr message);
        [DllImport(Gio)] internal static extern IntPtr g_cancellable_new();
        [DllImport(Gio)] internal static extern void g_cancellable_cancel(IntPtr cancellable);
        [DllImport(Gio)] internal static extern IntPtr g_bus_get_sync(int type, IntPtr cancellation, out IntPtr error);
        [DllImport(Gio)] internal static extern IntPtr g_dbus_connection_get_unique_name(IntPtr connection);
        [DllImport(Gio)] internal static extern IntPtr g_dbus_connection_call_sync(IntPtr connection, string bus, string path, string interfaceName, string method, IntPtr parameters, IntPtr type, int flags, int timeout, IntPtr cancellation, out IntPtr error);
        [DllImport(Gio)] internal static extern IntPtr g_dbus_connection_call_with_unix_fd_list_sync(IntPtr connection, string bus, string path, string interfaceName, string method, IntPtr parameters, IntPtr type, int flags, int timeout, IntPtr inputFds, out IntPtr outputFds, IntPtr cancellation, out IntPtr error);
        [DllImport(Gio)] internal static extern uint g_dbus_connection_signal_subscribe(IntPtr connection, string sender, string interfaceName, string member, string path, string arg0, int flags, Signal callback, IntPtr data, IntPtr free);
        [DllImport(Gio)] internal static extern void g_dbus_connection_signal_unsubscribe(IntPtr connection, uint subscription);
        [DllImport(Gio)] internal static extern int g_unix_fd_list_get(IntPtr list, int index, out IntPtr error);

        [DllImport(Glib)] internal static extern IntPtr g_main_context_new();
        [DllImport(Glib)] internal static extern void g_main_context_push_thread_default(IntPtr context);
        [DllImport(Glib)] internal static extern void g_main_context_pop_thread_default(IntPtr context);
        [DllImport(Glib)] internal static extern int g_main_context_iteration(IntPtr context, int blocking);
        [DllImport(Glib)] internal static extern void g_main_context_unref(IntPtr context);
        [DllImport(Glib)] internal static extern IntPtr g_variant_parse(IntPtr type, string text, IntPtr limit, IntPtr end, out IntPtr error);
        [DllImport(Glib)] internal static extern IntPtr g_variant_ref(IntPtr value);
        [DllImport(Glib)] internal static extern void g_variant_unref(IntPtr value);
        [DllImport(Glib)] internal static extern IntPtr g_variant_get_child_value(IntPtr value, nuint index);
        [DllImport(Glib)] internal static extern nuint g_variant_n_children(IntPtr value);
        [DllImport(Glib)] internal static extern IntPtr g_variant_lookup_value(IntPtr value, string key, IntPtr type);
        [DllImport(Glib)] internal static extern uint g_variant_get_uint32(IntPtr value);
        [DllImport(Glib)] internal static extern ulong g_variant_get_uint64(IntPtr value);
        [DllImport(Glib)] internal static extern int g_variant_get_handle(IntPtr value);
        [DllImport(Glib)] internal static extern IntPtr g_variant_get_string(IntPtr value, out nuint length);
        [DllImport(Glib)] internal static extern void g_error_free(IntPtr error);

        [DllImport(Object)] internal static extern void g_object_unref(IntPtr value);
        [DllImport("libc.so.6")] internal static extern int close(int descriptor);
    }
}
