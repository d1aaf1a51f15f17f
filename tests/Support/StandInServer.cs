/*
 * Hosts the server application inside the test process, started synchronously in the constructor
 * on the URL given or on a free loopback port. Tests reach it through one shared HttpClient that
 * sends JSON and parses JSON-object replies, and read its state object straight from the app's
 * service container. Eventually polls a condition for assertions on asynchronous work, and
 * DisposeAsync stops the host before disposing it.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Landedex.Utilities;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace Landedex.Tests.Support
{
    /// <summary>
    /// The LandeDex server stand-in of stubs/, run in the test process on a free loopback port.
    /// </summary>
    public sealed class StandInServer : IAsyncDisposable
    {
        private readonly WebApplication _app;
        private readonly HttpClient _http = new HttpClient();

        public StandInServer(string url = null)
        {
            Url = url ?? "http://127.0.0.1:" + EnvironmentUtility.GetFreeTcpPort();
            _app = Landedex.Stubs.Server.Program.Create(new[] { "--urls", Url });
            // Blocks until the host has started, so requests made right after construction find it
            // listening.
            _app.StartAsync().GetAwaiter().GetResult();
        }

        public string Url { get; }

        /// <summary>
        /// Resolved from the running app's services, so tests see the same instance the endpoints
        /// use.
        /// </summary>
        public Landedex.Stubs.Server.ServerState State => (Landedex.Stubs.Server.ServerState)_app.Services.GetService(typeof(Landedex.Stubs.Server.ServerState));

        public async Task<JObject> Send(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, Url + path);
            if (body != null)
            {
                // A string body is sent as it stands; any other object is serialized to JSON
                // first.
                request.Content = new StringContent(body is string s ? s : JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            }
            var response = await _http.SendAsync(request);
            // Any non-success status throws here instead of returning a result.
            response.EnsureSuccessStatusCode();
            var text = await response.Content.ReadAsStringAsync();
            // Only replies starting with an opening brace are parsed; empty bodies and anything
            // else come back as null.
            return text.StartsWith("{") ? JObject.Parse(text) : null;
        }

        public Task<JObject> SubmitJob(object job) => Send(HttpMethod.Post, "/api/jobs", job);

        public Task<JObject> GetJob(string jobId) => Send(HttpMethod.Get, "/api/jobs/" + jobId);

        public Task<JObject> HostAgents() => Send(HttpMethod.Get, "/api/hostagents");

        /// <summary>
        /// Polls until the condition holds, failing the test after the timeout.
        /// </summary>
        public static async Task Eventually(Func<Task<bool>> condition, int seconds = 30, string what = "condition")
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!await condition())
            {
                // The deadline is checked only after a failed attempt, so the condition always
                // runs at least once and the wait can overrun by one poll.
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException("Timed out waiting for " + what);
                }
                await Task.Delay(200);
            }
        }

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }
}
