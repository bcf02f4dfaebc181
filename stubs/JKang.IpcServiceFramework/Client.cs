/*
 * Stand-in for the client side of the JKang.IpcServiceFramework IPC library (see IpcJson.cs): a
 * client named by AddNamedPipeIpcClient sends the method and argument values of the call expression
 * to its pipe, waiting for the pipe to appear, and gives back the answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JKang.IpcServiceFramework.Client
{
    public interface IIpcClient<TContract> where TContract : class
    {
        Task InvokeAsync(Expression<Action<TContract>> exp, CancellationToken cancellationToken = default);
        Task<TResult> InvokeAsync<TResult>(Expression<Func<TContract, TResult>> exp, CancellationToken cancellationToken = default);
    }

    public interface IIpcClientFactory<TContract> where TContract : class
    {
        IIpcClient<TContract> CreateClient(string name);
    }

    public static class NamedPipeIpcClientServiceCollectionExtensions
    {
        public static IServiceCollection AddNamedPipeIpcClient<TContract>(this IServiceCollection services, string name, string pipeName)
            where TContract : class
        {
            services.TryAddSingleton<IIpcClientFactory<TContract>, NamedPipeIpcClientFactory<TContract>>();
            services.AddSingleton(new NamedPipeIpcClientRegistration<TContract>(name, pipeName));
            return services;
        }
    }

    internal record NamedPipeIpcClientRegistration<TContract>(string Name, string PipeName);

    internal class NamedPipeIpcClientFactory<TContract>(IEnumerable<NamedPipeIpcClientRegistration<TContract>> registrations)
        : IIpcClientFactory<TContract> where TContract : class
    {
        public IIpcClient<TContract> CreateClient(string name)
        {
            return new NamedPipeIpcClient<TContract>(registrations.Last(r => r.Name == name).PipeName);
        }
    }

    internal class NamedPipeIpcClient<TContract>(string pipeName) : IIpcClient<TContract> where TContract : class
    {
        private const int ConnectTimeoutMs = 10000;

        public async Task InvokeAsync(Expression<Action<TContract>> exp, CancellationToken cancellationToken = default)
        {
            await CallAsync((MethodCallExpression)exp.Body, cancellationToken);
        }

        public async Task<TResult> InvokeAsync<TResult>(Expression<Func<TContract, TResult>> exp, CancellationToken cancellationToken = default)
        {
            return (await CallAsync((MethodCallExpression)exp.Body, cancellationToken)).ToObject<TResult>(IpcJson.Serializer);
        }

        private async Task<JToken> CallAsync(MethodCallExpression call, CancellationToken cancellationToken)
        {
            var args = call.Arguments.Select(a => Expression.Lambda(a).Compile().DynamicInvoke());
            var request = new JObject
            {
                ["Method"] = call.Method.Name,
                ["Args"] = new JArray(args.Select(a => a == null ? JValue.CreateNull() : JToken.FromObject(a, IpcJson.Serializer)))
            };

            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ConnectTimeoutMs, cancellationToken);
            using var reader = new StreamReader(pipe);
            using var writer = new StreamWriter(pipe);
            await writer.WriteLineAsync(request.ToString(Formatting.None));
            await writer.FlushAsync(cancellationToken);

            var line = await reader.ReadLineAsync(cancellationToken) ?? throw new IOException("The pipe closed before the answer.");
            var reply = JObject.Parse(line);
            if (reply["Error"] != null)
                throw new InvalidOperationException((string)reply["Error"]);
            return reply["Result"];
        }
    }
}
