/*
 * Provides the helpers the tests share. SignalingServer runs the DisplayServer process on a free
 * local port, Recorder turns callbacks into text lines that tests wait on, and Peer is an
 * in-process service already connected to that server, with its own display code. A test usually
 * creates a server first, then Peers or a DisplayFlow pointed at its Url, and disposes them in
 * reverse order.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DisplayWrapper;
using Xunit;

namespace DisplayReceiver.Tests
{
    /// <summary>The signaling stand-in, run as its own process on a free local port.</summary>
    public sealed class SignalingServer : IDisposable
    {
        private Process _process;
        public int Port { get; }
        public string Url => $"tcp://localhost:{Port}";

        public SignalingServer()
        {
            // Binding to port 0 lets the system choose a free port, which is then released for
            // DisplayServer. The port stays fixed, so Start can reopen the server on the same Url
            // after Stop.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Start();
        }

        public void Start()
        {
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "DisplayServer"), Port.ToString()) { RedirectStandardOutput = true };
            _process = Process.Start(info);
            // Blocks until the server prints its first line, which marks it as ready for
            // connections.
            _process.StandardOutput.ReadLine();
        }

        public void Stop()
        {
            _process.Kill();
            _process.WaitForExit();
        }

        public void Dispose() => Stop();
    }

    /// <summary>Records each callback as one line of text.</summary>
    public class Recorder : IDisplayHostCallback
    {
        /// <summary>
        /// Concurrent because callbacks can arrive on other threads while a test reads the lines.
        /// </summary>
        public readonly ConcurrentQueue<string> Lines = new();

        public void Add(string line) => Lines.Enqueue(line);
        public void OnProcessExit(string name, int exitCode) => Add($"exit {name}");
        public void OnDisplayStatus(string name, int type, string id, string data) => Add($"status {type} {id} {data}");
        public void OnPublishStreamSuccess(string name, string id) => Add($"published {id}");
        public void OnPublishStreamError(string name, string id, string errorMessage) => Add($"publish failed {id}");

        /// <summary>Waits for a line that starts with the prefix and gives it.</summary>
        public string WaitFor(string prefix, int timeoutMs = 15000)
        {
            string line = null;
            // Returns the first matching line, not the newest one, so an older line with the same
            // prefix satisfies the wait at once. On timeout the message lists every recorded line.
            Assert.True(SpinWait.SpinUntil(() => (line = Lines.FirstOrDefault(l => l.StartsWith(prefix))) != null, timeoutMs), $"no '{prefix}' in: {string.Join(" | ", Lines)}");
            return line;
        }

        /// <summary>
        /// Takes the fourth piece after splitting on quotes, which is the second quoted value. For
        /// example, {"code":"123456789"} splits into {, code, :, 123456789 and }, and index 3 is
        /// 123456789.
        /// </summary>
        public string DisplayCode(int timeoutMs = 15000) => WaitFor("status 0 server", timeoutMs).Split('"')[3];
    }

    /// <summary>A peer, sender or receiver, made of the library's own in-process host service.</summary>
    public sealed class Peer : IDisposable
    {
        public readonly Recorder Events = new();
        public readonly IDisplayHostService Service;
        public readonly string Code;

        public Peer(SignalingServer server)
        {
            // Each peer has its own manager, an in-process service and a unique name on the
            // server.
            Service = new DisplayHostServiceMgr().StartDisplayHostService(Events, false);
            Assert.True(Service.Initialize("H264", "opus", 0, new DisplayNative.IceServer[0]));
            Assert.True(Service.ConnectToSingalingServer(server.Url, Guid.NewGuid().ToString()));
            Code = Events.DisplayCode();
        }

        public void Dispose() => Service.DeInitialize();
    }
}
