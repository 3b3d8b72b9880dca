/*
 * Makes the button-list device use an interlocked list, which reports its current choice and takes
 * mode changes, with console logging.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
            : base(owner, device, item, number)
        {
        }
        
        /// <summary>
        /// Overrides the list factory so _list holds an interlocked list built with the device's
        /// cover type.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke("newListInterlock " + Device().Name + " : " + item + " : " + number);
            return new CPLLCSDKExtensionUIListInterlock(Owner(), ListDevice().coverType, 100, item, number);
        }

        public string Current{
            get{
                // Returns an empty string when _list is not an interlocked list or its Current is
                // null.
                return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            }
        }
        
        public void setMode(string mode){
            // This is logged even when _list is not interlocked and the mode goes nowhere.
            onConsole?.Invoke("setMode " + Device().Name + " : " + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
