using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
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
            _mgr.SetDisplayHostExePath(Path.Combine(AppContext.BaseDirectory, "DisplayHost.exe"));
        }

        public void Dispose() => _server.Dispose();

        private IDisplayHostService StartOutOfProcess(out DisplayHostService host, out string key)
        {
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
            Assert.Equal($"status 0 {sender.Code} hello there", receiver.Events.WaitFor($"status 0 {sender.Code}"));
        }

        [Fact]
        public void StreamEventsComeOnlyFromAllowedSenders()
        {
            using var sender = new Peer(_server);
            using var receiver = new Peer(_server);
            sender.Service.AddAllowedRemoteId(receiver.Code);

            Assert.True(sender.Service.PublishStream("ignored"));
            sender.Service.SendData(receiver.Code, "sync");
            receiver.Events.WaitFor($"status 0 {sender.Code} sync");
            receiver.Service.AddAllowedRemoteId(sender.Code);
            Assert.True(sender.Service.PublishStream("screen"));
            Assert.True(sender.Service.UnpublishAllStream());

            receiver.Events.WaitFor($"status 3 {sender.Code} screen");
            Assert.Equal(new[] { $"status 2 {sender.Code} screen", $"status 3 {sender.Code} ignored", $"status 3 {sender.Code} screen" },
                receiver.Events.Lines.ToArray()[2..]);
        }

        [Fact]
        public void PublishStreamAsyncReportsSuccessOnlyWhenConnected()
        {
            var service = _mgr.StartDisplayHostService(_events, false);
            service.PublishStreamAsync("before");
            service.ConnectToSingalingServer(_server.Url, "publisher");
            service.PublishStreamAsync("after");

            Assert.Equal(new[] { "publish failed before", "published after" }, _events.Lines.ToArray());
        }

        [Fact]
        public void ConnectFailsWithoutServer()
        {
            var service = _mgr.StartDisplayHostService(_events, false);
            _server.Stop();
            Assert.False(service.ConnectToSingalingServer(_server.Url, "receiver"));
            Assert.False(service.ConnectToSingalingServer("localhost", "receiver"));
            _server.Start();
        }

        [Fact]
        public void OutOfProcessServiceCallsReachTheHostAndItsCallbacksComeBack()
        {
            var service = StartOutOfProcess(out var host, out var key);
            using var sender = new Peer(_server);

            Assert.True(service.ConnectToSingalingServer(_server.Url, "receiver"));
            var code = _events.DisplayCode();
            sender.Service.SendData(code, "otp");
            _events.WaitFor($"status 0 {sender.Code} otp");

            _mgr.CloseDisplayHostService(key, true);
            Assert.True(host.HostProcess.WaitForExit(10000));
        }

        [Fact]
        public void ManagerFindsItsServicesUntilTheyAreClosed()
        {
            var first = _mgr.StartDisplayHostService(_events, false, out var firstKey);
            var second = _mgr.StartDisplayHostService(_events, false, out var secondKey);
            Assert.Equal(new[] { firstKey, secondKey }, _mgr.GetDisplayHostServiceKeys());
            Assert.Equal(new[] { first, second }, _mgr.GetDisplayHostServices());
            Assert.Same(second, _mgr.GetDisplayHostService(secondKey));
            Assert.True(_mgr.GetDisplayHostServiceKey(first, out var key));
            Assert.Equal(firstKey, key);
            Assert.Null(_mgr.GetDisplayHostService("unknown"));

            _mgr.CloseDisplayHostService(firstKey, true);
            Assert.Equal(new[] { second }, _mgr.GetDisplayHostServices());
            _mgr.CloseDisplayHostService(second, true);
            Assert.Empty(_mgr.GetDisplayHostServiceKeys());
        }

        [Fact]
        public void SenderExamplePublishesOnceAcceptedAndStopsOnEnter()
        {
            using var display = new TcpClient("localhost", _server.Port) { ReceiveTimeout = 15000 };
            var reader = new StreamReader(display.GetStream());
            var writer = new StreamWriter(display.GetStream()) { AutoFlush = true };
            writer.WriteLine("display");
            var code = reader.ReadLine().Split('"')[3];
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SenderExample"), $"{_server.Url} {code} 123456")
                { RedirectStandardInput = true, RedirectStandardOutput = true };
            using var example = Process.Start(info);

            var sender = reader.ReadLine().Split(' ')[1];
            writer.WriteLine($"{sender} 0 accepted");
            Assert.Equal($"2 {sender} screen", reader.ReadLine());
            example.StandardInput.WriteLine();
            Assert.Equal($"3 {sender} screen", reader.ReadLine());
            Assert.True(example.WaitForExit(15000));
        }

        [Fact]
        public void KilledHostGivesProcessExit()
        {
            StartOutOfProcess(out var host, out _);
            host.HostProcess.Kill();
            Assert.Equal($"exit {host.Name}", _events.WaitFor("exit"));
        }
    }
}
