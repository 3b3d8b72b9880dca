/*
 * A Modbus TCP client on one connection: reads holding registers (function 3) and writes a single
 * register (function 6). A failed request returns null or false and leaves its reason in lastError;
 * an exception reply from the device also leaves its code in lastException.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SOLNOTEC.Support
{
    public class SOLNOTECModbus : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>
        /// timeoutMs is copied into the stream's read and write timeouts only in Connect, so a
        /// change takes effect at the next connection.
        /// </summary>
        private int replyTimeout = 3000;
        /// <summary>
        /// Milliseconds to wait for each reply.
        /// </summary>
        public int timeoutMs { get { return replyTimeout; } set { replyTimeout = value; } }

        /// <summary>
        /// connectTimeout is in seconds and is multiplied by 1000 for the Wait in Connect.
        /// </summary>
        private int connectSeconds = 5;
        public int connectTimeout { get { return connectSeconds; } set { connectSeconds = value; } }

        private string error = string.Empty;
        public string lastError { get { return error; } private set { error = value; } }

        private int exceptionCode;
        /// <summary>
        /// Modbus exception code of the last reply, 0 when it was no exception reply.
        /// </summary>
        public int lastException { get { return exceptionCode; } private set { exceptionCode = value; } }

        private TcpClient client;
        private NetworkStream stream;
        private ushort transaction;

        public bool Connect(string host, int port)
        {
            // Connect closes any earlier connection first, so calling it again reconnects. After a
            // timeout, client is set but stream is still null, so each request fails with "not
            // connected".
            Disconnect();
            try
            {
                client = new TcpClient();
                // A failed ConnectAsync surfaces from Wait as an AggregateException. The catch
                // below reports the message of its inner exception.
                if (!client.ConnectAsync(host, port).Wait(connectTimeout * 1000))
                    return fail("connect to " + host + ":" + port + " timed out");
                stream = client.GetStream();
                stream.ReadTimeout = timeoutMs;
                stream.WriteTimeout = timeoutMs;
                return true;
            }
            catch (Exception ex) when (ex is AggregateException || ex is SocketException)
            {
                return fail("connect to " + host + ":" + port + " failed: " + (ex.InnerException ?? ex).Message);
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECModbus.Connect", ex);
                return fail(ex.Message);
            }
        }

        public ushort[] ReadHolding(byte unit, int address, int count)
        {
            byte[] reply = request(unit, 3, address, count);
            if (reply == null) return null;
            // The PDU holds the function code, a byte count, and then two bytes per register. For
            // count 2, the PDU must be 6 bytes long with reply[1] equal to 4.
            if (reply.Length != 2 + count * 2 || reply[1] != count * 2)
            {
                fail("read of " + count + " registers at " + address + " gave a reply of the wrong length");
                return null;
            }

            ushort[] values = new ushort[count];
            for (int i = 0; i < count; i++)
                values[i] = (ushort)((reply[2 + i * 2] << 8) | reply[3 + i * 2]);
            return values;
        }

        public bool WriteSingle(byte unit, int address, ushort value)
        {
            // For function 6, the value takes the place of the register count as the second word,
            // so the same request builder serves both functions. The echo check expects 5 bytes:
            // the function code, then the address and value as two bytes each.
            byte[] reply = request(unit, 6, address, value);
            if (reply == null) return false;
            // The reply echoes the request's address and value.
            if (reply.Length != 5 || ((reply[1] << 8) | reply[2]) != address || ((reply[3] << 8) | reply[4]) != value)
                return fail("write of register " + address + " was not echoed");
            return true;
        }

        public void Disconnect()
        {
            // The null-conditional calls let Disconnect run when nothing is open, which Connect
            // relies on before its first connection.
            stream?.Dispose();
            client?.Dispose();
            stream = null;
            client = null;
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Codes 1 to 6, 8, 10 and 11 have names. Any other code gives a generic text; for example,
        /// 7 gives "Exception 7".
        /// </summary>
        public static string exceptionText(int code)
        {
            switch (code)
            {
                case 1: return "Illegal Function";
                case 2: return "Illegal Data Address";
                case 3: return "Illegal Data Value";
                case 4: return "Server Device Failure";
                case 5: return "Acknowledge";
                case 6: return "Server Device Busy";
                case 8: return "Memory Parity Error";
                case 10: return "Gateway Path Unavailable";
                case 11: return "Gateway Target Device Failed to Respond";
            }
            return "Exception " + code;
        }

        /// <summary>
        /// Reads registers as ASCII, two characters each with the high byte first, up to the first NUL.
        /// </summary>
        public static string text(ushort[] values, int start, int count)
        {
            // Reading stops at the first zero byte, even when it is the low byte of a register.
            // For example, registers 0x4142 and 0x4300 give "ABC". The range start to
            // start+count-1 must lie within values.
            StringBuilder result = new StringBuilder();
            for (int i = start; i < start + count; i++)
            {
                foreach (int b in new[] { values[i] >> 8, values[i] & 0xFF })
                {
                    if (b == 0) return result.ToString();
                    result.Append((char)b);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Sends one request whose data is two 16-bit words and returns the reply's PDU (function
        /// code first), or null on a failure or an exception reply.
        /// </summary>
        private byte[] request(byte unit, byte function, int first, int second)
        {
            // Both error fields are cleared first, so after a request they describe only that
            // request.
            lastException = 0;
            lastError = string.Empty;
            if (stream == null) { fail("not connected"); return null; }

            try
            {
                // The ushort counter wraps from 65535 to 0 in C#'s default unchecked arithmetic.
                // Each request gets the next id, and the reply must carry it back.
                ushort id = ++transaction;
                // The MBAP header holds the transaction id, protocol 0, and a length of 6 (the
                // unit, the function and four data bytes), followed by the unit, the function, and
                // two big-endian words. The byte casts keep only the low 16 bits of each word.
                byte[] frame = { (byte)(id >> 8), (byte)id, 0, 0, 0, 6, unit, function,
                    (byte)(first >> 8), (byte)first, (byte)(second >> 8), (byte)second };
                stream.Write(frame, 0, frame.Length);

                // The length field counts the unit byte plus the PDU, so the PDU is length-1
                // bytes. A length below 2 would leave no function code.
                byte[] header = readExactly(7);
                int length = (header[4] << 8) | header[5];
                if (length < 2) { fail("reply with a bad length"); return null; }
                // The whole PDU is read before the id and unit are checked, so the stream stays
                // aligned on the next frame even when this reply is rejected.
                byte[] pdu = readExactly(length - 1);

                if (((header[0] << 8) | header[1]) != id || header[6] != unit)
                {
                    fail("reply does not match the request");
                    return null;
                }
                // An exception reply carries the function code with its high bit set. For example,
                // function 3 comes back as 0x83.
                if (pdu[0] == (function | 0x80))
                {
                    // If an exception reply has no code byte, lastException stays 0.
                    lastException = pdu.Length > 1 ? pdu[1] : 0;
                    fail("unit " + unit + " function " + function + " at " + first + ": " + exceptionText(lastException));
                    return null;
                }
                if (pdu[0] != function) { fail("reply to another function"); return null; }
                return pdu;
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                // Read timeouts on a NetworkStream surface as IOException and end up here as an
                // ordinary failure. Only other exception types also go to onException.
                fail("unit " + unit + " function " + function + " failed: " + ex.Message);
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECModbus.request", ex);
                fail(ex.Message);
            }
            return null;
        }

        private byte[] readExactly(int count)
        {
            byte[] buffer = new byte[count];
            // Read may return fewer bytes than asked, so the loop repeats. A return of 0 means the
            // peer closed the connection, and the IOException it raises is caught in request.
            for (int read = 0; read < count; )
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) throw new IOException("connection closed");
                read += n;
            }
            return buffer;
        }

        private bool fail(string reason)
        {
            // fail always returns false, so the bool methods can return it directly, while the
            // methods that return arrays call it and then return null.
            lastError = reason;
            onConsole?.Invoke("Modbus: " + reason);
            return false;
        }
    }
}
