/*
 * The host subprocess behind an out-of-process DisplayHostService: serves IDisplayHostService on
 * the pipe <name> with a DisplayHostService started in process, so the native calls run here, and
 * hands each of its callbacks on to the parent's pipe <name>_callback. It ends when Shutdown is
 * called over the pipe, after answering it, or when the parent process ends.
 */
using System;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using DisplayWrapper;
using JKang.IpcServiceFramework.Client;
using JKang.IpcServiceFramework.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DisplayHost
{
    public class Program
    {
        public static void Main(int parentPid, string name)
        {
            var shutdown = new ManualResetEventSlim();
            var service = new DisplayHostService(new CallbackForwarder(name + "_callback"), name, false);
            service.Startup(false);
            var served = ShutdownWatch.Create(service, shutdown);

            using (var host = new HostBuilder()
                .ConfigureServices((_, services) => services.AddSingleton(served))
                .ConfigureIpcHost(builder => builder.AddNamedPipeEndpoint<IDisplayHostService>(name: name))
                .Build())
            {
                host.Start();

                while (!shutdown.Wait(1000) && IsRunning(parentPid))
                {
                }
                host.StopAsync().GetAwaiter().GetResult();
            }
        }

        private static bool IsRunning(int pid)
        {
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Serves the calls on the in-process service and sets the event once Shutdown has run.
    /// </summary>
    public class ShutdownWatch : DispatchProxy
    {
        private IDisplayHostService _service;
        private ManualResetEventSlim _shutdown;

        public static IDisplayHostService Create(IDisplayHostService service, ManualResetEventSlim shutdown)
        {
            var proxy = DispatchProxy.Create<IDisplayHostService, ShutdownWatch>();
            var watch = (ShutdownWatch)proxy;
            watch._service = service;
            watch._shutdown = shutdown;
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var result = targetMethod.Invoke(_service, args);
            if (targetMethod.Name == nameof(IDisplayHostService.Shutdown))
                _shutdown.Set();
            return result;
        }
    }

    /// <summary>
    /// Hands each callback of the in-process service on to the parent's callback pipe.
    /// </summary>
    class CallbackForwarder : IDisplayHostCallback
    {
        private readonly IIpcClient<IDisplayHostCallback> _client;

        public CallbackForwarder(string pipeName)
        {
            var services = new ServiceCollection();
            services.AddNamedPipeIpcClient<IDisplayHostCallback>(name: pipeName, pipeName: pipeName);
            _client = services.BuildServiceProvider().GetRequiredService<IIpcClientFactory<IDisplayHostCallback>>().CreateClient(pipeName);
        }

        public void OnProcessExit(string name, int exitCode)
        {
            Forward(x => x.OnProcessExit(name, exitCode));
        }

        public void OnDisplayStatus(string name, int type, string id, string data)
        {
            Forward(x => x.OnDisplayStatus(name, type, id, data));
        }

        public void OnPublishStreamSuccess(string name, string id)
        {
            Forward(x => x.OnPublishStreamSuccess(name, id));
        }

        public void OnPublishStreamError(string name, string id, string errorMessage)
        {
            Forward(x => x.OnPublishStreamError(name, id, errorMessage));
        }

        private void Forward(Expression<Action<IDisplayHostCallback>> call)
        {
            try
            {
                _client.InvokeAsync(call).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                // Thrown into the native thread that made the callback, it would end the host.
                Console.Error.WriteLine("Callback not delivered: " + e.Message);
            }
        }
    }
}
