/*
 * Base of a controller that the host drives: its events, its link state and the identity of the
 * device it talks to. Derived controllers raise the events and fill the identity as they poll.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseActions
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onInvalidIP;
        public Action onBegin;
        public Action onEnd;
        public Action<string> onError;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;

        private bool linked;
        public bool isLinked { get { return linked; } protected set { linked = value; } }

        private bool online;
        public bool isOnline { get { return online; } protected set { online = value; } }

        private string address = string.Empty;
        public string Address { get { return address; } protected set { address = value; } }

        private string serialNumber = string.Empty;
        public string SerialNumber { get { return serialNumber; } protected set { serialNumber = value; } }

        private string mac = string.Empty;
        public string MAC { get { return mac; } protected set { mac = value; } }

        private string model = string.Empty;
        public string Model { get { return model; } protected set { model = value; } }

        private string firmwareVersion = string.Empty;
        public string FirmwareVersion { get { return firmwareVersion; } protected set { firmwareVersion = value; } }

        private int polling = 10;
        /// <summary>
        /// Seconds between polls once linked.
        /// </summary>
        public int pollingSeconds { get { return polling; } set { polling = value; } }

        public virtual void Dispose()
        { }
    }
}
