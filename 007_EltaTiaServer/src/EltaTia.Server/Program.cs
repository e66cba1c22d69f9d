/*
 * Runs the match server as a console process: Main lays paired command-line options over defaults
 * under the local application-data folder, opens the data catalog from the core data folder and a
 * file match store, and hands both to a MatchServer served through a WebSocket listener. The main
 * thread then ticks the server about every 20 ms and asks the catalog for an update every 30
 * seconds, until SIGINT or SIGTERM sets the stop event and the server is shut down. It exits with
 * 2 for bad arguments, 1 when the socket cannot be bound and 0 after a normal stop.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using EltaTia.Net.Protocol;
using EltaTia.Net.Transport;

namespace EltaTia.Server
{
    /// <summary>
    /// The dedicated match server: the catalog seeded from the core data folder, the match store,
    /// the server and a WebSocket listener; it ticks until Ctrl+C (or SIGTERM), then saves the
    /// running matches and stops.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: EltaTia.Server [--address 127.0.0.1] [--port 7777] [--data 004_EltaTiaCore/Data] [--catalog DIR] [--store DIR]";

        public static int Main(string[] args)
        {
            string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EltaTia", "server");
            string address = "127.0.0.1", data = Path.Combine("004_EltaTiaCore", "Data");
            string catalogRoot = Path.Combine(home, "catalog"), storeRoot = Path.Combine(home, "store");
            int port = 7777;
            // Arguments are read as flag-value pairs, and an unknown flag ends the run with code 2
            // at once; a last flag with no value never enters the loop, so the odd-count check
            // after it catches that case, e.g. a lone ["--port"].
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--address": address = args[i + 1]; break;
                    case "--port": port = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                    case "--data": data = args[i + 1]; break;
                    case "--catalog": catalogRoot = args[i + 1]; break;
                    case "--store": storeRoot = args[i + 1]; break;
                    default: Console.Error.WriteLine(Usage); return 2;
                }
            }
            if (args.Length % 2 != 0) { Console.Error.WriteLine(Usage); return 2; }

            var log = new ConsoleLog();
            var catalog = DataCatalog.Open(catalogRoot, DataPackage.FromFolder(data, 1), log);
            var store = new FileMatchStore(storeRoot);
            store.PruneArchive(DateTime.UtcNow);
            var server = new MatchServer(new ServerOptions { AllowComputer = true }, catalog, store, log);
            using var listener = new WebSocketListener(IPAddress.Parse(address), port);
            server.Listen(listener);
            try { listener.Start(); }
            catch (System.Net.Sockets.SocketException e)
            {
                log.Error($"cannot listen on {address}:{port}: {e.Message}");
                return 1;
            }
            log.Info($"listening on ws://{address}:{listener.Port}/ws (data version {catalog.Current.Version}, catalog {catalogRoot}, store {storeRoot})");

            using var stop = new ManualResetEventSlim();
            // Setting Cancel keeps the runtime from ending the process on the signal, so the loop
            // can leave normally and Shutdown still runs.
            void OnSignal(PosixSignalContext context) { context.Cancel = true; stop.Set(); }
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
            var nextDataCheck = DateTime.UtcNow;
            // Wait doubles as the sleep: it returns false after 20 ms so the server ticks again,
            // and true once a signal has set the event.
            while (!stop.Wait(20))
            {
                server.Tick();
                // nextDataCheck starts at the current time, so the catalog is checked on the first
                // pass and then at most once every 30 seconds.
                if (DateTime.UtcNow < nextDataCheck) continue;
                nextDataCheck = DateTime.UtcNow.AddSeconds(30);
                catalog.CheckForUpdate();
            }
            server.Shutdown();
            log.Info("stopped");
            return 0;
        }
    }

    /// <summary>Writes the server's lines to the console, stamped with the time.</summary>
    public sealed class ConsoleLog : IServerLog
    {
        public void Info(string line) => Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss} {line}");
        public void Error(string line) => Console.Error.WriteLine($"{DateTime.UtcNow:HH:mm:ss} error: {line}");
    }
}
