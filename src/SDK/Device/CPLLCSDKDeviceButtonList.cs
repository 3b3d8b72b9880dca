/*
 * Shows a list-button device to its owner as a list of buttons. A press on the list is passed on
 * to the device's setPress with the texts of the buttons.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECListButtonsDevice device;
        protected CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
        {
            this.owner = owner;
            this.device = device;
            _list = newList(item, number);
            _list.onPress = (index, values) => ListDevice().setPress(index, values);
        }

        public ICPLLCOwner Owner() { return owner; }

        public SOLNOTECBaseDevice Device() { return device; }

        public SOLNOTECListButtonsDevice ListDevice() { return device; }

        /// <summary>
        /// Presses the button at index, as the owner's user would.
        /// </summary>
        public void press(int index)
        {
            onConsole?.Invoke("press " + Device().Name + " : " + index);
            _list.press(index);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(Owner(), ListDevice().coverType, 100, item, number);
        }
    }
}
