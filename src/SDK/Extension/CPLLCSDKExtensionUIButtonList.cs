/*
 * A list of buttons shown for an owner. The texts of the buttons are the comma-separated parts of
 * item, one a button; a press by index goes to onPress.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        public Action<int, string[]> onPress;

        private readonly string[] texts;
        public string[] Texts { get { return texts; } }

        /// <summary>
        /// Builds number buttons; a button past the last part of item has no text.
        /// </summary>
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, int coverType, int width, string item, int number)
        {
            string[] parts = (item ?? string.Empty).Split(',');
            texts = Enumerable.Range(0, number).Select(i => i < parts.Length ? parts[i].Trim() : string.Empty).ToArray();
        }

        public virtual void press(int index)
        {
            if (index < 0 || index >= texts.Length) return;
            onPress?.Invoke(index, texts);
        }
    }
}
