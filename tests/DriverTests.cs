/*
 * The driver's jobs, each run through SOLNOTECVictron against the GX stand-in.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Each test links a SOLNOTECVictron to a GX test server through the GX helper, which records
    /// every driver callback as a text line, and checks those lines and the device readings.
    /// GX.Take returns the lines recorded since the previous Take and clears them, so most tests
    /// call Link and then Take before the step they check. The class implements ICPLLCOwner so that
    /// it can own the mode list built for the inverter.
    /// </summary>
    public class DriverTests : ICPLLCOwner
    {
        /// <summary>
        /// The six device IDs, in the order the driver announces them on Link and reports them on
        /// failure and Dispose.
        /// </summary>
        private static readonly string[] cIDs = { "Victron Solar", "Victron Grid Import", "Victron Grid Export",
            "Victron House", "Victron Battery", "Victron Inverter" };

        /// <summary>
        /// Replaces every "ID" in the template with each device ID, so "add ID" gives six lines
        /// from "add Victron Solar" to "add Victron Inverter", in cIDs order.
        /// </summary>
        private static List<string> each(string what)
        {
            return cIDs.Select(id => what.Replace("ID", id)).ToList();
        }

        [Fact]
        public void LinkAnnouncesTheDevicesWithTheirReadings()
        {
            using (GX gx = new GX())
            {
                Assert.True(gx.Link());
                // Link announces the six devices in order and then reports one status event.
                Assert.Equal(each("add ID").Append("status"), gx.Take());

                SOLNOTECVictron v = gx.victron;
                Assert.Equal(1600, v.Solar.powerMeter.power);
                Assert.Equal(150, v.GridImport.powerMeter.power);
                Assert.Equal(0, v.GridExport.powerMeter.power);
                Assert.Equal(900, v.HouseUse.powerMeter.power);
                // Assert.Equal compares the boxed values with Equals, so each field's type is
                // checked as well as its value: 87 must be an int and 52.3, -5.0 and -260.0
                // doubles.
                Assert.Equal(new object[] { 87, 52.3, -5.0, -260.0 },
                    new object[] { v.Battery.batteryLevel, v.Battery.powerMeter.voltage, v.Battery.powerMeter.amperage, v.Battery.powerMeter.power });
                Assert.Equal(new object[] { (byte)228, VictronInverter.cOn, "Inverting", 1500.0 },
                    new object[] { v.VEBusUnit, v.Inverter.Mode, v.Inverter.StateText, v.Inverter.OutputPower });
                // The MAC is expected as the serial number in upper case.
                Assert.Equal(new[] { "c0619ab1c2d3", "C0619AB1C2D3", "3.18 5" }, new[] { v.SerialNumber, v.MAC, v.FirmwareVersion });
            }
        }

        [Fact]
        public void LaterPollsReportOnlyWhatChanged()
        {
            using (GX gx = new GX())
            {
                gx.Link();
                gx.Take();

                // A poll that finds no changed value reports only status, with no update events.
                gx.victron.pollingUpdate();
                Assert.Equal(new[] { "status" }, gx.Take());

                // Changes one register of unit 100; after Refresh only the house device is
                // updated, and its power reads the new 1000.
                gx.server.set(100, 817, 1000);
                gx.victron.Refresh();
                Assert.Equal(new[] { "update Victron House True", "status" }, gx.Take());
                Assert.Equal(1000, gx.victron.HouseUse.powerMeter.power);
            }
        }

        [Fact]
        public void APressOnTheModeListWritesTheInvertersMode()
        {
            using (GX gx = new GX())
            {
                gx.Link();
                VictronInverter inverter = gx.victron.Inverter;
                // The list's button texts are the inverter's mode names joined by commas, one
                // button per mode.
                CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(this, inverter,
                    string.Join(",", VictronInverter.Names()), VictronInverter.cModes.Length);
                gx.Take();

                // Buttons count from 0, so button 2 is the third name, "Charger Only", and the
                // press writes that mode to the inverter.
                list.press(2);
                Assert.Equal("Charger Only", list.Current);
                Assert.Equal(VictronInverter.cChargerOnly, inverter.Mode);
                Assert.Equal(new[] { "update Victron Inverter True" }, gx.Take());

                // Neither a mode outside 1..4 is written nor is the written one lost on the next read.
                Assert.False(gx.victron.setMode(0));
                // The poll leaves the Mode that was just written in place.
                gx.victron.pollingUpdate();
                Assert.Equal(new[] { "status" }, gx.Take());
                Assert.Equal(VictronInverter.cChargerOnly, inverter.Mode);

                // With nothing listening on the Modbus port the write for button 1 ("Off") fails,
                // so an error is reported, the inverter is updated again and Mode stays at Charger
                // Only.
                gx.victron.ModbusPort = GX.DeadPort();
                list.press(1);
                List<string> events = gx.Take();
                Assert.StartsWith("error Victron GX could not be set to Off", events[0]);
                Assert.Equal("update Victron Inverter True", events[1]);
                Assert.Equal(VictronInverter.cChargerOnly, inverter.Mode);

                // A re-link that finds no VE.Bus unit keeps the inverter but writes no mode to unit 0.
                using (GX noInverter = new GX(line => !line.StartsWith("228 ")))
                {
                    // Captures the server's traffic so the test can show that no write reached it.
                    StringWriter log = new StringWriter();
                    noInverter.server.log = log;
                    gx.victron.Link("127.0.0.1", noInverter.server.Port);
                    Assert.False(gx.victron.setMode(VictronInverter.cOff));
                    Assert.DoesNotContain("write", log.ToString());
                }
            }
        }

        [Fact]
        public void CheckAddressTellsAGXFromARefusalAndFromNothing()
        {
            using (GX gx = new GX())
            using (GX refusing = new GX(line => !line.StartsWith("100 ")))
            {
                // True for a server that answers unit 100, false for one whose unit 100 registers
                // are dropped, and null both when nothing listens and when the host is blank.
                Assert.True(gx.victron.checkAddress("127.0.0.1", gx.server.Port));
                Assert.False(gx.victron.checkAddress("127.0.0.1", refusing.server.Port));
                Assert.Null(gx.victron.checkAddress("127.0.0.1", GX.DeadPort()));
                Assert.Null(gx.victron.checkAddress(" ", gx.server.Port));
            }
        }

        [Fact]
        public void ErrorsAreReportedOncePerLink()
        {
            using (GX refusing = new GX(line => !line.StartsWith("100 ")))
            {
                // An empty address raises only onInvalidIP, and Link returns false.
                Assert.False(refusing.victron.Link("", refusing.server.Port));
                Assert.Equal(new[] { "invalid" }, refusing.Take());

                // No error is reported by Link itself; the poll after it reports one error naming
                // the address, unit 100 and the Modbus exception text.
                Assert.False(refusing.Link());
                refusing.victron.pollingUpdate();
                Assert.Equal(new[] { "error Victron at 127.0.0.1:" + refusing.server.Port
                    + " unit 100 is not a Victron device on this address: Gateway Target Device Failed to Respond" }, refusing.Take());
            }

            using (GX noInverter = new GX(line => !line.StartsWith("228 ")))
            {
                // Link succeeds without unit 228. Take here collects both the Link and the poll,
                // hence two status events and a single control-block error.
                Assert.True(noInverter.Link());
                noInverter.victron.pollingUpdate();
                List<string> events = noInverter.Take();
                Assert.Single(events, e => e.StartsWith("error ") && e.Contains("refused the control block"));
                Assert.Equal(2, events.Count(e => e == "status"));
                Assert.DoesNotContain("add Victron Inverter", events);
                Assert.Null(noInverter.victron.Inverter);
            }
        }

        [Fact]
        public void FailedPollsAndDisposeMarkTheDevicesUnavailable()
        {
            using (GX gx = new GX())
            {
                gx.Link();
                gx.Take();
                // Kept so the working port can be restored after the failed polls.
                int port = gx.victron.ModbusPort;

                gx.victron.ModbusPort = GX.DeadPort();
                // Two failed polls raise nothing; the third marks all six devices unavailable.
                gx.victron.pollingUpdate();
                gx.victron.pollingUpdate();
                Assert.Empty(gx.Take());
                gx.victron.pollingUpdate();
                Assert.Equal(each("update ID False"), gx.Take());

                gx.victron.ModbusPort = port;
                gx.victron.pollingUpdate();
                // The devices come back in any order, followed by onStatus.
                Assert.Equal(each("update ID True").OrderBy(e => e).Append("status"), gx.Take().OrderBy(e => e == "status").ThenBy(e => e));

                // Dispose marks all six devices unavailable again.
                gx.victron.Dispose();
                Assert.Equal(each("update ID False"), gx.Take());
            }
        }
    }
}
