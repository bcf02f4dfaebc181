/*
 * Runs one display peer-to-peer client behind IDisplayHostService, either in a child DisplayHost
 * process reached over named pipes or inside this process through DisplayNative and a native
 * handle. Startup picks the mode, and each public call then branches on OutOfProcessMode.
 * Out-of-process calls are forwarded synchronously through the IPC client; in-process calls pass
 * _inproc_p2pclient_handle to the matching native function. Events reach the IDisplayHostCallback
 * in two ways: from the child through a named-pipe host this object runs, or from native callbacks
 * through the InProc* methods, each tagged with Name. In out-of-process mode a one-second timer
 * watches the child and reports when it exits.
 */
using JKang.IpcServiceFramework.Client;
using JKang.IpcServiceFramework.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Diagnostics;
using System.Timers;

namespace DisplayWrapper
{
    public class DisplayHostService : IDisplayHostService
    {
        /// <summary>
        /// Name is also the child's pipe name and its second command-line argument, and it is
        /// passed to each callback so the receiver can tell instances apart.
        /// </summary>
        public string Name { get; set; } = "";
        /// <summary>
        /// Set by LaunchDisplayHost and cleared by the timer handler once the child has exited; it
        /// stays null in in-process mode.
        /// </summary>
        public Process HostProcess { get; set; } = null;
        public string DisplayHostExePath { get; set; } = "DisplayHost.exe";
        /// <summary>
        /// Defaults to true until Startup sets it, so public calls made before Startup take the IPC
        /// branch.
        /// </summary>
        public bool OutOfProcessMode { get; private set; } = true;

        private IIpcClient<IDisplayHostService> _client = null;
        private IHost _callbackAdapter = null;
        /// <summary>
        /// Receives events in both modes; in out-of-process mode the same object is also registered
        /// as the singleton served on the callback pipe.
        /// </summary>
        private IDisplayHostCallback _callback = null;
        /// <summary>
        /// Pipe name the child connects back to, derived as Name plus "_callback", so "abc" gives
        /// "abc_callback".
        /// </summary>
        private string _nameCallback = "";
        /// <summary>
        /// Makes Startup return early once it has succeeded; Shutdown clears it.
        /// </summary>
        private bool _isStarted = false;
        private System.Timers.Timer _timer = null;
        private bool _showConsole = false;

        // For In proc mode
        private IntPtr _inproc_p2pclient_handle = IntPtr.Zero;
        /// <summary>
        /// The delegate instances are created once and held in these fields, so the objects handed
        /// to DisplayNative stay referenced by this instance rather than only by a temporary.
        /// </summary>
        private DisplayNative.DisplayStatusCallback _inproc_display_status_callback = null;
        private DisplayNative.SuccessCallback _inproc_publish_success_callback = null;
        private DisplayNative.ErrorCallback _inproc_publish_error_callback = null;

        public DisplayHostService(IDisplayHostCallback callback, string name, bool showConsole)
        {
            Name = name;
            _nameCallback = Name + "_callback";
            _callback = callback;
            _showConsole = showConsole;
        }

        /// <summary>
        /// Allocates the native client and returns false, without creating delegates, if the
        /// allocation gives a null handle. The null checks let the existing delegates be reused if
        /// Startup runs again after Shutdown.
        /// </summary>
        private bool InitializeInprocResource()
        {
            _inproc_p2pclient_handle = DisplayNative.P2PClient_Alloc();
            if (_inproc_p2pclient_handle == IntPtr.Zero) return false;

            if (_inproc_display_status_callback == null)
                _inproc_display_status_callback = new DisplayNative.DisplayStatusCallback(InProcDisplayStatusCallback);

            if (_inproc_publish_success_callback == null)
                _inproc_publish_success_callback = new DisplayNative.SuccessCallback(InProcPublishStreamSuccessCallback);

            if (_inproc_publish_error_callback == null)
                _inproc_publish_error_callback = new DisplayNative.ErrorCallback(InProcPublishStreamErrorCallback);

            return true;
        }

        /// <summary>
        /// Hosts IDisplayHostCallback on the pipe _nameCallback and serves the caller's _callback
        /// object, so calls the child makes on that pipe reach it. Startup starts this before
        /// launching the child, so the endpoint is already listening when the child starts.
        /// </summary>
        private void StartCallbackAdapter()
        {
            _callbackAdapter = new HostBuilder()
                .ConfigureServices((context, services) =>
                {
                    services.AddSingleton(_callback);
                })
                .ConfigureIpcHost(builder =>
                {
                    builder.AddNamedPipeEndpoint<IDisplayHostCallback>(name: _nameCallback);  
                })
                .Build();

            _callbackAdapter.Start();
        }

        /// <summary>
        /// Stops synchronously by blocking on StopAsync, then disposes. The null-conditional calls
        /// make this a no-op when no adapter is running.
        /// </summary>
        private void StopCallbackAdapter()
        {
            _callbackAdapter?.StopAsync().GetAwaiter().GetResult();
            _callbackAdapter?.Dispose();
            _callbackAdapter = null;
        }

        private bool LaunchDisplayHost()
        {
            // The variable is set in this process's environment before Process.Start, so the child
            // inherits it through the default start info; it is never cleared here.
            if (_showConsole)
                Environment.SetEnvironmentVariable("DisplayHostShowConsole", "0");
            try
            {
                int parentPid = Process.GetCurrentProcess().Id;
                // The child receives this process's id and Name as its two arguments, for example
                // "4242 abc".
                ProcessStartInfo startInfo = new ProcessStartInfo(DisplayHostExePath, string.Format("{0} {1}", parentPid, Name));
                HostProcess = Process.Start(startInfo);
                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a named-pipe client whose pipe name equals Name, the same name the child got on
        /// its command line. Any exception while building it becomes false.
        /// </summary>
        private bool InitHostClient()
        {
            try
            {
                var services = new ServiceCollection();
                services.AddNamedPipeIpcClient<IDisplayHostService>(name: Name, pipeName: Name);
                var provider = services.BuildServiceProvider();
                var factory = provider.GetRequiredService<IIpcClientFactory<IDisplayHostService>>();
                _client = factory.CreateClient(Name);
                if (_client == null) return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private void StartMonitorTimer()
        {
            // The timer is created once and only re-enabled on later starts, so the Elapsed
            // handler is attached a single time.
            if (_timer == null)
            {
                _timer = new System.Timers.Timer(1000);
                _timer.Elapsed += Timer_OnTimedEvent;
                _timer.AutoReset = true;
            }
            _timer.Enabled = true;
        }

        private void StopMonitorTimer()
        {
            if (_timer != null) _timer.Enabled = false;
        }

        /// <summary>
        /// Runs on a thread-pool thread each second. WaitForExit(10) waits at most 10 ms, so a
        /// running child costs only that short wait per tick. After the child exits, the timer is
        /// stopped before reporting so the exit is reported once; then the process object is
        /// disposed and cleared.
        /// </summary>
        private void Timer_OnTimedEvent(System.Object sender, ElapsedEventArgs e)
        {
            if (HostProcess == null || !HostProcess.WaitForExit(10)) return;
            StopMonitorTimer();
            _callback?.OnProcessExit(Name, HostProcess.ExitCode);
            HostProcess.Dispose();
            HostProcess = null;
        }


        /// <summary>
        /// Returns true at once if already started, without changing the mode. Out-of-process setup
        /// runs in order: callback pipe, child launch, IPC client, monitor timer. Each failure
        /// undoes the earlier steps and returns false, leaving _isStarted false.
        /// </summary>
        public bool Startup(bool oop)
        {
            if (_isStarted) return true;

            OutOfProcessMode = oop;

            if (OutOfProcessMode)
            {
                StartCallbackAdapter();
                if (false == LaunchDisplayHost())
                {
                    StopCallbackAdapter();
                    return false;
                }
                if (false == InitHostClient())
                {
                    // The child is already running at this point, so it is killed rather than left
                    // without a client.
                    HostProcess?.Kill();
                    StopCallbackAdapter();
                    return false;
                }
                StartMonitorTimer();
            }
            else
            {
                if (InitializeInprocResource() == false) return false;
            }

            _isStarted = true;
            return true;
        }

        /// <summary>
        /// In out-of-process mode the monitor is stopped first, so the child's exit after the
        /// remote Shutdown is not reported through OnProcessExit. The remote Shutdown is then
        /// awaited and the callback pipe closed. In-process mode only clears the started flag;
        /// DeInitialize releases the native handle.
        /// </summary>
        public void Shutdown()
        {
            if (OutOfProcessMode)
            {
                StopMonitorTimer();
                _client?.InvokeAsync(x => x.Shutdown()).GetAwaiter().GetResult();
                StopCallbackAdapter();
            }
            _isStarted = false;
        }

        /// <summary>
        /// In this and each forwarding method below, the IPC branch blocks until the child answers
        /// and uses _client, which is set only after an out-of-process Startup succeeds. The
        /// in-process branch uses the handle from InitializeInprocResource.
        /// </summary>
        public bool AddAllowedRemoteId(string id)
        {
            if (OutOfProcessMode)
                return _client.InvokeAsync(x => x.AddAllowedRemoteId(id)).GetAwaiter().GetResult();
            return DisplayNative.P2PClient_AddAllowedRemoteId(_inproc_p2pclient_handle, id);
        }

        public bool CheckH264HardwareDecoderSupport()
        {
            if (OutOfProcessMode)
                return _client.InvokeAsync(x => x.CheckH264HardwareDecoderSupport()).GetAwaiter().GetResult();
            return DisplayNative.P2PClient_CheckH264HardwareDecoderSupport(_inproc_p2pclient_handle);
        }

        public void CloseVideoRenderer()
        {
            if (OutOfProcessMode)
                _client.InvokeAsync(x => x.CloseVideoRenderer()).GetAwaiter().GetResult();
            else
                DisplayNative.P2PClient_CloseVideoRenderer(_inproc_p2pclient_handle);
        }

        public bool Configure(DisplayNative.ConfigureParameter parameter)
        {
            if (OutOfProcessMode)
                return _client.InvokeAsync(x=>x.Configure(parameter)).GetAwaiter().GetResult();
            return DisplayNative.P2PClient_Configure(_inproc_p2pclient_handle, ref parameter);
        }

        public bool ConnectToSingalingServer(string url,string token)
        {
            if (OutOfProcessMode)
                return _client.InvokeAsync(x => x.ConnectToSingalingServer(url, token)).GetAwaiter().GetResult();
            return DisplayNative.P2PClient_ConnectToSingalingServer(_inproc_p2pclient_handle,url,token);
        }

        public void DeInitialize()
        {
            if (OutOfProcessMode)
            {
                _client.InvokeAsync(x => x.DeInitialize()).GetAwaiter().GetResult();
            }
            else
            {
                // The handle is reset to zero after freeing, so later in-process calls pass
                // IntPtr.Zero rather than the freed pointer.
                DisplayNative.P2PClient_Free(_inproc_p2pclient_handle);
                _inproc_p2pclient_handle = IntPtr.Zero;
            }
        }

        public bool DisconnectToSingalingServer()
        {
            if (OutOfProcessMode)
                return _client.InvokeAsync(x => x.DisconnectToSingalingServer()).GetAwaiter().GetResult();
            return DisplayNative.P2PClient_DisconnectToSingalingServer(_inproc_p2pclient_handle);
        }

        public bool EnableAudio(bool enable)
        {
            if (OutOfProcessMode)
                return _client.InvokeAsync(x => x.EnableAudio(enable)).GetAwaiter().GetResult();
            return DisplayNative.P2PClient_EnableAudio(_inproc_p2pclient_handle, enable);
        }

        public bool EnableSpout(bool enable)
        {
            if (OutOfProcessMode)
                return _client.InvokeAsync(x => x.EnableSpout(enable)).GetAwaiter().GetResult();
            return DisplayNative.P2PClient_EnableSpout(_inproc_p2pclient_handle, enable);
        }

        public bool EnableVideo(bool enable)
        {
            if (OutOfProcessMode)
                return _client.InvokeAsync(x => x.EnableVideo(enable)).GetAwaiter().GetResult();
            return DisplayNative.P2PClient_EnableVideo(_inproc_p2pclient_handle, enable);

        }

        /// <summary>
        /// In process, the display status callback is registered only after native initialization
        /// succeeds; on failure false is returned and no callback is set.
        /// </summary>
        public bool Initialize(string default_vcodecs, string default_acodecs, int ice_server_count, DisplayNative.IceServer[] ice_servers)
        {
            if (OutOfProcessMode)
                return _client.InvokeAsync(x => x.Initialize(default_vcodecs, default_acodecs, ice_server_count, ice_servers)).GetAwaiter().GetResult();

            var r = DisplayNative.P2PClient_Initialize(_inproc_p2pclient_handle, default_vcodecs, default_acodecs, ice_server_count, ice_servers);
            if (r) DisplayNative.P2PClient_SetDisplayStatusCallback(_inproc_p2pclient_handle, _inproc_display_status_callback);
            return r;
        }

        public void NotifyRemoteUnpublishStream()
        {
            if (OutOfProcessMode)
                _client.InvokeAsync(x => x.NotifyRemoteUnpublishStream()).GetAwaiter().GetResult();
            else
                DisplayNative.P2PClient_NotifyRemoteUnpublishStream(_inproc_p2pclient_handle);
        }

        public bool PublishStream(string id)
        {
            if (OutOfProcessMode)
                return _client.InvokeAsync(x => x.PublishStream(id)).GetAwaiter().GetResult();
            return DisplayNative.P2PClient_PublishStream(_inproc_p2pclient_handle, id);
        }

        /// <summary>
        /// In process, the outcome arrives later through InProcPublishStreamSuccessCallback or
        /// InProcPublishStreamErrorCallback, which forward it to _callback. Out of process, the IPC
        /// call still blocks until the child returns.
        /// </summary>
        public void PublishStreamAsync(string id)
        {
            if (OutOfProcessMode)
                _client.InvokeAsync(x => x.PublishStreamAsync(id)).GetAwaiter().GetResult();
            else
                DisplayNative.P2PClient_PublishStreamAsync(_inproc_p2pclient_handle, id, _inproc_publish_success_callback, _inproc_publish_error_callback);
        }

        public bool RemoveAllowedRemoteId(string id)
        {
            if (OutOfProcessMode)
                return _client.InvokeAsync(x => x.RemoveAllowedRemoteId(id)).GetAwaiter().GetResult();
            return DisplayNative.P2PClient_RemoveAllowedRemoteId(_inproc_p2pclient_handle, id); 
        }

        public bool SendData(string id, string message)
        {
            if (OutOfProcessMode)
                return _client.InvokeAsync(x => x.SendData(id, message)).GetAwaiter().GetResult();
            return DisplayNative.P2PClient_SendData(_inproc_p2pclient_handle, id, message);
        }

        public void SetDefaultFullscreenMode(bool fullscreen)
        {
            if (OutOfProcessMode)
                _client.InvokeAsync(x => x.SetDefaultFullscreenMode(fullscreen)).GetAwaiter().GetResult();
            else
                DisplayNative.P2PClient_SetDefaultFullscreenMode(_inproc_p2pclient_handle,fullscreen);
        }

        public void SetupVideoRenderer(string window_name, IntPtr hwnd, string video_presenter_type)
        {
            if (OutOfProcessMode)
                _client.InvokeAsync(x => x.SetupVideoRenderer(window_name, hwnd, video_presenter_type)).GetAwaiter().GetResult();
            else
                DisplayNative.P2PClient_SetupVideoRenderer(_inproc_p2pclient_handle,window_name, hwnd, video_presenter_type);
        }

        public void SetWebrtcLoggingConfig(int severity, string dir, int max_log_size)
        {
            if (OutOfProcessMode)
                _client.InvokeAsync(x => x.SetWebrtcLoggingConfig(severity, dir, max_log_size)).GetAwaiter().GetResult();
            else
                DisplayNative.P2PClient_SetWebrtcLoggingConfig(_inproc_p2pclient_handle,severity, dir, max_log_size);
        }

        public bool ToggleFullscreen()
        {
            if (OutOfProcessMode)
                return _client.InvokeAsync(x => x.ToggleFullscreen()).GetAwaiter().GetResult();
            return DisplayNative.P2PClient_ToggleFullscreen(_inproc_p2pclient_handle);
        }

        public bool UnpublishAllStream()
        {
            if (OutOfProcessMode)
                return _client.InvokeAsync(x => x.UnpublishAllStream()).GetAwaiter().GetResult();
            return DisplayNative.P2PClient_UnpublishAllStream(_inproc_p2pclient_handle);
        }

        public bool UnpublishStream(string id)
        {
            if (OutOfProcessMode)
                return _client.InvokeAsync(x => x.UnpublishStream(id)).GetAwaiter().GetResult();
            return DisplayNative.P2PClient_UnpublishStream(_inproc_p2pclient_handle,id);
        }

        /// <summary>
        /// These guards drop native events once the object runs in out-of-process mode, where
        /// events come from the child instead.
        /// </summary>
        private void InProcDisplayStatusCallback(int type, string id, string data)
        {
            if (OutOfProcessMode) return;
            _callback.OnDisplayStatus(Name, type, id, data);
        }

        private void InProcPublishStreamSuccessCallback(string id)
        {
            if (OutOfProcessMode) return;
            _callback.OnPublishStreamSuccess(Name, id);
        }

        private void InProcPublishStreamErrorCallback(string id, string errorMessage)
        {
            if (OutOfProcessMode) return;
            _callback.OnPublishStreamError(Name, id, errorMessage);
        }
    }
}
