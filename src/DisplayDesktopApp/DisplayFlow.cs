/*
 * The receiver's flow behind MainWindow. Start runs a DisplayHost out of process, sets it up as a
 * receiver rendering into the window and connects it to the signaling server with the device id.
 * The server's message gives the display code; a sender that sends the current one-time password
 * is allowed and answered "accepted", any other password "rejected". The password is six random
 * digits, renewed when its countdown runs out. A lost server is retried every few seconds, and a
 * host process that ends is replaced. As the host service's IDisplayHostCallback, the flow raises
 * its events on the host's threads.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using DisplayWrapper;
using Newtonsoft.Json.Linq;

namespace DisplayDesktopApp
{
    public class DisplayFlow : IDisplayHostCallback
    {
        /// <summary>
        /// One countdown tick. It is also the amount taken off the remaining OTP time at each tick.
        /// </summary>
        private const int CountdownTickMs = 1000;
        private const int RetryIntervalMs = 3000;
        /// <summary>
        /// Time an accepted sender has for its stream to arrive before its permission is withdrawn.
        /// </summary>
        private const int StreamAddedTimeoutMs = 15000;
        /// <summary>
        /// The id on messages from the signaling server itself. Any other id is treated as a
        /// sender.
        /// </summary>
        private const string ServerId = "server";

        public event Action<string> OnError;
        public event Action OnErrorResume;
        public event Action<int> OnOTPCountDownTick;
        public event Action<string, bool> OnDisplayCode;
        public event Action<string> OnUpdateOTP;
        public event Action<string> OnStreamAdded;
        public event Action OnStreamRemoved;
        public event Action OnStreamAddedTimeout;
        public event Action OnRenderWindowClosed;
        public event Action OnSetRemoteIdFinished;
        public event Action OnDisplayHostCrash;

        public string DisplayCode { get; private set; }
        public string StreamerVersion { get; set; } = "";

        private readonly DisplayHostServiceMgr _hostServiceMgr = new DisplayHostServiceMgr();
        private readonly object _lock = new object();
        private readonly Timer _countdownTimer;
        private readonly Timer _retryTimer;
        private readonly Timer _streamAddedTimer;
        private IDisplayHostService _hostService;
        /// <summary>
        /// Names the current host. Callbacks that carry any other name come from a replaced host
        /// and are ignored.
        /// </summary>
        private string _hostKey;
        private string _deviceId;
        private int _otpLifetimeMs;
        /// <summary>
        /// Milliseconds left for the current OTP. CountdownTick lowers it, and every new OTP resets
        /// it to the full lifetime.
        /// </summary>
        private int _otpLeftMs;
        private string _otp;
        /// <summary>
        /// Kept so that a replacement host renders into the same window.
        /// </summary>
        private IntPtr _hwnd;
        /// <summary>
        /// Run at most once: the first server message takes it with Interlocked.Exchange, so a
        /// reconnect or a replaced host does not call it again.
        /// </summary>
        private Action _onReady;
        /// <summary>
        /// Set by Fail and cleared by the next successful connect, which raises OnErrorResume once.
        /// </summary>
        private bool _hasError;
        private bool _stopped;
        /// <summary>
        /// The last accepted sender, withdrawn if its stream is late. A later acceptance overwrites
        /// it.
        /// </summary>
        private string _pendingRemoteId;

        /// <summary>
        /// A Timer built without a due time never fires until Change arms it, so all three timers
        /// stay idle here.
        /// </summary>
        public DisplayFlow()
        {
            _countdownTimer = new Timer(_ => CountdownTick());
            _retryTimer = new Timer(_ => Connect());
            _streamAddedTimer = new Timer(_ => StreamAddedTimeout());
        }

        /// <summary>
        /// Must run before Start: Connect needs _deviceId, and the countdown needs _otpLifetimeMs.
        /// </summary>
        public void Setup(string deviceId, int otpLifetimeMs)
        {
            _deviceId = deviceId;
            _otpLifetimeMs = otpLifetimeMs;
            // Makes the first OTP right away, so GetOTP and sender checks have a value before any
            // countdown.
            ForceRefreshOTP();
        }

        /// <summary>
        /// Call after Setup. onReady runs once the server has sent the display code.
        /// </summary>
        public void Start(IntPtr hwnd, Action onReady)
        {
            _hwnd = hwnd;
            _onReady = onReady;
            StartHostService();
        }

        public void Stop()
        {
            // _stopped is set first so that a retry, a disconnect or a host exit arriving during
            // Stop neither reconnects nor restarts the host.
            lock (_lock)
                _stopped = true;
            _countdownTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _retryTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _streamAddedTimer.Change(Timeout.Infinite, Timeout.Infinite);
            // _hostKey stays null until Start, so calling Stop before Start only disarms the
            // timers.
            if (_hostKey != null)
                _hostServiceMgr.CloseDisplayHostService(_hostKey, true);
        }

        public string GetOTP()
        {
            lock (_lock)
                return _otp;
        }

        public void ForceRefreshOTP()
        {
            string otp;
            lock (_lock)
            {
                // GetInt32(1000000) gives 0 to 999999 from a cryptographic generator, and D6 pads
                // with zeros, e.g. 4217 becomes "004217".
                _otp = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
                _otpLeftMs = _otpLifetimeMs;
                otp = _otp;
            }
            // Raised outside the lock so that a handler does not run while holding it.
            OnUpdateOTP?.Invoke(otp);
        }

        /// <summary>
        /// Restarts the full lifetime and ticks every second. Calling it again resets both.
        /// </summary>
        public void StartOTPCountdownTimer()
        {
            lock (_lock)
                _otpLeftMs = _otpLifetimeMs;
            _countdownTimer.Change(CountdownTickMs, CountdownTickMs);
        }

        private void CountdownTick()
        {
            int left;
            lock (_lock)
            {
                // Clamped at zero. With a lifetime of 60000, ticks report 59000 down to 0; the
                // 60th tick renews the OTP and resets the count, and the periodic timer carries on
                // into the next cycle.
                _otpLeftMs = Math.Max(_otpLeftMs - CountdownTickMs, 0);
                left = _otpLeftMs;
            }
            OnOTPCountDownTick?.Invoke(left);
            if (left == 0)
                ForceRefreshOTP();
        }

        private void StartHostService()
        {
            // Gives a new key on each start, which the callbacks are checked against.
            _hostService = _hostServiceMgr.StartDisplayHostService(this, true, out _hostKey);
            _hostService.Configure(new DisplayNative.ConfigureParameter { role = "receiver" });
            _hostService.Initialize("H264", "opus", 0, new DisplayNative.IceServer[0]);
            // Also run by OnProcessExit, so a replacement host gets the same role, codecs and
            // window.
            _hostService.SetupVideoRenderer("Display", _hwnd, DisplayNative.VIDEO_PRESENTER_TYPE_D3D11);
            Connect();
        }

        private void Connect()
        {
            // The retry timer also calls this, so a retry still pending after Stop does nothing.
            if (_stopped)
                return;
            // The address comes from DisplayConfig.Instance, so its settings must be loaded before
            // Start.
            if (!_hostService.ConnectToSingalingServer(DisplayConfig.Instance.SignalingServer, _deviceId))
            {
                Fail("Cannot connect to the signaling server.");
                return;
            }
            if (_hasError)
            {
                _hasError = false;
                OnErrorResume?.Invoke();
            }
        }

        private void Fail(string reason)
        {
            // After Stop, a disconnect raises no error and arms no retry.
            if (_stopped)
                return;
            _hasError = true;
            OnError?.Invoke(reason);
            // One-shot timer. If the attempt fails, Connect calls Fail again, so attempts stay
            // three seconds apart until one succeeds.
            _retryTimer.Change(RetryIntervalMs, Timeout.Infinite);
        }

        public void OnDisplayStatus(string name, int type, string id, string data)
        {
            // Drops callbacks that still carry a replaced host's key.
            if (name != _hostKey)
                return;
            switch (type)
            {
                case DisplayNative.DISPLAY_STATUS_CALLBACK_TYPE_MESSAGE_RECEIVED:
                    if (id == ServerId)
                        OnServerMessage(data);
                    else
                        OnSenderMessage(id, data);
                    break;
                case DisplayNative.DISPLAY_STATUS_CALLBACK_TYPE_SERVER_DISCONNECTED:
                    // The disconnect data is reported as the error, and the retry timer
                    // reconnects.
                    Fail(data);
                    break;
                case DisplayNative.DISPLAY_STATUS_CALLBACK_TYPE_STREAMADDED:
                    // The stream arrived, so the pending sender keeps its permission.
                    _streamAddedTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    OnStreamAdded?.Invoke(data);
                    break;
                case DisplayNative.DISPLAY_STATUS_CALLBACK_TYPE_STREAMREMOVEED:
                    OnStreamRemoved?.Invoke();
                    break;
                case DisplayNative.DISPLAY_STATUS_CALLBACK_TYPE_VIDEORENDERER_CLOSED:
                    OnRenderWindowClosed?.Invoke();
                    break;
            }
        }

        private void OnServerMessage(string data)
        {
            // Expects an object with displayCode and newRegistered. If newRegistered is missing,
            // the bool cast throws.
            var message = JObject.Parse(data);
            DisplayCode = (string)message["displayCode"];
            OnDisplayCode?.Invoke(DisplayCode, (bool)message["newRegistered"]);
            Interlocked.Exchange(ref _onReady, null)?.Invoke();
        }

        /// <summary>
        /// A sender's message data is its password, compared with the current OTP.
        /// </summary>
        private void OnSenderMessage(string senderId, string otp)
        {
            if (otp != GetOTP())
            {
                _hostService.SendData(senderId, "rejected");
                return;
            }
            // The sender is allowed before "accepted" goes out, so it can publish as soon as it
            // hears the answer.
            _hostService.AddAllowedRemoteId(senderId);
            _hostService.SendData(senderId, "accepted");
            _pendingRemoteId = senderId;
            OnSetRemoteIdFinished?.Invoke();
            // STREAMADDED disarms this timer. Otherwise, after 15 s StreamAddedTimeout withdraws
            // the sender.
            _streamAddedTimer.Change(StreamAddedTimeoutMs, Timeout.Infinite);
        }

        /// <summary>
        /// Runs on a timer thread and withdraws only the most recently accepted sender.
        /// </summary>
        private void StreamAddedTimeout()
        {
            _hostService.RemoveAllowedRemoteId(_pendingRemoteId);
            OnStreamAddedTimeout?.Invoke();
        }

        public void OnProcessExit(string name, int exitCode)
        {
            // Ignores an exit from an old host, or any exit after Stop.
            if (name != _hostKey || _stopped)
                return;
            // The dead host is closed before StartHostService replaces _hostService and _hostKey.
            _hostServiceMgr.CloseDisplayHostService(name, false);
            OnDisplayHostCrash?.Invoke();
            StartHostService();
        }

        /// <summary>
        /// This flow never publishes a stream, so the publish callbacks are empty.
        /// </summary>
        public void OnPublishStreamSuccess(string name, string id)
        {
        }

        public void OnPublishStreamError(string name, string id, string errorMessage)
        {
        }
    }
}
