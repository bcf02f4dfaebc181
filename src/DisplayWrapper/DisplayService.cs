/*
 * Defines the contracts for display hosts run behind a manager. IDisplayHostServiceMgr starts
 * hosts, indexes them by string key and closes them. IDisplayHostService mirrors the global
 * DisplayNative calls by name and arguments, and IDisplayHostCallback carries events back. The
 * interfaces pass no delegates, so status events and the outcome of PublishStreamAsync can only
 * come back through the callback methods, each tagged with a name as its first argument.
 */
using JKang.IpcServiceFramework.Client;
using JKang.IpcServiceFramework.Hosting;
using JKang.IpcServiceFramework.Hosting.NamedPipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using System;

namespace DisplayWrapper {
    /// <summary>
    /// OnDisplayStatus has the same argument shape as DisplayNative.DisplayStatusCallback, with
    /// name added in front.
    /// </summary>
    public interface IDisplayHostCallback {
        void OnProcessExit(string name, int exitCode);
        void OnDisplayStatus(string name, int type, string id, string data);
        void OnPublishStreamSuccess(string name, string id);
        void OnPublishStreamError(string name, string id, string errorMessage);
    }

    public interface IDisplayHostService {

        /// <summary>
        /// Takes the struct by value, where the native Configure takes it by ref.
        /// </summary>
        Boolean Configure(DisplayNative.ConfigureParameter parameter);
        Boolean Initialize(string default_vcodecs, string default_acodecs, int ice_server_count, DisplayNative.IceServer[] ice_servers);
        void DeInitialize();
        Boolean ConnectToSingalingServer(string url, string token);
        Boolean DisconnectToSingalingServer();
        Boolean PublishStream(string id);
        /// <summary>
        /// Takes no callbacks, unlike DisplayNative.PublishStreamAsync; in these interfaces only
        /// OnPublishStreamSuccess and OnPublishStreamError carry a publish outcome.
        /// </summary>
        void PublishStreamAsync(string id);
        Boolean UnpublishStream(string id);
        Boolean UnpublishAllStream();
        Boolean AddAllowedRemoteId(string id);
        Boolean RemoveAllowedRemoteId(string id);
        Boolean SendData(string id, string message);
        Boolean EnableVideo(bool enable);
        Boolean EnableAudio(bool enable);
        Boolean EnableSpout(bool enable);
        void SetupVideoRenderer(string window_name, IntPtr hwnd, string video_presenter_type);
        void CloseVideoRenderer();
        void NotifyRemoteUnpublishStream();
        void SetWebrtcLoggingConfig(int severity, string dir, int max_log_size);
        Boolean CheckH264HardwareDecoderSupport();
        void SetDefaultFullscreenMode(bool fullscreen);
        bool ToggleFullscreen();
        void Shutdown();
    }

    public interface IDisplayHostServiceMgr {
        void SetShowConsole(Boolean show);
        Boolean GetShowConsole();
        void SetDisplayHostExePath(string path);
        string GetDisplayHostExePath();
        /// <summary>
        /// The overloads differ in whether oop is given and whether the new host's key comes back
        /// through out; that key is what GetDisplayHostService and CloseDisplayHostService(string,
        /// bool) look up.
        /// </summary>
        IDisplayHostService StartDisplayHostService(IDisplayHostCallback callback);
        IDisplayHostService StartDisplayHostService(IDisplayHostCallback callback, bool oop);
        IDisplayHostService StartDisplayHostService(IDisplayHostCallback callback, bool oop, out string key);
        IDisplayHostService GetDisplayHostService(string key);
        /// <summary>
        /// Reverse lookup from a host to its key; the Boolean result goes with the out key, so a
        /// host with no key can be reported.
        /// </summary>
        Boolean GetDisplayHostServiceKey(IDisplayHostService host, out string key);
        System.Collections.Generic.IList<string> GetDisplayHostServiceKeys();
        System.Collections.Generic.IList<IDisplayHostService> GetDisplayHostServices();
        void CloseDisplayHostService(string key, Boolean shutdown);
        void CloseDisplayHostService(IDisplayHostService host, Boolean shutdown);
    }
}
