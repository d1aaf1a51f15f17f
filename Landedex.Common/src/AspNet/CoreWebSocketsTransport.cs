using Microsoft.AspNet.SignalR.Client.Transports;

namespace Landedex.AspNet.SignalR.Client.Transports
{
    /// <summary>
    /// The classic SignalR client's WebSocket transport, on .NET's own ClientWebSocket.
    /// </summary>
    public class CoreWebSocketsTransport : WebSocketTransport
    {
    }
}
