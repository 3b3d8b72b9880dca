/*
 * An interlocked button list: one button at a time is the current one. A press makes the pressed
 * button current before the press is passed on; setMode makes the button with a given text
 * current, which is how the host shows what the device reports.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private int selected = -1;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, int coverType, int width, string item, int number)
            : base(owner, coverType, width, item, number)
        {
        }

        /// <summary>
        /// Text of the current button, or null when none is current.
        /// </summary>
        public string Current { get { return (selected >= 0) ? Texts[selected] : null; } }

        public override void press(int index)
        {
            if (index < 0 || index >= Texts.Length) return;
            selected = index;
            base.press(index);
        }

        public void setMode(string mode)
        {
            selected = string.IsNullOrEmpty(mode) ? -1 : Array.IndexOf(Texts, mode);
        }
    }
}
