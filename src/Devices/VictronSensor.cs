/*
 * Provides a read-only power gauge for the controller. Each poll passes a reading to update, which
 * stores it on powerMeter and tells the controller whether anything changed so it knows to raise
 * onUpdate. The four-value overload, used for the battery, also tracks level, voltage and current.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    public class VictronSensor : SOLNOTECSensorDevice
    {
        private SOLNOTECVictron controller;
        public SOLNOTECVictron Controller { get { return controller; } private set { controller = value; } }

        public VictronSensor(SOLNOTECVictron controller, string id, string name)
        {
            Controller = controller;

            ID = id;
            Name = name;
            Address = controller.Address;
            Manufacturer = SOLNOTECVictron.cManufacturer;

            hasTransition = false;

            isReadOnly = true;
        }

        internal bool update(double power)
        {
            // Counts as a change when no power has been reported yet or the value differs;
            // lastSeen moves only on a change.
            onConsole?.Invoke("==========  update(" + ID + ")  value=" + power);

            bool changed = !powerMeter.powerReported || powerMeter.power != power;
            powerMeter.power = power;
            if (changed) lastSeen = DateTime.Now;
            return changed;
        }

        internal bool update(int level, double power, double voltage, double current)
        {
            // Voltage and current are rounded to 2 and 1 decimals before comparing, so the same
            // reading at that precision is not a change. isOn is true only for positive power; for
            // example, -300 turns it off.
            onConsole?.Invoke("==========  update(" + ID + ")  level=" + level + " value=" + power
                + " voltage=" + voltage + " current=" + current);

            bool changed = update(power);

            // Level is -1 when none is reported; the previous reading is kept.
            if (level >= 0)
            {
                changed |= !batteryLevelReported || batteryLevel != level;
                batteryLevel = level;
            }

            double roundedVoltage = Math.Round(voltage, 2);
            changed |= !powerMeter.voltageReported || powerMeter.voltage != roundedVoltage;
            powerMeter.voltage = roundedVoltage;

            double roundedCurrent = Math.Round(current, 1);
            changed |= !powerMeter.amperageReported || powerMeter.amperage != roundedCurrent;
            powerMeter.amperage = roundedCurrent;

            isOn = power > 0;

            if (changed) lastSeen = DateTime.Now;
            return changed;
        }
    }
}
