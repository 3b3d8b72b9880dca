/*
 * Models the VE.Bus inverter/charger as a list-button device. A press index from the host selects
 * a mode from cModes and is passed to the controller's setMode, while each poll feeds the raw
 * control block into update. update and applyMode keep Mode, the list position current and isOn in
 * step, and report a change only when something the host shows differs.
 */
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    // The inverter/charger, reached through its VE.Bus unit. Power switching
    // is a holding write of the mode value; state and mode are read on the
    // same poll as the measurements. cModes lists the settable modes in the
    // order the press controls index by.
    public class VictronInverter : SOLNOTECListButtonsDevice
    {
        /// <summary>
        /// Mode values written to and read from the inverter; setMode accepts only the range
        /// cChargerOnly to cOff.
        /// </summary>
        public const int cChargerOnly = 1;
        public const int cInverterOnly = 2;
        public const int cOn = 3;
        public const int cOff = 4;

        /// <summary>
        /// Index 0 is On, so Names() and setPress line up; for example, index 2 sends cChargerOnly
        /// (1).
        /// </summary>
        public static readonly int[] cModes = { cOn, cOff, cChargerOnly, cInverterOnly };

        private SOLNOTECVictron controller;
        public SOLNOTECVictron Controller { get { return controller; } private set { controller = value; } }

        private byte unit;
        public byte Unit { get { return unit; } private set { unit = value; } }

        private int mode;
        public int Mode { get { return mode; } private set { mode = value; } }

        private int state = -1;
        public int State { get { return state; } private set { state = value; } }

        private int error;
        public int Error { get { return error; } private set { error = value; } }

        private double outputPower;
        public double OutputPower { get { return outputPower; } private set { outputPower = value; } }

        /// <summary>
        /// Set by setMode after a failed write and cleared by the next update, which makes that
        /// poll report the inverter as changed; volatile because setMode sets it outside modbusLock
        /// while the poll clears it inside.
        /// </summary>
        internal volatile bool forceUpdate;

        public VictronInverter(SOLNOTECVictron controller, byte unit)
        {
            Controller = controller;
            Unit = unit;

            ID = "Victron Inverter";
            Name = "Inverter/Charger";
            // The address is copied once, at construction.
            Address = controller.Address;
            Manufacturer = SOLNOTECVictron.cManufacturer;
            Model = "VE.Bus Inverter/Charger";

            usePress = true;
            hasCurrent = true;
            isInitialized = true;
        }

        public override string ToString()
        {
            return string.Format("{0}  {1}  available={2}", modeText(Mode), StateText, isAvailable);
        }

        public static List<string> Names()
        {
            return cModes.Select(m => modeText(m)).ToList();
        }

        public static string modeText(int mode)
        {
            switch (mode)
            {
                case cChargerOnly: return "Charger Only";
                case cInverterOnly: return "Inverter Only";
                case cOn: return "On";
                case cOff: return "Off";
            }
            return string.Empty;
        }

        public string StateText
        {
            get
            {
                // Unlisted states give an empty string, as modeText does for unknown modes.
                switch (State)
                {
                    case 0: return "Off";
                    case 1: return "Low Power";
                    case 2: return "Fault";
                    case 3: return "Bulk";
                    case 4: return "Absorption";
                    case 5: return "Float";
                    case 6: return "Storage";
                    case 7: return "Equalise";
                    case 8: return "Passthru";
                    case 9: return "Inverting";
                    case 10: return "Power assist";
                    case 11: return "Power supply";
                    case 244: return "ESS";
                    case 252: return "External control";
                }
                return string.Empty;
            }
        }

        public override void setPress(int index, string[] values)
        {
            onConsole?.Invoke("==========  setPress(" + index + ")");

            // Out-of-range indexes are ignored; valid ones become a Modbus write through the
            // controller.
            if (index < 0 || index >= cModes.Length) return;
            Controller.setMode(cModes[index]);
        }

        internal bool applyMode(int newMode)
        {
            // Returns true only when the mode differs from the last one. Example: 3 gives current
            // 0 and isOn true, 4 gives current 1 and isOn false, and an unlisted 9 gives current
            // -1 and isOn true.
            onConsole?.Invoke("==========  applyMode(" + newMode + ")");

            bool changed = Mode != newMode;
            Mode = newMode;

            // current is the position in cModes (-1 if the mode is not in it).
            current = System.Array.IndexOf(cModes, newMode);
            isOn = (newMode != cOff);

            return changed;
        }

        internal bool update(ushort[] values)
        {
            // Slots 20..22 are summed as signed values times ten; for example, 150, 0xFFF6 and
            // 32767 give 1500 - 100 + 0 = 1400. Slots 28, 29 and 30 give state, error and mode.
            // applyMode runs first so mode, current and isOn follow every poll, and the
            // comparisons use the old values before the fields are overwritten.
            onConsole?.Invoke(ID);

            double power = 0;
            for (int i = 20; i < 23; i++)
                power += SOLNOTECVictron.toSigned(values[i]) * 10d;

            ushort newState = values[28];
            ushort newError = values[29];

            bool forced = System.Threading.Interlocked.Exchange(ref forceUpdate, false);
            bool changed = applyMode(values[30]) | (State != newState || Error != newError
                || OutputPower != power || forced);

            state = newState;
            error = newError;
            outputPower = power;

            return changed;
        }
    }
}
