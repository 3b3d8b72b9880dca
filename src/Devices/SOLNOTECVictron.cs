/*
 * Polls a GX device over Modbus TCP and turns its system, battery and VE.Bus registers into sensor
 * and inverter devices for the host. Link resets state, runs a first check, and then hands later
 * polls to a SOLNOTECPolling timer whose callback is pollingUpdate. Every poll and every mode
 * write runs under modbusLock on its own short-lived connection. A generation counter, bumped by
 * Link and Dispose, lets a poll still in flight notice it has gone stale and drop its results.
 * Devices are created lazily as their readings appear and are announced through onAdd. After that
 * they are reported through onUpdate only when a value or their availability changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECVictron : SOLNOTECBaseActions
    {
        public const int cPort = 502;
        public const string cManufacturer = "Victron Energy";
        /// <summary>
        /// Modbus unit id used for every system, battery and identity read; the inverter is read on
        /// a VE.Bus unit instead.
        /// </summary>
        public const byte cSystem = 100;
        /// <summary>
        /// Candidate VE.Bus unit ids, tried in this order when Link was given no unit; the first
        /// that answers the control block read is kept.
        /// </summary>
        public static readonly byte[] cVEBusUnits = { 227, 228, 242, 246, 239 };

        private int modbusPort = cPort;
        public int ModbusPort { get { return modbusPort; } set { modbusPort = value; } }

        private int timeout = 3;
        /// <summary>
        /// Seconds for each Modbus reply timeout in polls and mode writes; values under 1 are
        /// raised to 1 second where used.
        /// </summary>
        public int timeoutSeconds { get { return timeout; } set { timeout = value; } }

        private byte veBusUnit;
        /// <summary>
        /// Zero means not yet known, which makes readInverter scan cVEBusUnits; set by Link from
        /// its argument or by that scan.
        /// </summary>
        public byte VEBusUnit { get { return veBusUnit; } private set { veBusUnit = value; } }

        private string name = cManufacturer;
        public string Name { get { return name; } private set { name = value; } }

        public Action<SOLNOTECVictron> onStatus;

        private VictronSensor solar;
        public VictronSensor Solar { get { return solar; } private set { solar = value; } }

        private VictronSensor gridImport;
        public VictronSensor GridImport { get { return gridImport; } private set { gridImport = value; } }

        private VictronSensor gridExport;
        public VictronSensor GridExport { get { return gridExport; } private set { gridExport = value; } }

        private VictronSensor houseUse;
        public VictronSensor HouseUse { get { return houseUse; } private set { houseUse = value; } }

        private VictronSensor battery;
        public VictronSensor Battery { get { return battery; } private set { battery = value; } }

        private VictronInverter inverter;
        public VictronInverter Inverter { get { return inverter; } private set { inverter = value; } }

        /// <summary>
        /// Signed copy of system block slot 26 from the last poll, -1 until read; a value of 1 or 3
        /// lets the grid sensors be created.
        /// </summary>
        private int inputSource = -1;
        public int InputSource { get { return inputSource; } private set { inputSource = value; } }

        /// <summary>
        /// Battery block slot 4 from the last poll, left at -1 until a battery device exists.
        /// </summary>
        private int batteryState = -1;
        public int BatteryState { get { return batteryState; } private set { batteryState = value; } }

        private SOLNOTECPolling polling;
        /// <summary>
        /// Bumped by Link and Dispose; a poll compares its captured copy with this to learn it has
        /// been overtaken, and volatile lets polls read it without taking linkLock.
        /// </summary>
        private volatile int generation;
        // Latches the address error once, so a gateway that keeps returning it
        // every poll does not log it each time. Cleared on re-link.
        private bool addressErrorReported;
        /// <summary>
        /// Consecutive failed polls, reset on success; devices are marked unavailable when it
        /// reaches exactly 3, so that happens once per run of failures.
        /// </summary>
        private int failedPolls;
        /// <summary>
        /// VE.Bus unit passed to Link, or 0 for automatic discovery.
        /// </summary>
        private byte requestedUnit;
        /// <summary>
        /// Polls still to skip before the next VE.Bus unit scan, after every candidate refused.
        /// </summary>
        private int discoveryWait;
        /// <summary>
        /// Latches the refused-control-block error so it is raised once per link, and only while no
        /// inverter exists.
        /// </summary>
        private bool inverterErrorReported;

        /// <summary>
        /// Guards the generation bump and the isLinked transition.
        /// </summary>
        private readonly object linkLock = new object();
        /// <summary>
        /// Serialises all Modbus traffic and the state it fills: checkLink, setMode, and Link's
        /// reset of identity and discovery state.
        /// </summary>
        private readonly object modbusLock = new object();
        /// <summary>
        /// IDs already passed to onAdd; Link clears it but keeps the device objects, so existing
        /// devices are announced again after a re-link.
        /// </summary>
        private readonly HashSet<string> announced = new HashSet<string>();
        /// <summary>
        /// Devices seen in the current poll, rebuilt at the start of each checkLink; only these are
        /// marked available again.
        /// </summary>
        private readonly HashSet<SOLNOTECBaseDevice> present = new HashSet<SOLNOTECBaseDevice>();

        public SOLNOTECVictron()
        { }

        public override string ToString()
        {
            // Prefers the serial number once readIdentity has filled it, else the configured host.
            return (string.IsNullOrEmpty(SerialNumber)) ? "Victron " + Address : "Victron " + SerialNumber;
        }

        /// <summary>
        /// Devices created later receive onConsole in createSensor or readInverter, so only the
        /// polling object and existing devices need it set here.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke("==========  setConsole");
            if (polling != null) polling.onConsole = console;
            foreach (SOLNOTECBaseDevice device in devices())
                device.onConsole = console;
        }

        /// <summary>
        /// Returns whether the first check succeeded. Polling is started either way unless the host
        /// is empty, so a device that is down at link time is picked up by later polls. A vebusUnit
        /// outside 1..247 means discover the unit; for example, 300 becomes 0.
        /// </summary>
        public bool Link(string host, int port = 0, int vebusUnit = 0)
        {
            onConsole?.Invoke("==========  Link(" + host + ", " + port + ", " + vebusUnit + ")");

            try
            {
                // Stops any previous polling and marks its devices unavailable before state is
                // reset; the generation bump inside also voids any poll still running.
                Dispose();

                Address = host?.Trim() ?? string.Empty;
                if (port > 0) ModbusPort = port;
                requestedUnit = (vebusUnit > 0 && vebusUnit <= 247) ? (byte)vebusUnit : (byte)0;
                addressErrorReported = false;
                failedPolls = 0;
                // Taken so that a poll still holding the lock finishes before the identity and
                // discovery state it uses is cleared.
                lock (modbusLock)
                {
                    announced.Clear();
                    discoveryWait = 0;
                    inverterErrorReported = false;
                    SerialNumber = string.Empty;
                    VEBusUnit = requestedUnit;
                }

                int linkGeneration;
                // The captured value identifies this link; each stage below drops its results if a
                // later Link or Dispose has moved the counter on.
                lock (linkLock)
                    linkGeneration = ++generation;

                // Checked after the generation bump so an empty host still cancels the old link;
                // no polling is started in this case.
                if (Address == string.Empty)
                {
                    onInvalidIP?.Invoke();
                    return false;
                }

                bool linked = false;

                onBegin?.Invoke();
                try
                {
                    lock (modbusLock)
                        linked = checkLink(linkGeneration);
                }
                finally
                {
                    onEnd?.Invoke();
                }

                // Skipped when checkLink already raised the more specific address error, so the
                // user gets one message rather than two.
                if (!linked && !addressErrorReported)
                    onInvalidIP?.Invoke();

                polling = new SOLNOTECPolling
                {
                    onConsole = onConsole,
                    onException = onException,
                    onTimedout = pollingUpdate,
                    backoffMaximum = 300
                };
                polling.Start(pollingSeconds);
                // Reports the failed first attempt to the polling object, as pollingUpdate does
                // for later failures.
                if (!linked) polling.Failed();

                return linked;
            }
            catch (Exception ex)
            {
                onException?.Invoke("Victron.Link", ex);
            }

            return false;
        }

        ////////////////////////////////////////
        // null means unknown (no host, no connection, or a failed read without
        // a Modbus exception); false means the device answered with an exception.
        public bool? checkAddress(string host, int port = 0)
        {
            // Uses its own connection with a 2 second reply timeout and touches neither link state
            // nor modbusLock, so it can probe a host while a link is polling.
            onConsole?.Invoke("==========  checkAddress(" + host + ", " + port + ")");

            try
            {
                if (string.IsNullOrEmpty(host?.Trim()))
                    return null;

                using (SOLNOTECModbus modbus
                    = new SOLNOTECModbus { onConsole = onConsole, onException = onException, timeoutMs = 2000, connectTimeout = 3 })
                {
                    if (!modbus.Connect(host.Trim(), (port > 0) ? port : ModbusPort))
                        return null;

                    ushort[] values = modbus.ReadHolding(cSystem, 800, 6);
                    // Captured before Disconnect; non-zero means the device replied with a Modbus
                    // exception.
                    bool refused = modbus.lastException != 0;
                    modbus.Disconnect();

                    if (values != null) return true;

                    return (refused) ? false : null;
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("Victron.checkAddress", ex);
            }

            return null;
        }

        /// <summary>
        /// Timer callback set as onTimedout in Link.
        /// </summary>
        public void pollingUpdate()
        {
            onConsole?.Invoke("==========  pollingUpdate");

            bool ok;
            // Generation and the polling object are captured before waiting for modbusLock. If a
            // re-link happens meanwhile, the outcome is discarded and the new polling object never
            // sees this result.
            int linkGeneration = generation;
            SOLNOTECPolling current = polling;

            lock (modbusLock)
                ok = checkLink(linkGeneration);

            if (linkGeneration != generation)
                return;

            if (ok)
            {
                failedPolls = 0;
                current?.Succeeded();
            }
            else
            {
                failedPolls++;
                current?.Failed();

                // Using == rather than >= makes this fire once per run of failures; a later
                // successful poll marks present devices available again in checkLink.
                if (failedPolls == 3)
                    setAvailable(false);
            }
        }

        public void Refresh()
        {
            onConsole?.Invoke("==========  Refresh");
            polling?.PollNow();
        }

        public override void Dispose()
        {
            // Bumping generation first makes any poll in flight discard its results. setAvailable
            // runs while isLinked is still true, so the unavailable states are sent through
            // onUpdate.
            onConsole?.Invoke("==========  Dispose");
            try
            {
                lock (linkLock) generation++;

                polling?.Dispose();
                polling = null;
                if (isLinked) setAvailable(false);
                isLinked = false;
            }
            catch (Exception ex)
            {
                onException?.Invoke("==========  Dispose", ex);
            }
        }

        ////////////////////////////////////////
        public bool setMode(int mode)
        {
            // Writes mode to holding register 33 on the VE.Bus unit over a fresh connection. It
            // needs an inverter on a known unit, which a re-link forgets until a poll finds it
            // again, and accepts only cChargerOnly to cOff (1 to 4); anything else returns false
            // with no write.
            onConsole?.Invoke("==========  setMode(" + mode + ")");

            try
            {
                VictronInverter device = Inverter;
                if (device == null || VEBusUnit == 0 || mode < VictronInverter.cChargerOnly || mode > VictronInverter.cOff)
                    return false;

                bool written;
                string reason;
                lock (modbusLock)
                {
                    using (SOLNOTECModbus modbus = new SOLNOTECModbus { onConsole = onConsole, onException = onException,
                                timeoutMs = Math.Max(1, timeoutSeconds) * 1000, connectTimeout = 5 })
                    {
                        written = modbus.Connect(Address, ModbusPort)
                            && modbus.WriteSingle(VEBusUnit, 33, (ushort)mode);

                        // Prefers the Modbus exception text when the device replied with one,
                        // otherwise the connection or transport error.
                        reason = (modbus.lastException != 0) ? SOLNOTECModbus.exceptionText(modbus.lastException) : modbus.lastError;
                        modbus.Disconnect();
                    }
                }

                if (!written)
                {
                    onError?.Invoke(Name + " could not be set to " + VictronInverter.modeText(mode) + ": " + reason);
                    // Makes the next poll report the inverter even if unchanged, and sends its
                    // current, unchanged mode now so that controls showing the requested mode fall
                    // back.
                    device.forceUpdate = true;
                    onUpdate?.Invoke(device);
                    return false;
                }

                // Applies the written mode at once instead of waiting for the next poll; onUpdate
                // fires only when it differs from the mode last read.
                if (device.applyMode(mode))
                    onUpdate?.Invoke(device);

                return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke("Victron.setMode", ex);
            }

            return false;
        }

        private bool checkLink(int linkGeneration)
        {
            // Runs one full poll: it reads the system block, then the battery and inverter,
            // updates the devices, marks the link up, and raises onAdd, onUpdate and onStatus.
            // Callers hold modbusLock. It returns false on a failed connection or system read, an
            // exception, or a stale linkGeneration; battery and inverter read failures do not fail
            // the poll.
            onConsole?.Invoke("==========  checkLink(" + linkGeneration + ")  isLinked=" + isLinked);
            if (linkGeneration != generation) return false;

            List<SOLNOTECBaseDevice> changed = new List<SOLNOTECBaseDevice>();
            // present is a field, so it is touched only under modbusLock, which every caller
            // holds.
            present.Clear();

            using (SOLNOTECModbus modbus = new SOLNOTECModbus { onConsole = onConsole, onException = onException,
                        timeoutMs = Math.Max(1, timeoutSeconds) * 1000, connectTimeout = 5 })
            {
                try
                {
                    if (!modbus.Connect(Address, ModbusPort))
                        return false;

                    // The 27 registers from 800 feed slots 0..5 as identity text, 8..16 as summed
                    // PV, 17..19 as house use, 20..22 as signed grid values and 26 as the input
                    // source.
                    ushort[] values = modbus.ReadHolding(cSystem, 800, 27);
                    if (values == null)
                    {
                        onConsole?.Invoke("Victron read failed: " + modbus.lastError);
                        // Only a Modbus exception reply is reported, and only once per link;
                        // timeouts and refused connections just fail the poll.
                        if (modbus.lastException != 0 && !addressErrorReported)
                        {
                            onError?.Invoke("Victron at " + Address + ":" + ModbusPort
                                + " unit " + cSystem + " is not a Victron device on this address: "
                                + SOLNOTECModbus.exceptionText(modbus.lastException));
                            addressErrorReported = true;
                        }
                        return false;
                    }

                    // A stale poll must not overwrite the state of a re-link.
                    if (linkGeneration != generation) return false;

                    // Identity is read once per link, since Link clears SerialNumber.
                    if (string.IsNullOrEmpty(SerialNumber))
                        readIdentity(modbus, values);

                    // Example: PV slots 1200, 65535 and seven zeros give 1200 because toUnsigned
                    // counts 65535 as 0; grid slots 100, 0xFF9C and 50 give 100 - 100 + 50 = 50.
                    int pv = sumUnsigned(values, 8, 9);
                    int use = sumUnsigned(values, 17, 3);
                    int grid = sumSigned(values, 20, 3);

                    // The short cast turns 65535 into -1 rather than keeping 65535.
                    InputSource = (short)values[26];

                    ushort[] dcPv = modbus.ReadHolding(cSystem, 850, 1);
                    // Register 850 is added to the PV total when it reads; a failed read leaves
                    // the total from the system block.
                    if (dcPv != null) pv += toUnsigned(dcPv[0]);

                    if (Solar == null) Solar = createSensor("Victron Solar", "PV array power");
                    if (HouseUse == null) HouseUse = createSensor("Victron House", "House use");

                    if (Solar.update(pv)) changed.Add(Solar);
                    if (HouseUse.update(use)) changed.Add(HouseUse);
                    present.Add(Solar);
                    present.Add(HouseUse);

                    // The grid pair is created once the input source is 1 or 3 or the grid total
                    // is non-zero, and is then kept and reported every poll.
                    if (GridImport == null)
                    {
                        if (InputSource == 1 || InputSource == 3 || grid != 0)
                        {
                            GridImport = createSensor("Victron Grid Import", "Grid import");
                            GridExport = createSensor("Victron Grid Export", "Grid export");
                        }
                    }

                    if (GridImport != null)
                    {
                        // The signed grid total is split into two non-negative gauges: 50 gives
                        // import 50 and export 0, and -200 gives import 0 and export 200.
                        if (GridImport.update(Math.Max(0, grid))) changed.Add(GridImport);
                        if (GridExport.update(Math.Max(0, -grid))) changed.Add(GridExport);
                        present.Add(GridImport);
                        present.Add(GridExport);
                    }

                    // Battery and inverter read failures only leave those devices out of present;
                    // the poll still succeeds.
                    readBattery(modbus, changed);
                    if (linkGeneration != generation) return false;

                    readInverter(modbus, changed);
                }
                catch (Exception ex)
                {
                    onException?.Invoke("Victron.checkLink", ex);
                    return false;
                }
                finally
                {
                    modbus.Disconnect();
                }
            }

            // Re-checked here and again under linkLock so that, if Link or Dispose ran during the
            // reads, this stale poll cannot set isLinked or raise events.
            if (linkGeneration != generation) return false;

            lock (linkLock)
            {
                if (linkGeneration != generation) return false;

                if (!isLinked)
                {
                    isLinked = true;
                    isOnline = true;
                    onConsole?.Invoke(this.ToString() + " linked");
                }
            }

            if (linkGeneration != generation) return false;

            // Devices created this poll, or all devices after a re-link cleared announced, go out
            // through onAdd and are left out of this poll's onUpdate.
            List<SOLNOTECBaseDevice> added = devices().Where(device => !announced.Contains(device.ID)).ToList();
            foreach (SOLNOTECBaseDevice device in added)
                announced.Add(device.ID);

            // Devices made unavailable by failed polls or Dispose become available again once
            // seen, and count as changed so the host hears of it.
            foreach (SOLNOTECBaseDevice device in present)
            {
                if (device.isAvailable) continue;
                device.isAvailable = true;
                if (!changed.Contains(device)) changed.Add(device);
            }
            if (linkGeneration != generation) return false;

            foreach (SOLNOTECBaseDevice device in added)
                onAdd?.Invoke(device);

            foreach (SOLNOTECBaseDevice device in changed.Distinct().Where(device => !added.Contains(device)))
                onUpdate?.Invoke(device);

            // onStatus fires on every successful poll, whether or not anything changed.
            onStatus?.Invoke(this);

            return true;
        }

        private void readIdentity(SOLNOTECModbus modbus, ushort[] values)
        {
            // Slots 0..5 of the system block are read as text for the serial number, which also
            // fills MAC. Firmware comes from the two registers at 834: for example, 0x0312 and 5
            // give "3.18 5". A zero first register leaves FirmwareVersion unchanged.
            onConsole?.Invoke("==========  Victron identity");

            SerialNumber = SOLNOTECModbus.text(values, 0, 6);
            MAC = SerialNumber.ToUpperInvariant();
            Name = "Victron GX";
            Model = "GX Device";

            ushort[] firmware = modbus.ReadHolding(cSystem, 834, 2);
            if (firmware != null && firmware[0] != 0)
                FirmwareVersion = (firmware[0] >> 8) + "." + (firmware[0] & 0xFF)
                    + ((firmware[1] != 0) ? " " + firmware[1] : string.Empty);
        }

        private void readBattery(SOLNOTECModbus modbus, List<SOLNOTECBaseDevice> changed)
        {
            // Reads 7 registers from 840. The battery device is created only after a voltage above
            // 0 has been read, and once it exists it is updated every poll. Example: 523 gives
            // voltage 52.3, current 0xFFCE gives -5.0, and a level of 120 is capped at 100.
            onConsole?.Invoke("==========  Victron battery");

            ushort[] values = modbus.ReadHolding(cSystem, 840, 7);
            // A failed read leaves Battery out of present without changing it.
            if (values == null) return;

            double voltage = toUnsigned(values[0]) / 10d;
            if (Battery == null)
            {
                if (voltage <= 0) return;
                Battery = createSensor("Victron Battery", "Battery flow");
                Battery.hasBatteryLevel = true;
                Battery.powerMeter.hasVoltage = true;
                Battery.powerMeter.hasAmperage = true;
            }

            BatteryState = values[4];

            double current = toSigned(values[1]) / 10d;
            int power = toSigned(values[2]);
            // SoC reads 65535 when no value is available.
            int level = values[3] == 65535 ? -1 : Math.Min(100, (int)values[3]);

            if (Battery.update(level, power, voltage, current))
                changed.Add(Battery);
            present.Add(Battery);
        }

        private void readInverter(SOLNOTECModbus modbus, List<SOLNOTECBaseDevice> changed)
        {
            // With no unit known, candidates are tried in order. A Modbus exception moves on to
            // the next one, while a null read without an exception ends this poll's scan with no
            // back-off. If every candidate refuses, the next 10 polls skip the scan.
            onConsole?.Invoke("==========  inverter, VE.Bus unit " + VEBusUnit);

            ushort[] values = null;
            if (VEBusUnit == 0)
            {
                if (discoveryWait > 0) { discoveryWait--; return; }

                foreach (byte unit in cVEBusUnits)
                {
                    values = modbus.ReadHolding(unit, 3, 31);
                    if (values == null && modbus.lastException == 0) return;
                    if (values != null)
                    {
                        VEBusUnit = unit;
                        break;
                    }
                }

                if (values == null) discoveryWait = 10;
            }
            else
            {
                // A known unit is never re-scanned, even when its reads fail.
                values = modbus.ReadHolding(VEBusUnit, 3, 31);
            }

            if (values == null)
            {
                onConsole?.Invoke("VE.Bus unit " + VEBusUnit + " read failed: " + modbus.lastError);
                // Reported once per link and only before an inverter exists; later read failures
                // of a found inverter are only logged.
                if (modbus.lastException != 0 && Inverter == null && !inverterErrorReported)
                {
                    inverterErrorReported = true;
                    onError?.Invoke("Victron VE.Bus unit " + VEBusUnit + " refused the control block: "
                        + SOLNOTECModbus.exceptionText(modbus.lastException));
                }
                return;
            }

            // Created once per controller and kept across re-links.
            if (Inverter == null)
            {
                Inverter = new VictronInverter(this, VEBusUnit) { onConsole = onConsole };
                onConsole?.Invoke("Inverter found on VE.Bus unit " + VEBusUnit);
            }

            if (Inverter.update(values))
                changed.Add(Inverter);
            present.Add(Inverter);
        }

        private VictronSensor createSensor(string id, string sensorName)
        {
            onConsole?.Invoke("++++++++++  creating " + id);
            // The nested initializer sets hasPower on the sensor's existing powerMeter rather than
            // replacing it.
            return new VictronSensor(this, id, sensorName) { onConsole = onConsole, powerMeter = { hasPower = true } };
        }

        internal static int toUnsigned(ushort value)
        {
            // Maps 65535 to 0 and leaves every other value as is; for example, 1200 stays 1200.
            return value == 65535 ? 0 : value;
        }

        internal static int toSigned(ushort value)
        {
            // Maps 32767 to 0 and reads other values as two's complement; for example, 0xFF9C
            // gives -100 and 100 stays 100.
            return value == 32767 ? 0 : (short)value;
        }

        private static int sumUnsigned(ushort[] values, int start, int count)
        {
            int total = 0;
            for (int i = start; i < start + count; i++)
                total += toUnsigned(values[i]);
            return total;
        }

        private static int sumSigned(ushort[] values, int start, int count)
        {
            int total = 0;
            for (int i = start; i < start + count; i++)
                total += toSigned(values[i]);
            return total;
        }

        private IEnumerable<SOLNOTECBaseDevice> devices()
        {
            // Yields only the devices created so far, in a fixed order that also sets the order of
            // onAdd announcements.
            if (Solar != null) yield return Solar;
            if (GridImport != null) yield return GridImport;
            if (GridExport != null) yield return GridExport;
            if (HouseUse != null) yield return HouseUse;
            if (Battery != null) yield return Battery;
            if (Inverter != null) yield return Inverter;
        }

        private void setAvailable(bool available)
        {
            // Snapshots the list, skips devices already in the wanted state, and sends onUpdate
            // only while isLinked is true.
            onConsole?.Invoke("==========  Victron availability " + available);

            foreach (SOLNOTECBaseDevice device in devices().ToList())
            {
                if (device.isAvailable == available) continue;
                device.isAvailable = available;
                if (isLinked)
                    onUpdate?.Invoke(device);
            }
        }
    }
}
