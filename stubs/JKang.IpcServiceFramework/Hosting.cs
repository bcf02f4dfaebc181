/*
 * Stand-in for the hosting side of the JKang.IpcServiceFramework IPC library (see IpcJson.cs): an
 * endpoint added with ConfigureIpcHost runs as a hosted service, invokes each call on the service
 * that it resolves and writes back the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JKang.IpcServiceFramework.Hosting.NamedPipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JKang.IpcServiceFramework.Hosting
{
    public class IpcHostBuilder(IServiceCollection services)
    {
        public IpcHostBuilder AddNamedPipeEndpoint<TContract>(string name) where TContract : class
        {
            services.AddSingleton<IHostedService>(provider => new NamedPipeIpcEndpoint<TContract>(name, provider));
            return this;
        }
    }

    public static class IpcHostBuilderExtensions
    {
        public static IHostBuilder ConfigureIpcHost(this IHostBuilder builder, Action<IpcHostBuilder> configure)
        {
            return builder.ConfigureServices((_, services) => configure(new IpcHostBuilder(services)));
        }
    }
}

namespace JKang.IpcServiceFramework.Hosting.NamedPipe
{
    public class NamedPipeIpcEndpoint<TContract>(string pipeName, IServiceProvider provider) : BackgroundService
        where TContract : class
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var running = new List<Task>();
            while (!stoppingToken.IsCancellationRequested)
            {
                var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await pipe.WaitForConnectionAsync(stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    pipe.Dispose();
                    break;
                }
                running.RemoveAll(t => t.IsCompleted);
                running.Add(Task.Run(() => ServeAsync(pipe)));
            }
            // Calls in progress, Shutdown among them, still get their answer.
            await Task.WhenAll(running);
        }

        private async Task ServeAsync(NamedPipeServerStream pipe)
        {
            using (pipe)
            using (var reader = new StreamReader(pipe))
            using (var writer = new StreamWriter(pipe))
            {
                var line = await reader.ReadLineAsync();
                if (line == null) return;
                var request = JObject.Parse(line);
                var args = (JArray)request["Args"];
                var reply = new JObject();
                try
                {
                    var method = typeof(TContract).GetMethods()
                        .Single(m => m.Name == (string)request["Method"] && m.GetParameters().Length == args.Count);
                    var values = method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType, IpcJson.Serializer)).ToArray();
                    var result = method.Invoke(provider.GetRequiredService<TContract>(), values);
                    reply["Result"] = result == null ? JValue.CreateNull() : JToken.FromObject(result, IpcJson.Serializer);
                }
                catch (Exception e)
                {
                    // This stub always returns the exception's message. The real endpoint sends
                    // failure details only when IncludeFailureDetailsInResponse is on.
                    reply["Error"] = (e.InnerException ?? e).Message;
                }
                await writer.WriteLineAsync(reply.ToString(Formatting.None));
                await writer.FlushAsync();
            }
        }
    }
}
