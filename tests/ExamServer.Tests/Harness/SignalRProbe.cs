using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR.Client;

namespace ExamServer.Tests.Harness
{
    /// <summary>
    /// A client of one of the server's hubs, connected with grant_type and clientid, that keeps
    /// every ReceiveConnection and ReceiveMessage payload it gets.
    /// </summary>
    public sealed class SignalRProbe : IAsyncDisposable
    {
        private readonly HubConnection _connection;

        public ConcurrentQueue<JsonNode> Connections { get; } = new();
        public ConcurrentQueue<JsonNode> Messages { get; } = new();

        private SignalRProbe(string url)
        {
            _connection = new HubConnectionBuilder().WithUrl(url).Build();
            _connection.On<JsonElement>("ReceiveConnection", m => Connections.Enqueue(JsonNode.Parse(m.GetRawText())));
            _connection.On<JsonElement>("ReceiveMessage", m => Messages.Enqueue(JsonNode.Parse(m.GetRawText())));
        }

        /// <summary>Connects to {baseUrl}{hub}?grant_type=…&amp;clientid=… and waits for the greeting.</summary>
        public static async Task<SignalRProbe> ConnectAsync(string baseUrl, string hub, string grantType, string clientId)
        {
            var probe = new SignalRProbe($"{baseUrl}{hub}?grant_type={grantType}&clientid={Uri.EscapeDataString(clientId)}");
            await probe._connection.StartAsync();
            if (!await Poll.UntilAsync(() => !probe.Connections.IsEmpty, 10))
                throw new InvalidOperationException($"{hub} did not greet {clientId}");
            return probe;
        }

        public Task StopAsync() => _connection.StopAsync();

        public ValueTask DisposeAsync() => _connection.DisposeAsync();
    }
}
