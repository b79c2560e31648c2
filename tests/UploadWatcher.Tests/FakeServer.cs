using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// All tests share one settings file, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UploadWatcher.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// Runs before SettingsManager is first touched, so its settings folder lies in a fresh
        /// temp folder and never in a real user's.
        /// </summary>
        [ModuleInitializer]
        internal static void PointSettingsAtTempFolder() =>
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
    }

    internal record Request(string Method, string Path, string ContentType, string Body);

    /// <summary>
    /// Plays the document server on 127.0.0.1: answers the next request with the given body and
    /// hands back what was sent.
    /// </summary>
    internal sealed class FakeServer : IDisposable
    {
        private readonly HttpListener listener = new();
        public string Url { get; }

        public FakeServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
            listener.Start();
        }

        public async Task<(T Result, Request Request)> Exchange<T>(string reply, Func<Task<T>> call)
        {
            var answered = Answer(reply);
            var result = await call();
            return (result, await answered.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        private async Task<Request> Answer(string reply)
        {
            var context = await listener.GetContextAsync();
            var request = context.Request;
            // Latin1 keeps every byte of an uploaded file as one char.
            string body = await new StreamReader(request.InputStream, Encoding.Latin1).ReadToEndAsync();
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
            context.Response.Close();
            return new Request(request.HttpMethod, request.RawUrl ?? "", request.ContentType ?? "", body);
        }

        public void Dispose() => listener.Close();
    }
}
