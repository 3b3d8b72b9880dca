/*
 * A device chosen from a list of buttons. The host's list passes a press on to setPress; current is
 * the position the device itself reports.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        private bool press;
        public bool usePress { get { return press; } protected set { press = value; } }

        private bool showsCurrent;
        public bool hasCurrent { get { return showsCurrent; } protected set { showsCurrent = value; } }

        private int position = -1;
        public int current { get { return position; } protected set { position = value; } }

        private int cover;
        public int coverType { get { return cover; } protected set { cover = value; } }

        public virtual void setPress(int index, string[] values)
        { }
    }
}
