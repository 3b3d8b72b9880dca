/*
 * The readings a sensor shows. Setting a value marks it reported, so a caller can tell a first
 * reading from an unchanged one.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECPowerMeter
    {
        /// <summary>
        /// Each setter also raises its Reported flag, and nothing here clears one. Once a value has
        /// been set, its flag stays true for the life of the meter, even when the value set was 0.
        /// </summary>
        private double powerValue;
        public double power { get { return powerValue; } set { powerValue = value; powerSet = true; } }

        private double voltageValue;
        public double voltage { get { return voltageValue; } set { voltageValue = value; voltageSet = true; } }

        private double amperageValue;
        public double amperage { get { return amperageValue; } set { amperageValue = value; amperageSet = true; } }

        private bool powerSet;
        public bool powerReported { get { return powerSet; } }

        private bool voltageSet;
        public bool voltageReported { get { return voltageSet; } }

        private bool amperageSet;
        public bool amperageReported { get { return amperageSet; } }

        /// <summary>
        /// The has flags do not depend on the reported flags. They are set from outside to say
        /// which readings the sensor offers. A reading can be offered and not yet reported.
        /// </summary>
        private bool showsPower;
        public bool hasPower { get { return showsPower; } set { showsPower = value; } }

        private bool showsVoltage;
        public bool hasVoltage { get { return showsVoltage; } set { showsVoltage = value; } }

        private bool showsAmperage;
        public bool hasAmperage { get { return showsAmperage; } set { showsAmperage = value; } }
    }
}
