/*
 * Declares the managed side of the native display.dll interface as static members of
 * DisplayNative: constants, packed structs, callback delegate types and P/Invoke entry points. The
 * entry points fall into four groups. The first acts on one implicit global instance. P2PClient_
 * calls act on a handle from P2PClient_Alloc until it goes to P2PClient_Free. Spout_ calls act on
 * a handle from Spout_Alloc that Spout_Free releases. The last group holds window helpers. Each
 * global call except DeInitialize has a P2PClient_ twin that takes the handle first and then the
 * same arguments. Every import marshals strings as ANSI and records the native last error.
 */
using System;
using System.Runtime.InteropServices;

namespace DisplayWrapper {
    public class DisplayNative {

        // WebRTC Log Level
        public const int WEBRTC_LOGGING_SERVERITY_SENSITIVE = 1;
        /// <summary>
        /// Severity codes run from 1 to 6 in rising order and are plain ints for the severity
        /// argument of SetWebrtcLoggingConfig and P2PClient_SetWebrtcLoggingConfig; nothing on the
        /// managed side checks the range.
        /// </summary>
        public const int WEBRTC_LOGGING_SERVERITY_VERBOSE = 2;
        public const int WEBRTC_LOGGING_SERVERITY_INFO = 3;
        public const int WEBRTC_LOGGING_SERVERITY_WARNING = 4;
        public const int WEBRTC_LOGGING_SERVERITY_ERROR = 5;
        public const int WEBRTC_LOGGING_SERVERITY_NONE = 6;

        // For Display Host Callback
        public const int DISPLAY_STATUS_CALLBACK_TYPE_MESSAGE_RECEIVED = 0;
        /// <summary>
        /// Values of the int type argument of DisplayStatusCallback, numbered from 0 upward, so a
        /// zero type means MESSAGE_RECEIVED.
        /// </summary>
        public const int DISPLAY_STATUS_CALLBACK_TYPE_SERVER_DISCONNECTED = 1;
        public const int DISPLAY_STATUS_CALLBACK_TYPE_STREAMADDED = 2;
        public const int DISPLAY_STATUS_CALLBACK_TYPE_STREAMREMOVEED = 3;
        public const int DISPLAY_STATUS_CALLBACK_TYPE_VIDEORENDERER_CLOSED = 4;
        public const int DISPLAY_STATUS_CALLBACK_TYPE_STREAMSTOPPED = 5;
        public const int DISPLAY_STATUS_CALLBACK_TYPE_FIRSTVIDEOFRAME = 6;
        public const int DISPLAY_STATUS_CALLBACK_TYPE_GETSTATS = 7;

        /// <summary>
        /// Lowercase presenter names for the presenter string parameters of SetupVideoRenderer,
        /// P2PClient_SetupVideoRenderer and CreateTestWindow; the wrapper never checks the text, so
        /// any other string reaches the native side as is.
        /// </summary>
        public const string VIDEO_PRESENTER_TYPE_NONE = "none";
        public const string VIDEO_PRESENTER_TYPE_OPENGL2 = "opengl2";
        public const string VIDEO_PRESENTER_TYPE_D3D9 = "d3d9";
        public const string VIDEO_PRESENTER_TYPE_D3D11 = "d3d11";

        /// <summary>
        /// Compositor names for SetupVideoCompositor, P2PClient_SetupVideoCompositor and the
        /// compositor_type of CreateTestWindow, passed through the same way.
        /// </summary>
        public const string VIDEO_COMPOSITOR_TYPE_DWM = "dwm";
        public const string VIDEO_COMPOSITOR_TYPE_DCOMP = "dcomp";

        /// <summary>
        /// Pack = 1 lays the fields out with no padding: three string pointers and then two 4-byte
        /// ints, so the native struct must use the same order and packing. Each LPStr field becomes
        /// a pointer to an ANSI copy of the string, and a null string becomes a null pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ConfigureParameter {
            [MarshalAs(UnmanagedType.LPStr)]
            public string role;
            [MarshalAs(UnmanagedType.LPStr)]
            public string monitor;
            [MarshalAs(UnmanagedType.LPStr)]
            public string monitor_from_window;

            /// <summary>
            /// Declared as int rather than bool, so these cross as plain 4-byte integers with no
            /// bool conversion.
            /// </summary>
            public int use_ffmpeg_decode;
            public int report_conn_stats;
        };

        /// <summary>
        /// Initialize receives an array of these; with Pack = 1 each element is exactly three
        /// pointers wide, and the native side steps through the array at that stride.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IceServer {
            [MarshalAs(UnmanagedType.LPStr)]
            public string url;
            [MarshalAs(UnmanagedType.LPStr)]
            public string account;
            [MarshalAs(UnmanagedType.LPStr)]
            public string password;
        }

        /// <summary>
        /// GetVideoRendererMode and P2PClient_GetVideoRendererMode fill this through an out
        /// parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VideoMode
        {
            public int X;
            public int Y;
            /// <summary>
            /// Position is signed while size is unsigned, so a window can sit at negative
            /// coordinates but cannot have a negative width or height.
            /// </summary>
            public uint width;
            public uint height;
            /// <summary>
            /// A bool field marshals by default as a 4-byte Win32 BOOL, so with Pack = 1 the struct
            /// is 20 bytes: four 4-byte numbers and then the 4-byte flag.
            /// </summary>
            public Boolean fullscreen;
        }

        /// <summary>
        /// Callbacks use stdcall. When a delegate is passed as a FunctionPtr, native code gets a
        /// thunk that works only while the delegate object is alive. The caller must keep a
        /// reference for as long as native code may call it, or the garbage collector can reclaim
        /// it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate void SuccessCallback([MarshalAs(UnmanagedType.LPStr)] string id);

        /// <summary>
        /// error_msg has no MarshalAs of its own, but CharSet.Ansi on the delegate makes it arrive
        /// as an ANSI string like id.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate void ErrorCallback([MarshalAs(UnmanagedType.LPStr)] string id, string error_msg);

        /// <summary>
        /// Single sink for status events: type takes the values of the
        /// DISPLAY_STATUS_CALLBACK_TYPE_ constants, and id and data come in as ANSI strings
        /// converted to managed strings for the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate void DisplayStatusCallback(int type, [MarshalAs(UnmanagedType.LPStr)] string id, [MarshalAs(UnmanagedType.LPStr)] string data);

        /// <summary>
        /// Every import below shares these settings: strings go out as ANSI, bool parameters and
        /// results marshal as 4-byte Win32 BOOLs, and SetLastError = true makes the runtime save
        /// the native error code right after the call so Marshal.GetLastWin32Error can read it.
        /// Here ref passes the struct by pointer, marshalled in and back out.
        /// </summary>
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Configure(ref ConfigureParameter parameter);
        /// <summary>
        /// ice_server_count travels apart from the array because the array arrives as a bare
        /// pointer to its first packed IceServer with no length; keep the count equal to
        /// ice_servers.Length.
        /// </summary>
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Initialize(string default_vcodecs, string default_acodecs, int ice_server_count, IceServer[] ice_servers);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void DeInitialize();
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool ConnectToSingalingServer(string url, string token);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool DisconnectToSingalingServer();
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool PublishStream(string id);
        /// <summary>
        /// Unlike PublishStream there is no return value; the outcome comes later through
        /// on_success or on_error with the stream id, so both delegates must stay referenced while
        /// either may still be called.
        /// </summary>
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void PublishStreamAsync(string id, [MarshalAs(UnmanagedType.FunctionPtr)]SuccessCallback on_success, [MarshalAs(UnmanagedType.FunctionPtr)]ErrorCallback on_error);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool UnpublishStream(string id);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool UnpublishAllStream();
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool AddAllowedRemoteId(string id);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool RemoveAllowedRemoteId(string id);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool SendData(string id, string message);
        /// <summary>
        /// Follows the same pattern as PublishStreamAsync: the result of sending data to id arrives
        /// through the two delegates, which must outlive the call.
        /// </summary>
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void SendDataAsync(string id, string data, [MarshalAs(UnmanagedType.FunctionPtr)]SuccessCallback on_success, [MarshalAs(UnmanagedType.FunctionPtr)]ErrorCallback on_error);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool EnableVideo(bool enable);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool EnableAudio(bool enable);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool EnableSpout(bool enable);
        /// <summary>
        /// Registers one delegate for later status events; keep it referenced for as long as it
        /// stays registered, by the same lifetime rule as the other callbacks.
        /// </summary>
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void SetDisplayStatusCallback([MarshalAs(UnmanagedType.FunctionPtr)]DisplayStatusCallback callback);
        /// <summary>
        /// hwnd crosses as a raw pointer-sized window handle, and video_presenter_type takes one of
        /// the VIDEO_PRESENTER_TYPE_ strings.
        /// </summary>
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void SetupVideoRenderer(string window_name, IntPtr hwnd, string video_presenter_type);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void SetupVideoCompositor(string video_compositor_type);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void CloseVideoRenderer();
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void NotifyRemoteUnpublishStream();
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void SetWebrtcLoggingConfig(int severity, string dir, int max_log_size);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool CheckH264HardwareDecoderSupport();
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void SetDefaultFullscreenMode(bool fullscreen);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool ToggleFullscreen();
        /// <summary>
        /// The bool result reports success, and the VideoMode is copied back from native memory
        /// into the out argument after the call.
        /// </summary>
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool GetVideoRendererMode(out VideoMode video_mode);

        /// <summary>
        /// Opaque handle for one client instance, passed as h to every P2PClient_ call. Release it
        /// once with P2PClient_Free, since nothing on the managed side tracks or frees it.
        /// </summary>
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr P2PClient_Alloc();
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void P2PClient_Free(IntPtr h);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool P2PClient_Configure(IntPtr h, ref ConfigureParameter parameter);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool P2PClient_Initialize(IntPtr h, string default_vcodecs, string default_acodecs, int ice_server_count, IceServer[] ice_servers);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool P2PClient_ConnectToSingalingServer(IntPtr h, string url, string token);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool P2PClient_DisconnectToSingalingServer(IntPtr h);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool P2PClient_PublishStream(IntPtr h, string id);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void P2PClient_PublishStreamAsync(IntPtr h, string id, [MarshalAs(UnmanagedType.FunctionPtr)]SuccessCallback on_success, [MarshalAs(UnmanagedType.FunctionPtr)]ErrorCallback on_error);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool P2PClient_UnpublishStream(IntPtr h, string id);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool P2PClient_UnpublishAllStream(IntPtr h);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool P2PClient_AddAllowedRemoteId(IntPtr h, string id);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool P2PClient_RemoveAllowedRemoteId(IntPtr h, string id);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool P2PClient_SendData(IntPtr h, string id, string message);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void P2PClient_SendDataAsync(IntPtr h, string id, string data, [MarshalAs(UnmanagedType.FunctionPtr)]SuccessCallback on_success, [MarshalAs(UnmanagedType.FunctionPtr)]ErrorCallback on_error);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool P2PClient_EnableVideo(IntPtr h, bool enable);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool P2PClient_EnableAudio(IntPtr h, bool enable);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool P2PClient_EnableSpout(IntPtr h, bool enable);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void P2PClient_SetDisplayStatusCallback(IntPtr h, [MarshalAs(UnmanagedType.FunctionPtr)]DisplayStatusCallback callback);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void P2PClient_SetupVideoRenderer(IntPtr h, string window_name, IntPtr hwnd, string video_presenter_type);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void P2PClient_SetupVideoCompositor(IntPtr h, string video_compositor_type);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void P2PClient_CloseVideoRenderer(IntPtr h);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void P2PClient_NotifyRemoteUnpublishStream(IntPtr h);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void P2PClient_SetWebrtcLoggingConfig(IntPtr h, int severity, string dir, int max_log_size);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool P2PClient_CheckH264HardwareDecoderSupport(IntPtr h);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void P2PClient_SetDefaultFullscreenMode(IntPtr h, bool fullscreen);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool P2PClient_ToggleFullscreen(IntPtr h);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool P2PClient_GetVideoRendererMode(IntPtr h, out VideoMode video_mode);

        /// <summary>
        /// Receiver handle used by SpoutImage, which treats IntPtr.Zero as a failed allocation and
        /// clears its copy after Spout_Free.
        /// </summary>
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr Spout_Alloc();
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void Spout_Free(IntPtr h);
        /// <summary>
        /// pixels is a caller-owned buffer passed as a raw pointer, so the runtime neither copies
        /// it nor checks its length. SpoutImage calls this once with a null buffer and zero size to
        /// poll, then with a buffer of width × height × 3 bytes.
        /// </summary>
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Spout_ReceiveImage(IntPtr h, IntPtr pixels, uint width, uint height, bool bRGB, bool bInvert);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Spout_ReceiveTexture(IntPtr h, out IntPtr texture);
        /// <summary>
        /// SpoutImage reads the sender width and height only when this returns true after a
        /// successful poll.
        /// </summary>
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Spout_IsUpdated(IntPtr h);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void Spout_HoldFps(IntPtr h, int fps);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Spout_IsConnected(IntPtr h);
        /// <summary>
        /// Returned as IntPtr rather than string, so the marshaller neither converts nor frees the
        /// native text; read it with Marshal.PtrToStringAnsi.
        /// </summary>
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr Spout_GetSenderName(IntPtr h);
        /// <summary>
        /// Sender sizes come back as int, while Spout_ReceiveImage takes uint, so SpoutImage casts
        /// them.
        /// </summary>
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int Spout_GetSenderWidth(IntPtr h);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int Spout_GetSenderHeight(IntPtr h);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int Spout_GetSenderFormat(IntPtr h);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void Spout_SetReceiverName(IntPtr h, string senderName);

        /// <summary>
        /// Window helpers that take no client handle; CreateTestWindow takes the same presenter and
        /// compositor strings as the renderer setup calls.
        /// </summary>
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool ActivateWindow(IntPtr hwnd);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool CreateTestWindow(int x, int y, int width, int height, string presenter_type, string compositor_type);
        [DllImport("display.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool CloseTestWindow();
    }
}
