/*
 * A device that a controller announces to the host through onAdd and reports through onUpdate.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Every string property starts as the empty string rather than null, so the host can join ID,
    /// Name and the rest into a line before a controller has filled them. All properties except
    /// isAvailable have protected setters, so only a derived controller device can change them.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        public Action<string> onConsole;

        private string id = string.Empty;
        public string ID { get { return id; } protected set { id = value; } }

        private string name = string.Empty;
        public string Name { get { return name; } protected set { name = value; } }

        private string address = string.Empty;
        public string Address { get { return address; } protected set { address = value; } }

        private string manufacturer = string.Empty;
        public string Manufacturer { get { return manufacturer; } protected set { manufacturer = value; } }

        private string model = string.Empty;
        public string Model { get { return model; } protected set { model = value; } }

        /// <summary>
        /// isAvailable is the only property here with a public setter, so code outside the derived
        /// classes can change it as well.
        /// </summary>
        private bool available = true;
        /// <summary>
        /// True until the controller marks the device otherwise.
        /// </summary>
        public bool isAvailable { get { return available; } set { available = value; } }

        private bool on;
        public bool isOn { get { return on; } protected set { on = value; } }

        private bool readOnly;
        public bool isReadOnly { get { return readOnly; } protected set { readOnly = value; } }

        private bool transition;
        public bool hasTransition { get { return transition; } protected set { transition = value; } }

        private bool initialized;
        public bool isInitialized { get { return initialized; } protected set { initialized = value; } }

        /// <summary>
        /// Until a derived class sets it, lastSeen is default(DateTime), which is
        /// DateTime.MinValue, and that marks a device that has never reported.
        /// </summary>
        private DateTime seen;
        public DateTime lastSeen { get { return seen; } protected set { seen = value; } }
    }
}
