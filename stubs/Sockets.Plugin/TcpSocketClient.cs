// Stand-in for the Sockets.Plugin (rda.SocketsForPCL) package, which no registry here serves:
// the TcpSocketClient members MySocket.cs calls, over System.Net.Sockets.TcpClient.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Sockets.Plugin
{
    public class TcpSocketClient : IDisposable
    {
        private readonly TcpClient _client = new TcpClient();
        private NetworkStream _stream;

        public Socket Socket => _client.Client;
        public Stream ReadStream => _stream;
        public Stream WriteStream => _stream;

        /// <summary>
        /// The secure flag is ignored, so no TLS is used, unlike the plugin.
        /// </summary>
        public async Task ConnectAsync(string address, int port, bool secure = false, CancellationToken cancellationToken = default)
        {
            await _client.ConnectAsync(address, port, cancellationToken);
            _stream = _client.GetStream();
        }

        public Task DisconnectAsync()
        {
            _client.Close();
            return Task.CompletedTask;
        }

        public void Dispose() => _client.Dispose();
    }
}
