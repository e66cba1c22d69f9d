/*
 * Runs one exchange over WebSocket links on loopback and over in-process pairs. Each run checks
 * that frames arrive whole in both directions and that each end reports a close reason that fits
 * how the link ended. Each end's events are recorded as short strings in a blocking queue, which
 * the test reads in order with a ten-second wait.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using EltaTia.Net.Protocol;
using EltaTia.Net.Transport;
using Xunit;

namespace EltaTia.Tests
{
    public class NetTransportTests
    {
        /// <summary>What one end saw, in order: "got N" per frame of N bytes, "closed Reason" at its end.</summary>
        private static BlockingCollection<string> Watch(IConnection c)
        {
            var seen = new BlockingCollection<string>();
            // Closed and Received feed one queue, so the strings come out in the order the events
            // fired.
            c.Closed += r => seen.Add("closed " + r);
            c.Received += f => seen.Add("got " + f.Length);
            return seen;
        }

        /// <summary>
        /// Returns "nothing" after ten seconds rather than throwing, so a missed event fails the
        /// equality check below with a readable value.
        /// </summary>
        private static string Next(BlockingCollection<string> seen) =>
            seen.TryTake(out string s, TimeSpan.FromSeconds(10)) ? s : "nothing";

        /// <summary>Opens three links: the caller closes the first, the listener shuts the second, and an oversize frame breaks the third.</summary>
        private static void ExchangeAndClose(IListener listener, Func<IConnection> connect)
        {
            var accepted = new BlockingCollection<BlockingCollection<string>>();
            var ends = new BlockingCollection<IConnection>();
            // The accepted end goes into ends before its queue goes into accepted, and the loop
            // takes from them in that same order.
            listener.Accepted += c => { ends.Add(c); accepted.Add(Watch(c)); };
            for (int link = 0; link < 3; link++)
            {
                IConnection caller = connect();
                var callerSaw = Watch(caller);
                Assert.True(ends.TryTake(out IConnection far, TimeSpan.FromSeconds(10)));
                var farSaw = accepted.Take();
                Assert.True(caller.IsOpen && far.IsOpen);

                caller.Send(new byte[] { 1, 2, 3 });
                Assert.Equal("got 3", Next(farSaw));
                far.Send(new byte[5000]);
                Assert.Equal("got 5000", Next(callerSaw));

                if (link == 0) caller.Close();
                if (link == 1) far.Close(CloseReason.Shutdown);
                // This frame is one byte over the client limit, so both ends should close with
                // ProtocolError.
                if (link == 2) caller.Send(new byte[ProtocolInfo.MaxClientMessage + 1]);
                // The expected strings are picked by link. A local Close reads Closed here and
                // ClosedByPeer on the far end, while Shutdown and ProtocolError read the same on
                // both ends.
                Assert.Equal(new[] { "closed Closed", "closed Shutdown", "closed ProtocolError" }[link], Next(callerSaw));
                Assert.Equal(new[] { "closed ClosedByPeer", "closed Shutdown", "closed ProtocolError" }[link], Next(farSaw));
                Assert.False(caller.IsOpen || far.IsOpen);
            }
        }

        [Fact]
        public void WebSocketLinksOnLoopbackExchangeFramesAndReportHowTheyClosed()
        {
            using var listener = new WebSocketListener(IPAddress.Loopback, 0);
            listener.Start();
            var uri = new Uri($"ws://127.0.0.1:{listener.Port}/ws");
            ExchangeAndClose(listener, () => WebSocketConnection.ConnectAsync(uri, ProtocolInfo.MaxServerMessage, TimeSpan.FromSeconds(10)).Result);
        }

        [Fact]
        public void InProcessPairsExchangeFramesAndReportHowTheyClosed()
        {
            using var listener = new InProcessListener();
            ExchangeAndClose(listener, () => listener.Connect("local"));
        }
    }
}
