/*
 * Stand-in for the signaling server, which can't be had here: dotnet run -- <port>, on localhost
 * only, in lines of UTF-8 text. A client's first line is its token; the server gives each token a
 * nine-digit display code, the same for the same token while it runs, and answers
 * 0 server {"displayCode":"<code>","newRegistered":<true|false>}. Then each line
 * "<to> <type> <data>" goes to the client whose code is <to> as "<type> <fromCode> <data>";
 * a line for an unknown code is dropped.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DisplayServer
{
    class Program
    {
        static readonly ConcurrentDictionary<string, string> CodeByToken = new();
        static readonly ConcurrentDictionary<string, StreamWriter> ClientByCode = new();

        static async Task Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine($"Signaling stand-in listening on localhost:{args[0]}");
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        }

        static async Task Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
                var token = await reader.ReadLineAsync();
                if (token == null) return;

                var newRegistered = !CodeByToken.ContainsKey(token);
                var code = CodeByToken.GetOrAdd(token, _ => NewCode());
                ClientByCode[code] = writer;
                Send(writer, $"0 server {{\"displayCode\":\"{code}\",\"newRegistered\":{(newRegistered ? "true" : "false")}}}");

                try
                {
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        var parts = line.Split(' ', 3);
                        if (parts.Length >= 2 && ClientByCode.TryGetValue(parts[0], out var to))
                            Send(to, $"{parts[1]} {code} {(parts.Length == 3 ? parts[2] : "")}");
                    }
                }
                catch (IOException)
                {
                }
                ClientByCode.TryRemove(new(code, writer));
            }
        }

        static string NewCode()
        {
            string code;
            do code = Random.Shared.Next(100000000, 1000000000).ToString();
            while (CodeByToken.Values.Contains(code));
            return code;
        }

        static void Send(StreamWriter writer, string line)
        {
            try
            {
                // One writer a client; lines from several senders must not interleave.
                lock (writer) writer.WriteLine(line);
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
