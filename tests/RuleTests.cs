/*
 * The rules the jobs rest on: Modbus replies and failures, the polling back-off and the
 * interlocked list's current choice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GXStandIn;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Tests the parts the driver builds on, one at a time and without the driver: SOLNOTECModbus
    /// against a GXServer given its register lines directly, SOLNOTECPolling timed with a
    /// Stopwatch, and the interlocked list with its own callback. The Modbus tests read
    /// lastException and lastError after each call; a value of 0 in lastException marks a failure
    /// that was not a Modbus exception reply.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void ModbusReadsWritesAndReportsExceptionReplies()
        {
            // Unit 100 has two registers from 840 holding 523 and -50, and unit 228 has one
            // register, 33, holding 3.
            using (GXServer server = new GXServer(new[] { "100 840 523 -50", "228 33 3" }))
            using (SOLNOTECModbus modbus = new SOLNOTECModbus { timeoutMs = 2000, connectTimeout = 2 })
            {
                server.Start(0);
                Assert.True(modbus.Connect("127.0.0.1", server.Port));

                // Unit 7 is not served, which gives exception 11; reading three registers from 840
                // runs past the two held, which gives exception 2.
                Assert.Null(modbus.ReadHolding(7, 840, 1));
                Assert.Equal(11, modbus.lastException);
                Assert.Null(modbus.ReadHolding(100, 840, 3));
                Assert.Equal(2, modbus.lastException);
                Assert.Equal("Illegal Data Address", SOLNOTECModbus.exceptionText(modbus.lastException));

                // Registers come back unsigned: -50 reads as 65536 - 50 = 65486.
                Assert.Equal(new ushort[] { 523, 65486 }, modbus.ReadHolding(100, 840, 2));
                Assert.Equal(0, modbus.lastException);

                Assert.True(modbus.WriteSingle(228, 33, 4));
                Assert.Equal(new ushort[] { 4 }, modbus.ReadHolding(228, 33, 1));
                // Register 34 is not held by unit 228, so the write is refused with exception 2.
                Assert.False(modbus.WriteSingle(228, 34, 1));
                Assert.Equal(2, modbus.lastException);
            }
        }

        [Fact]
        public void ModbusRefusalsAndTimeoutsAreOrdinaryFailures()
        {
            List<string> exceptions = new List<string>();
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            using (SOLNOTECModbus modbus = new SOLNOTECModbus { timeoutMs = 300, connectTimeout = 1, onException = (where, ex) => exceptions.Add(where) })
            {
                Assert.False(modbus.Connect("127.0.0.1", GX.DeadPort()));
                Assert.NotEmpty(modbus.lastError);

                // This listener accepts the connection but never replies, so the read ends on the
                // 300 ms timeout with no exception code.
                Assert.True(modbus.Connect("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port));
                Assert.Null(modbus.ReadHolding(100, 800, 1));
                Assert.Equal(0, modbus.lastException);
                Assert.NotEmpty(modbus.lastError);
            }
            silent.Stop();
            // Neither the refused connection nor the timeout reaches onException.
            Assert.Empty(exceptions);
        }

        [Fact]
        public void PollingBacksOffUpToTheMaximumAndGoesOnAfterAnException()
        {
            List<double> times = new List<double>();
            List<string> exceptions = new List<string>();
            Stopwatch clock = Stopwatch.StartNew();
            ManualResetEventSlim fourth = new ManualResetEventSlim();
            // backoffMaximum of 2 caps the doubled wait at 2 s when the interval is 1 s.
            using (SOLNOTECPolling polling = new SOLNOTECPolling { backoffMaximum = 2, onException = (where, ex) => exceptions.Add(ex.Message) })
            {
                polling.onTimedout = () =>
                {
                    times.Add(clock.Elapsed.TotalSeconds);
                    if (times.Count == 4) fourth.Set();
                    // The first two callbacks report failure, each doubling the wait up to the
                    // cap.
                    if (times.Count < 3) polling.Failed();
                    else if (times.Count == 3)
                    {
                        polling.Succeeded();
                        // Succeeded resets the wait before the throw; the exception goes to
                        // onException and polling still runs a fourth time.
                        throw new InvalidOperationException("poll broke");
                    }
                };
                polling.Start(1);
                Assert.True(fourth.Wait(15000));
            }

            // Waits: 1 s, then 2 s, then 2 s again (capped, not 4), then 1 s after Succeeded.
            Assert.InRange(times[1] - times[0], 1.8, 3.5);
            Assert.InRange(times[2] - times[1], 1.8, 3.5);
            Assert.InRange(times[3] - times[2], 0.8, 1.9);
            Assert.Equal(new[] { "poll broke" }, exceptions);
        }

        [Fact]
        public void TheInterlockedListHasOneCurrentButton()
        {
            List<int> pressed = new List<int>();
            // Three buttons; no button is current before the first press.
            CPLLCSDKExtensionUIListInterlock list = new CPLLCSDKExtensionUIListInterlock(null, 0, 100, "On,Off,Charger Only", 3);
            list.onPress = (index, texts) => pressed.Add(index);
            Assert.Null(list.Current);

            // Button 1 is "Off"; button 3 lies past the three buttons and is ignored, with no
            // onPress call.
            list.press(1);
            list.press(3);
            Assert.Equal("Off", list.Current);
            Assert.Equal(new[] { 1 }, pressed);

            // setMode picks the button by its text; a text that matches no button leaves no button
            // current.
            list.setMode("Charger Only");
            Assert.Equal("Charger Only", list.Current);
            list.setMode("Passthru");
            Assert.Null(list.Current);
        }
    }
}
