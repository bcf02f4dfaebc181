/*
 * The library's example: a sender. It reaches a display by its code and password through a
 * DisplayHost subprocess and, once accepted, publishes the stream "screen" until Enter.
 */
using System;
using DisplayWrapper;

namespace SenderExample
{
    /// <summary>
    /// Registered as the host service's callback in Run, so the status, exit and publish events
    /// below report on the same host that Run starts.
    /// </summary>
    class Program : IDisplayHostCallback
    {
        private IDisplayHostService _service;
        /// <summary>
        /// Kept so that OnDisplayStatus can tell the display's answer apart from messages with
        /// other ids.
        /// </summary>
        private string _displayCode;

        static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: SenderExample <signaling address> <display code> <password>");
                return;
            }
            new Program().Run(args[0], args[1], args[2]);
        }

        private void Run(string signalingServer, string displayCode, string password)
        {
            var mgr = new DisplayHostServiceMgr();
            _displayCode = displayCode;
            _service = mgr.StartDisplayHostService(this, true);
            _service.Initialize("H264", "opus", 0, new DisplayNative.IceServer[0]);
            // A fresh GUID gives this sender a new device id on every run. The password is sent as
            // a message to the display code, and the display answers through OnDisplayStatus.
            if (_service.ConnectToSingalingServer(signalingServer, Guid.NewGuid().ToString()))
                _service.SendData(displayCode, password);
            else
                Console.WriteLine("cannot reach " + signalingServer);

            // Blocks until Enter. Meanwhile, if the display accepts, OnDisplayStatus publishes the
            // stream.
            Console.ReadLine();
            // Unpublishing comes before CloseDisplayHostService, while the service can still take
            // the call.
            _service.UnpublishStream("screen");
            mgr.CloseDisplayHostService(_service, true);
        }

        public void OnDisplayStatus(string name, int type, string id, string data)
        {
            Console.WriteLine($"status {type} {id} {data}");
            // Only "accepted" from the display code that was asked leads to publishing. Any other
            // message, such as "rejected", is just printed above.
            if (type == DisplayNative.DISPLAY_STATUS_CALLBACK_TYPE_MESSAGE_RECEIVED && id == _displayCode && data == "accepted")
            {
                // The display's id is allowed as a remote before the stream is published, as the
                // receiver does for the sender.
                _service.AddAllowedRemoteId(id);
                _service.PublishStream("screen");
            }
        }

        public void OnProcessExit(string name, int exitCode)
        {
            Console.WriteLine($"host exited with {exitCode}");
        }

        public void OnPublishStreamSuccess(string name, string id)
        {
            Console.WriteLine($"published {id}");
        }

        public void OnPublishStreamError(string name, string id, string errorMessage)
        {
            Console.WriteLine($"publish {id} failed: {errorMessage}");
        }
    }
}
