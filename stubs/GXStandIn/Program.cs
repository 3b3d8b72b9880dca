/*
 * A stand-in for the GX device, which cannot be had here; it is not the device. A small Modbus TCP
 * server on 127.0.0.1 that serves holding registers read from a text file (function 3) and keeps
 * what is written to them (function 6). A unit the file does not name answers with exception 11,
 * an address it does not have with exception 2.
 * Usage: GXStandIn FILE [PORT]   (no port or 0: a free port, printed at start)
 * Typed while it runs: set UNIT ADDRESS VALUE
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GXStandIn
{
    public class GXServer : IDisposable
    {
        public TextWriter log = TextWriter.Null;

        private readonly Dictionary<int, ushort> registers = new Dictionary<int, ushort>();
        private readonly HashSet<byte> units = new HashSet<byte>();
        private TcpListener listener;

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Takes the lines of a register file: UNIT ADDRESS VALUE [VALUE ...] or UNIT ADDRESS "TEXT".
        /// </summary>
        public GXServer(IEnumerable<string> lines)
        {
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] words = line.Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries);
                byte unit = byte.Parse(words[0]);
                int address = int.Parse(words[1]);
                IEnumerable<int> values = words[2].StartsWith("\"") ? textValues(words[2].Trim('"'))
                    : words[2].Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse);
                foreach (int value in values)
                    set(unit, address++, value);
            }
        }

        public void set(byte unit, int address, int value)
        {
            lock (registers)
            {
                units.Add(unit);
                registers[key(unit, address)] = (ushort)value;
            }
        }

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener?.Stop();
        }

        private void accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private void serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte[] header;
                    while ((header = read(stream, 7)) != null)
                    {
                        byte[] pdu = read(stream, ((header[4] << 8) | header[5]) - 1);
                        if (pdu == null) return;
                        byte[] reply = answer(header[6], pdu);
                        byte[] frame = new byte[7 + reply.Length];
                        Array.Copy(header, frame, 4);
                        frame[4] = (byte)((reply.Length + 1) >> 8);
                        frame[5] = (byte)(reply.Length + 1);
                        frame[6] = header[6];
                        Array.Copy(reply, 0, frame, 7, reply.Length);
                        stream.Write(frame, 0, frame.Length);
                    }
                }
                catch (IOException) { }
            }
        }

        private byte[] answer(byte unit, byte[] pdu)
        {
            int function = pdu[0];
            int address = (pdu[1] << 8) | pdu[2];
            int second = (pdu[3] << 8) | pdu[4];
            string request = "unit " + unit + ((function == 6) ? " write " + address + " = " + second : " read " + address + " x" + second);

            lock (registers)
            {
                int code = 0;
                if (!units.Contains(unit)) code = 11;
                else if (function != 3 && function != 6) code = 1;
                else if (function == 3 && (second < 1 || second > 125)) code = 3;
                else if (Enumerable.Range(address, (function == 3) ? second : 1).Any(a => !registers.ContainsKey(key(unit, a)))) code = 2;

                if (code != 0)
                {
                    log.WriteLine(request + ": exception " + code);
                    return new byte[] { (byte)(function | 0x80), (byte)code };
                }

                log.WriteLine(request);
                if (function == 6)
                {
                    registers[key(unit, address)] = (ushort)second;
                    return pdu.Take(5).ToArray();
                }

                byte[] reply = new byte[2 + second * 2];
                reply[0] = 3;
                reply[1] = (byte)(second * 2);
                for (int i = 0; i < second; i++)
                {
                    ushort value = registers[key(unit, address + i)];
                    reply[2 + i * 2] = (byte)(value >> 8);
                    reply[3 + i * 2] = (byte)value;
                }
                return reply;
            }
        }

        private static IEnumerable<int> textValues(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            for (int i = 0; i < bytes.Length; i += 2)
                yield return (bytes[i] << 8) | ((i + 1 < bytes.Length) ? bytes[i + 1] : 0);
        }

        private static byte[] read(Stream stream, int count)
        {
            byte[] buffer = new byte[Math.Max(0, count)];
            for (int done = 0; done < buffer.Length; )
            {
                int n = stream.Read(buffer, done, buffer.Length - done);
                if (n == 0) return null;
                done += n;
            }
            return buffer;
        }

        private static int key(byte unit, int address)
        {
            return (unit << 16) | address;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: GXStandIn FILE [PORT]");
                return;
            }

            GXServer server = new GXServer(File.ReadAllLines(args[0])) { log = TextWriter.Synchronized(Console.Out) };
            server.Start((args.Length > 1) ? int.Parse(args[1]) : 0);
            Console.WriteLine("GX stand-in serving " + args[0] + " on 127.0.0.1:" + server.Port);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                byte unit;
                int address, value;
                if (words.Length == 4 && words[0] == "set" && byte.TryParse(words[1], out unit)
                    && int.TryParse(words[2], out address) && int.TryParse(words[3], out value))
                {
                    server.set(unit, address, value);
                    Console.WriteLine("unit " + unit + " register " + address + " = " + value);
                }
                else if (words.Length > 0)
                    Console.WriteLine("commands: set UNIT ADDRESS VALUE");
            }
            // With no more input it goes on serving until it is stopped.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
