/*
 * Drives DisplayFlow end to end against a signaling server process that each test starts on a free
 * port. The constructor points DisplayConfig at that server through Updater.ini and turns every
 * DisplayFlow event into one line in a Recorder. The tests then wait for those lines, so they
 * check the order and number of events rather than internal state. The "Updater.ini" collection
 * keeps these tests from running alongside SettingsTests, which rewrites the same file. Dispose
 * stops the flow before it kills the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DisplayDesktopApp;
using DisplayWrapper;
using Xunit;

namespace DisplayReceiver.Tests
{
    /// <summary>DisplayFlow through the real DisplayHost, display.dll and signaling stand-ins.</summary>
    [Collection("Updater.ini")]
    public class DisplayFlowTests : IDisposable
    {
        private readonly SignalingServer _server = new();
        private readonly DisplayFlow _flow = new();
        private readonly Recorder _events = new();
        /// <summary>
        /// Counts calls of the ready callback passed to Start. The crash test expects it to stay at
        /// 1 after the host is replaced.
        /// </summary>
        private int _ready;

        public DisplayFlowTests()
        {
            // Written before any Setup, so the flow reads this test's server URL rather than
            // whatever the previous test left in the file.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "Updater.ini"), $"SignalingServer={_server.Url}\n");
            DisplayConfig.Instance.UpdateDeployEnvironmentByUpdaterINI();
            _flow.OnError += reason => _events.Add("error");
            _flow.OnErrorResume += () => _events.Add("resume");
            _flow.OnOTPCountDownTick += left => _events.Add($"tick {left}");
            _flow.OnDisplayCode += (code, newRegistered) => _events.Add($"code {code} {newRegistered}");
            _flow.OnUpdateOTP += otp => _events.Add($"otp {otp}");
            _flow.OnStreamAdded += id => _events.Add($"stream added {id}");
            _flow.OnStreamRemoved += () => _events.Add("stream removed");
            _flow.OnStreamAddedTimeout += () => _events.Add("stream timeout");
            _flow.OnRenderWindowClosed += () => _events.Add("render closed");
            _flow.OnSetRemoteIdFinished += () => _events.Add("remote id set");
            _flow.OnDisplayHostCrash += () => _events.Add("crash");
        }

        public void Dispose()
        {
            _flow.Stop();
            _server.Dispose();
        }

        /// <summary>
        /// A fresh device id on each call makes the server treat the device as new, which is why
        /// the first code line ends in True.
        /// </summary>
        private string Start(int otpLifetimeMs = 30000)
        {
            _flow.Setup("device-" + Guid.NewGuid(), otpLifetimeMs);
            _flow.Start(IntPtr.Zero, () => Interlocked.Increment(ref _ready));
            Assert.True(SpinWait.SpinUntil(() => _ready == 1, 15000));
            return _flow.DisplayCode;
        }

        private DisplayHostService Host()
        {
            // Reads the private _hostServiceMgr field by reflection, so renaming that field breaks
            // these tests. Single also asserts that the flow runs exactly one host service.
            var mgr = (DisplayHostServiceMgr)typeof(DisplayFlow).GetField("_hostServiceMgr", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_flow);
            return (DisplayHostService)mgr.GetDisplayHostServices().Single();
        }

        [Fact]
        public void SenderWithTheRightPasswordStreams()
        {
            var code = Start();
            Assert.Matches("^[0-9]{9}$", code);
            Assert.Equal($"code {code} True", _events.WaitFor("code"));
            using var sender = new Peer(_server);

            // A wrong password is rejected before the real one-time password is accepted, so the
            // test checks both answers on one connection.
            sender.Service.SendData(code, "wrong");
            sender.Events.WaitFor($"status 0 {code} rejected");
            sender.Service.SendData(code, _flow.GetOTP());
            sender.Events.WaitFor($"status 0 {code} accepted");
            _events.WaitFor("remote id set");

            // The sender has to allow the receiver's code before it publishes, or no stream
            // reaches the flow.
            sender.Service.AddAllowedRemoteId(code);
            sender.Service.PublishStream("screen");
            _events.WaitFor("stream added screen");
            sender.Service.UnpublishStream("screen");
            _events.WaitFor("stream removed");
            // Two SendData calls were made, but only the accepted one raises "remote id set".
            Assert.Single(_events.Lines, l => l == "remote id set");

            // The host process is taken before Stop, because Host() expects exactly one live
            // service.
            var host = Host().HostProcess;
            _flow.Stop();
            Assert.True(host.WaitForExit(10000));
        }

        [Fact]
        public void AcceptedSenderWithoutStreamTimesOut()
        {
            var code = Start();
            using var sender = new Peer(_server);
            sender.Service.SendData(code, _flow.GetOTP());
            _events.WaitFor("remote id set");
            // The sender is accepted but publishes nothing, so the flow's stream wait runs out.
            // The test allows 20 s for this.
            _events.WaitFor("stream timeout", 20000);

            sender.Service.AddAllowedRemoteId(code);
            sender.Service.PublishStream("late");
            // The flow rejects this data once the timeout has passed. Waiting for that reply gives
            // the earlier late publish time to arrive before the final check.
            sender.Service.SendData(code, "sync");
            sender.Events.WaitFor($"status 0 {code} rejected");
            Assert.DoesNotContain(_events.Lines, l => l.StartsWith("stream added"));
        }

        [Fact]
        public void PasswordCountsDownAndIsRenewed()
        {
            // With a 2000 ms lifetime the countdown gives "tick 1000", then "tick 0", then a new
            // password, after the first "otp" line.
            _flow.Setup("device", 2000);
            var first = _flow.GetOTP();
            Assert.Matches("^[0-9]{6}$", first);
            _flow.StartOTPCountdownTimer();

            SpinWait.SpinUntil(() => _events.Lines.Count >= 4, 5000);
            Assert.Equal(new[] { $"otp {first}", "tick 1000", "tick 0", $"otp {_flow.GetOTP()}" }, _events.Lines.Take(4));

            _flow.ForceRefreshOTP();
            // This is checked without waiting, so ForceRefreshOTP is expected to raise OnUpdateOTP
            // before it returns.
            Assert.Equal($"otp {_flow.GetOTP()}", _events.Lines.Last());
        }

        [Fact]
        public void LostServerIsRetriedUntilItIsBack()
        {
            Start();
            _server.Stop();
            _events.WaitFor("error");
            // After 4 s at least two errors must have appeared, which shows the flow keeps
            // retrying the lost server.
            Thread.Sleep(4000);
            Assert.True(_events.Lines.Count(l => l == "error") >= 2);

            _server.Start();
            _events.WaitFor("resume", 10000);
            // A second code line shows that the device registered again once the server came back.
            Assert.True(SpinWait.SpinUntil(() => _events.Lines.Count(l => l.StartsWith("code")) == 2, 5000));
        }

        [Fact]
        public void CrashedHostIsReplacedAndConnectsAgain()
        {
            var code = Start();
            Host().HostProcess.Kill();
            _events.WaitFor("crash");
            SpinWait.SpinUntil(() => _events.Lines.Count(l => l.StartsWith("code")) == 2, 15000);
            // The replacement host gets the same code, now marked as not newly registered. _ready
            // staying at 1 shows that the ready callback is not called again.
            Assert.Equal($"code {code} False", _events.Lines.Last(l => l.StartsWith("code")));
            Assert.Equal(1, _ready);
        }
    }
}
