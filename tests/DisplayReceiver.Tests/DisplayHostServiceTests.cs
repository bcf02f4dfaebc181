/*
 * Tests DisplayHostServiceMgr with both kinds of service: in-process ones (false) and
 * out-of-process ones run from DisplayHost.exe (true). One Recorder collects the callbacks of
 * every service the manager starts, and Peer objects act as other parties on the same signaling
 * server. An out-of-process service has to be configured as a receiver and initialized with codecs
 * and a STUN server before it can connect. The manager is expected to list services by key, in
 * start order, until each one is closed.
 */
using System;
using System.IO;
using DisplayWrapper;
using Xunit;

namespace DisplayReceiver.Tests
{
    public class DisplayHostServiceTests : IDisposable
    {
        private readonly SignalingServer _server = new();
        private readonly DisplayHostServiceMgr _mgr = new();
        private readonly Recorder _events = new();

        public DisplayHostServiceTests()
        {
            // Set before any out-of-process start, because the manager launches the host from this
            // path.
            _mgr.SetDisplayHostExePath(Path.Combine(AppContext.BaseDirectory, "DisplayHost.exe"));
        }

        public void Dispose() => _server.Dispose();

        private IDisplayHostService StartOutOfProcess(out DisplayHostService host, out string key)
        {
            // The true argument asks for an out-of-process host. The key identifies the service in
            // later lookups and in CloseDisplayHostService.
            var service = _mgr.StartDisplayHostService(_events, true, out key);
            host = (DisplayHostService)_mgr.GetDisplayHostService(key);
            Assert.True(service.Configure(new DisplayNative.ConfigureParameter { role = "receiver" }));
            Assert.True(service.Initialize("H264", "opus", 1, new[] { new DisplayNative.IceServer { url = "stun:localhost" } }));
            return service;
        }

        [Fact]
        public void InProcessServiceConnectsAndReportsMessages()
        {
            using var sender = new Peer(_server);
            using var receiver = new Peer(_server);

            Assert.True(sender.Service.SendData(receiver.Code, "hello there"));
            // Data sent to a code arrives at the receiver as a type 0 status carrying the sender's
            // code and the text.
            Assert.Equal($"status 0 {sender.Code} hello there", receiver.Events.WaitFor($"status 0 {sender.Code}"));
        }

        [Fact]
        public void PublishStreamAsyncReportsSuccessOnlyWhenConnected()
        {
            var service = _mgr.StartDisplayHostService(_events, false);
            service.PublishStreamAsync("before");
            service.ConnectToSingalingServer(_server.Url, "publisher");
            service.PublishStreamAsync("after");

            // The lines are read without waiting, so both the failure before connecting and the
            // success after it must be reported before each call returns.
            Assert.Equal(new[] { "publish failed before", "published after" }, _events.Lines.ToArray());
        }

        [Fact]
        public void OutOfProcessServiceCallsReachTheHostAndItsCallbacksComeBack()
        {
            var service = StartOutOfProcess(out var host, out var key);
            using var sender = new Peer(_server);

            Assert.True(service.ConnectToSingalingServer(_server.Url, "receiver"));
            // The code comes from the service's status callback, which reaches this test process
            // from the host process.
            var code = _events.DisplayCode();
            sender.Service.SendData(code, "otp");
            _events.WaitFor($"status 0 {sender.Code} otp");

            // Closing with true must end the host process within 10 s.
            _mgr.CloseDisplayHostService(key, true);
            Assert.True(host.HostProcess.WaitForExit(10000));
        }

        [Fact]
        public void ManagerFindsItsServicesUntilTheyAreClosed()
        {
            var first = _mgr.StartDisplayHostService(_events, false, out var firstKey);
            var second = _mgr.StartDisplayHostService(_events, false, out var secondKey);
            // Keys and services come back in the order they were started.
            Assert.Equal(new[] { firstKey, secondKey }, _mgr.GetDisplayHostServiceKeys());
            Assert.Equal(new[] { first, second }, _mgr.GetDisplayHostServices());
            Assert.Same(second, _mgr.GetDisplayHostService(secondKey));
            Assert.True(_mgr.GetDisplayHostServiceKey(first, out var key));
            Assert.Equal(firstKey, key);
            Assert.Null(_mgr.GetDisplayHostService("unknown"));

            _mgr.CloseDisplayHostService(firstKey, true);
            Assert.Equal(new[] { second }, _mgr.GetDisplayHostServices());
            Assert.False(_mgr.GetDisplayHostServiceKey(first, out key));
            // This overload closes by service rather than by key and leaves the manager empty.
            _mgr.CloseDisplayHostService(second, true);
            Assert.Empty(_mgr.GetDisplayHostServiceKeys());
        }
    }
}
