/*
 * Test helper: the GX stand-in from stubs/ on a free port, serving the shipped register file (or
 * the lines of it that a test keeps), and a SOLNOTECVictron whose events are recorded as lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using GXStandIn;
using SOLNOTEC.Devices;

namespace SOLNOTEC.Tests
{
    public sealed class GX : IDisposable
    {
        public readonly GXServer server;
        public readonly SOLNOTECVictron victron = new SOLNOTECVictron();
        private readonly List<string> events = new List<string>();

        public GX(Func<string, bool> keep = null)
        {
            server = new GXServer(File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "gx.txt")).Where(keep ?? (line => true)));
            server.Start(0);

            victron.onAdd = r => record("add " + r.ID);
            victron.onUpdate = r => record("update " + r.ID + " " + r.isAvailable);
            victron.onStatus = v => record("status");
            victron.onError = text => record("error " + text);
            victron.onInvalidIP = () => record("invalid");
            victron.onException = (where, ex) => record("exception " + where + ": " + ex);
        }

        public bool Link()
        {
            return victron.Link("127.0.0.1", server.Port);
        }

        /// <summary>
        /// The events recorded since the last call.
        /// </summary>
        public List<string> Take()
        {
            lock (events)
            {
                List<string> taken = events.ToList();
                events.Clear();
                return taken;
            }
        }

        /// <summary>
        /// A port on 127.0.0.1 where nothing listens.
        /// </summary>
        public static int DeadPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            victron.Dispose();
            server.Dispose();
        }

        private void record(string line)
        {
            lock (events) events.Add(line);
        }
    }
}
