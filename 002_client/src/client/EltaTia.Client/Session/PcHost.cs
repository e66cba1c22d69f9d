using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using EltaTia.Net.Protocol;
using EltaTia.Net.Transport;
using EltaTia.Server;

namespace EltaTia.Client.Session;

/// <summary>
/// The PC is its own host. Everything it needs to be one — the authoritative
/// server, the accept loop, and the question of what address a phone could
/// reach it at — belongs here, behind a surface the UI can ask things of
/// ("address", "port") and not see into.
///
/// Deliberately not a static: the server lives as long as this object, and is
/// torn down when it is disposed.
/// </summary>
public sealed class PcHost : IDisposable
{
    /// <summary>
    /// Fixed, because the phone has to be able to be told it. A rendezvous
    /// that moves each time the PC is opened is not a rendezvous.
    /// </summary>
    public const int DefaultPort = 7777;

    private readonly WebSocketListener _listener;

    public MatchServer Server { get; }

    public int Port => _listener.Port;

    public PcHost(GameData data, int port = DefaultPort)
    {
        Server = new MatchServer(new ServerOptions
        {
            EnforceLimits = true,
            AllowComputer = false,
            MaxConnections = 8,
            MaxMatches = 4,
            MaxMessagesPerSecond = 50
        }, DataCatalog.Single(data));

        _listener = new WebSocketListener(IPAddress.Any, port);
        Server.Listen(_listener);
        _listener.Start();
    }

    /// <summary>Pump the server. Call this every frame, or nothing happens.</summary>
    public void Tick() => Server.Tick();

    /// <summary>
    /// The IPv4 addresses a phone on the same network could reach the host at,
    /// as WebSocket URLs.
    /// </summary>
    public IReadOnlyList<string> Addresses()
    {
        var found = new List<string>();
        try
        {
            foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (iface.OperationalStatus != OperationalStatus.Up) continue;
                if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var ip in iface.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    found.Add($"ws://{ip.Address}:{Port}/ws");
                }
            }
        }
        catch (NetworkInformationException) { }
        return found;
    }

    public Uri Local => new($"ws://127.0.0.1:{Port}/ws");

    public void Dispose()
    {
        Server.Shutdown();
        _listener.Dispose();
    }
}
