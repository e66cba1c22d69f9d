using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using EltaTia.Net.Protocol;

namespace EltaTia.Net.Transport
{
    /// <summary>
    /// Accepts WebSocket links at <c>ws://address:port/ws</c>. Each accepted link is raised as
    /// <see cref="Accepted"/> on the accepting task and refuses frames over
    /// <see cref="ProtocolInfo.MaxClientMessage"/>. Any other path is answered 404.
    /// </summary>
    public sealed class WebSocketListener : IListener
    {
        private const string WsPath = "/ws";
        private const string Magic = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        private readonly TcpListener _tcp;

        public event Action<IConnection>? Accepted;

        /// <summary>The port listened on; the one the system chose when 0 was asked for.</summary>
        public int Port => ((IPEndPoint)_tcp.LocalEndpoint).Port;

        public WebSocketListener(IPAddress address, int port)
        {
            _tcp = new TcpListener(address, port);
        }

        /// <summary>Binds the address and port and starts accepting. Throws a SocketException when the port is taken.</summary>
        public void Start()
        {
            _tcp.Start();
            _ = AcceptLoop();
        }

        public void Dispose() => _tcp.Stop();

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _tcp.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                _ = Upgrade(client);
            }
        }

        /// <summary>Answers the opening HTTP request and hands the link over.</summary>
        private async Task Upgrade(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                string[] head = (await ReadHead(stream).ConfigureAwait(false)).Split("\r\n");
                string[] request = head[0].Split(' ');
                string key = null;
                foreach (string line in head)
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0 && line.Substring(0, colon).Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                        key = line.Substring(colon + 1).Trim();
                }
                if (request.Length < 3 || request[0] != "GET" || request[1].Split('?')[0] != WsPath || key == null)
                {
                    await Write(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n").ConfigureAwait(false);
                    client.Dispose();
                    return;
                }
                string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + Magic)));
                await Write(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                    + "Sec-WebSocket-Accept: " + accept + "\r\n\r\n").ConfigureAwait(false);
                WebSocket socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
                Accepted?.Invoke(new WebSocketConnection(socket, client.Client.RemoteEndPoint.ToString(),
                    ProtocolInfo.MaxClientMessage, client));
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
                client.Dispose();
            }
        }

        /// <summary>The request up to its blank line, read byte by byte so no frame after it is taken.</summary>
        private static async Task<string> ReadHead(NetworkStream stream)
        {
            var head = new StringBuilder();
            var one = new byte[1];
            while (head.Length < 4 || head[head.Length - 1] != '\n' || head[head.Length - 3] != '\n')
            {
                if (await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) == 0 || head.Length > 8192)
                    throw new IOException("the opening request ended early or is too long.");
                head.Append((char)one[0]);
            }
            return head.ToString();
        }

        private static Task Write(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }
    }
}
