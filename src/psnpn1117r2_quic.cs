/*
 * Sends one framed request to a QUIC peer through the native QUIC library and waits for a framed
 * reply of the same type. Ask opens the API table and pulls function pointers out of it by index.
 * It then builds a registration, a configuration and client credentials, opens a connection pinned
 * to a chosen local port, and sends the request on one stream. The native callbacks run on library
 * threads and hand results back to Ask through static wait handles and fields. Because Ask and
 * both callbacks share that static state, only one exchange can be in flight at a time.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace psnpn1117r2_test
{
    // The table of function pointers at the API object is indexed directly; the struct layouts
    // below assume a 64-bit process.
    internal static class psnpn1117r2_quic
    {
        [DllImport("msquic.dll")] private static extern int MsQuicOpenVersion(uint version, out IntPtr api);
        [DllImport("msquic.dll")] private static extern void MsQuicClose(IntPtr api);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate int SetParamFn(IntPtr h, uint param, uint len, void* buf);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate int RegistrationOpenFn(void* config, out IntPtr reg);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void CloseFn(IntPtr h);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate int ConfigurationOpenFn(IntPtr reg, void* alpns, uint alpnCount, void* settings, uint settingsSize, IntPtr ctx, out IntPtr config);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate int LoadCredentialFn(IntPtr config, void* cred);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ConnectionOpenFn(IntPtr reg, IntPtr handler, IntPtr ctx, out IntPtr c);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ConnectionStartFn(IntPtr c, IntPtr config, ushort family, [MarshalAs(UnmanagedType.LPStr)] string server, ushort port);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void ConnectionShutdownFn(IntPtr c, uint flags, ulong code);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int StreamOpenFn(IntPtr c, uint flags, IntPtr handler, IntPtr ctx, out IntPtr s);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int StreamStartFn(IntPtr s, uint flags);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate int StreamSendFn(IntPtr s, void* bufs, uint count, uint flags, IntPtr ctx);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Handler(IntPtr handle, IntPtr context, IntPtr evt);

        /// <summary>
        /// Reads the pointer stored at byte offset index * IntPtr.Size in the table and wraps it as
        /// delegate T; on 64-bit, index 10 is read from offset 80.
        /// </summary>
        private static T Fn<T>(IntPtr api, int index) where T : class
        {
            return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(api, index * IntPtr.Size));
        }
        /// <summary>
        /// Negative status values count as failures, and the message gives the status as eight hex
        /// digits, so -1 becomes 0xffffffff.
        /// </summary>
        private static void Check(int status) { if (status < 0) throw new Exception("0x" + status.ToString("x8")); }

        private const uint QUIC_PARAM_CONN_LOCAL_ADDRESS = 0x05000001;
        private const uint QUIC_PARAM_CONN_SHARE_UDP_BINDING = 0x05000007;
        private const int FLAG_CLIENT = 0x1, FLAG_NO_VALIDATION = 0x4;
        private const ushort AF_INET = 2;

        private const int CONNECTED = 0;
        private const int CONNECTION_SHUTDOWN_COMPLETE = 3;
        private const int RECEIVE = 1;
        private const int SEND_COMPLETE = 2;
        private const int STREAM_SHUTDOWN_COMPLETE = 7;

        /// <summary>
        /// Holding the delegates in static readonly fields keeps them from being collected while
        /// native code still holds the function pointers made from them.
        /// </summary>
        private static readonly Handler connectionHandler = OnConnection;
        private static readonly Handler streamHandler = OnStream;
        /// <summary>
        /// These are assigned in Ask before the connection opens, so the callbacks can close
        /// handles when the library reports shutdown complete.
        /// </summary>
        private static CloseFn connectionClose, streamClose;

        /// <summary>
        /// The callbacks set these events and Ask waits on them.
        /// </summary>
        private static readonly ManualResetEvent connected = new ManualResetEvent(false);
        private static readonly ManualResetEvent answered = new ManualResetEvent(false);
        private static readonly ManualResetEvent closed = new ManualResetEvent(false);
        /// <summary>
        /// Stream bytes gather here across receive events, because a reply can arrive split over
        /// several events.
        /// </summary>
        private static readonly System.IO.MemoryStream received = new System.IO.MemoryStream();
        private static int wanted;
        private static byte[] answer;

        // The connection is given the local port the STUN servers saw, so it leaves from the
        // same public endpoint that was reported.
        public static unsafe byte[] Ask(IPEndPoint to, int localPort, int type, byte[] body)
        {
            IntPtr api;
            // If opening the table fails, Check throws before anything exists that would need
            // closing.
            Check(MsQuicOpenVersion(2, out api));
            var setParam = Fn<SetParamFn>(api, 3);
            var regOpen = Fn<RegistrationOpenFn>(api, 5);
            var regClose = Fn<CloseFn>(api, 6);
            var cfgOpen = Fn<ConfigurationOpenFn>(api, 8);
            var cfgClose = Fn<CloseFn>(api, 9);
            var loadCred = Fn<LoadCredentialFn>(api, 10);
            var connOpen = Fn<ConnectionOpenFn>(api, 15);
            connectionClose = Fn<CloseFn>(api, 16);
            var connShutdown = Fn<ConnectionShutdownFn>(api, 17);
            var connStart = Fn<ConnectionStartFn>(api, 18);
            var streamOpen = Fn<StreamOpenFn>(api, 21);
            streamClose = Fn<CloseFn>(api, 22);
            var streamStart = Fn<StreamStartFn>(api, 23);
            var streamSend = Fn<StreamSendFn>(api, 25);

            // The registration block is two pointer-sized fields: the name string, then a zero
            // field.
            IntPtr regConfig = Marshal.StringToHGlobalAnsi("psnpn1117r2_test");
            IntPtr reg;
            IntPtr* regBuf = stackalloc IntPtr[2];
            regBuf[0] = regConfig;
            regBuf[1] = IntPtr.Zero;
            Check(regOpen(regBuf, out reg));

            // Same ALPN the app uses.
            byte[] alpn = Encoding.ASCII.GetBytes("pronal1");
            IntPtr alpnBuf = Marshal.AllocHGlobal(alpn.Length);
            Marshal.Copy(alpn, 0, alpnBuf, alpn.Length);
            // This 16-byte entry holds the ALPN length as 32 bits at offset 0 and the buffer
            // pointer at offset 8, forming a one-element buffer list.
            byte* buf = stackalloc byte[16];
            ((uint*)buf)[0] = (uint)alpn.Length;
            ((IntPtr*)(buf + 8))[0] = alpnBuf;
            IntPtr cfg;
            // Null settings with size zero are passed, with no configuration context.
            Check(cfgOpen(reg, buf, 1, null, 0, IntPtr.Zero, out cfg));
            // The credential block is zeroed first, so every field except the flags at offset 4 is
            // zero; those flags combine FLAG_CLIENT and FLAG_NO_VALIDATION.
            byte* cred = stackalloc byte[56];
            for (int i = 0; i < 56; i++) cred[i] = 0;
            ((int*)(cred + 4))[0] = FLAG_CLIENT | FLAG_NO_VALIDATION;
            Check(loadCred(cfg, cred));

            IntPtr conn;
            Check(connOpen(reg, Marshal.GetFunctionPointerForDelegate(connectionHandler), IntPtr.Zero, out conn));
            // The expected type is set before any stream opens, so OnStream compares incoming
            // frames against this request's type.
            wanted = type;

            try
            {
                byte one = 1;
                // Both connection parameters are set after the connection opens and before it
                // starts.
                Check(setParam(conn, QUIC_PARAM_CONN_SHARE_UDP_BINDING, 1, &one));

                // This address block is zeroed, with the family at offset 0 and the port
                // big-endian at offsets 2 and 3, leaving the address itself as zeros; for example,
                // port 50000 (0xC350) gives bytes 0xC3 and 0x50.
                byte* local = stackalloc byte[28];
                for (int i = 0; i < 28; i++) local[i] = 0;
                ((ushort*)local)[0] = AF_INET;
                local[2] = (byte)(localPort >> 8);
                local[3] = (byte)localPort;
                Check(setParam(conn, QUIC_PARAM_CONN_LOCAL_ADDRESS, 28, local));

                Check(connStart(conn, cfg, AF_INET, to.Address.ToString(), (ushort)to.Port));
                // A timeout throws, and the finally block still runs shutdown and cleanup.
                if (!connected.WaitOne(10000)) throw new Exception();

                IntPtr stream;
                // The connection handle is passed as the stream context, which is why OnStream
                // receives it as its second argument.
                Check(streamOpen(conn, 0, Marshal.GetFunctionPointerForDelegate(streamHandler), conn, out stream));
                Check(streamStart(stream, 0));

                // The frame is one type byte, a four-byte big-endian body length, then the body;
                // type 15 with a 40-byte body gives 0F 00 00 00 28 followed by the body, 45 bytes
                // in all.
                var framed = new byte[5 + body.Length];
                framed[0] = (byte)type;
                framed[1] = (byte)(body.Length >> 24);
                framed[2] = (byte)(body.Length >> 16);
                framed[3] = (byte)(body.Length >> 8);
                framed[4] = (byte)body.Length;
                Buffer.BlockCopy(body, 0, framed, 5, body.Length);

                // One native block holds both the buffer descriptor and the payload: length at
                // offset 0, a pointer at offset 8 to data+16, and the payload from offset 16. The
                // same block is also the send context, so the SEND_COMPLETE event can free it.
                IntPtr data = Marshal.AllocHGlobal(16 + framed.Length);
                Marshal.WriteInt32(data, 0, framed.Length);
                Marshal.WriteIntPtr(data, 8, data + 16);
                Marshal.Copy(framed, 0, data + 16, framed.Length);
                Check(streamSend(stream, (void*)data, 1, 0, data));

                // If the reply does not arrive within 10 s, the exception leaves through the
                // finally block.
                if (!answered.WaitOne(10000)) throw new Exception();
                return answer;
            }
            finally
            {
                // Shutdown is requested only if the connection has not already closed.
                // Configuration, registration and the API are closed only if shutdown completes
                // within 3 s; otherwise they are left open.
                if (!closed.WaitOne(0)) connShutdown(conn, 0, 0);
                if (closed.WaitOne(3000))
                {
                    cfgClose(cfg);
                    regClose(reg);
                    MsQuicClose(api);
                }
            }
        }

        private static int OnConnection(IntPtr conn, IntPtr ctx, IntPtr evt)
        {
            // The event type is the first 32-bit field of the event.
            switch (Marshal.ReadInt32(evt))
            {
                case CONNECTED: connected.Set(); break;
                // The connection handle is closed inside its own shutdown-complete event, and only
                // then is Ask released through closed.
                case CONNECTION_SHUTDOWN_COMPLETE: connectionClose(conn); closed.Set(); break;
            }
            return 0;
        }

        private static int OnStream(IntPtr stream, IntPtr conn, IntPtr evt)
        {
            switch (Marshal.ReadInt32(evt))
            {
                case RECEIVE:
                    // The buffer count is read at offset 32 and the array pointer at offset 24.
                    // Each array entry is 16 bytes, with the length at 0 and the data pointer at
                    // 8, the same layout used for sending.
                    int count = Marshal.ReadInt32(evt, 32);
                    IntPtr vectors = Marshal.ReadIntPtr(evt, 24);
                    for (int i = 0; i < count; i++)
                    {
                        IntPtr b = vectors + i * 16;
                        var part = new byte[Marshal.ReadInt32(b)];
                        Marshal.Copy(Marshal.ReadIntPtr(b, 8), part, 0, part.Length);
                        received.Write(part, 0, part.Length);
                    }
                    // The whole accumulated buffer is parsed again on every receive. If the header
                    // says 100, the answer is taken only once 105 bytes are buffered; at 60 bytes
                    // the code simply waits for more.
                    var buffered = received.ToArray();
                    if (buffered.Length >= 5)
                    {
                        int length = (buffered[1] << 24) | (buffered[2] << 16) | (buffered[3] << 8) | buffered[4];
                        // The length >= 0 test rejects a header whose top bit would make the int
                        // negative.
                        if (buffered[0] == wanted && length >= 0 && buffered.Length >= 5 + length)
                        {
                            answer = new byte[length];
                            Buffer.BlockCopy(buffered, 5, answer, 0, length);
                            answered.Set();
                        }
                    }
                    break;
                case SEND_COMPLETE:
                    // The pointer at offset 16 is the send context passed to streamSend, which is
                    // the data block allocated in Ask.
                    Marshal.FreeHGlobal(Marshal.ReadIntPtr(evt, 16));
                    break;
                case STREAM_SHUTDOWN_COMPLETE:
                    streamClose(stream);
                    break;
            }
            return 0;
        }
    }
}
