/*
 * A read-only device that shows a power meter and, where it has one, a battery level. Setting the
 * level marks it reported, as the power meter does for its values.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
    {
        private readonly SOLNOTECPowerMeter meter = new SOLNOTECPowerMeter();
        public SOLNOTECPowerMeter powerMeter { get { return meter; } }

        private int level;
        public int batteryLevel { get { return level; } set { level = value; levelReported = true; } }

        private bool levelReported;
        public bool batteryLevelReported { get { return levelReported; } }

        private bool hasLevel;
        public bool hasBatteryLevel { get { return hasLevel; } set { hasLevel = value; } }
    }
}
