/*
 * The console start: creates one SOLNOTECVictron, prints each of its events as a line, shows the
 * inverter's mode on an interlocked button list, and runs typed commands, one a line.
 * Usage: SOLNOTEC [HOST [PORT [UNIT]]]
 */
using System;
using System.IO;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC
{
    /// <summary>
    /// Program implements the empty ICPLLCOwner only so that it can be passed as the owner of the
    /// mode button list.
    /// </summary>
    public class Program : ICPLLCOwner
    {
        public const string cHelp = "commands: link HOST [PORT [UNIT]] | check HOST [PORT] | mode NAME | refresh | unlink | log on|off | quit";

        /// <summary>
        /// The single controller lives as long as the program. Both unlink and the end of Run call
        /// its Dispose, but the object is never replaced.
        /// </summary>
        private readonly SOLNOTECVictron victron = new SOLNOTECVictron();
        private readonly TextWriter output;
        /// <summary>
        /// modeList stays null until the first inverter is announced. The mode command checks this
        /// before it presses.
        /// </summary>
        private CPLLCSDKDeviceListInterlock modeList;

        public static void Main(string[] args)
        {
            new Program(Console.Out).Run(args, Console.In);
        }

        public Program(TextWriter output)
        {
            // TextWriter.Synchronized makes each write to the shared writer thread-safe. Lines
            // from the controller's event handlers and from the command loop therefore cannot
            // corrupt each other.
            this.output = TextWriter.Synchronized(output);

            // The handlers are attached in the constructor, before Run, so the link made from the
            // command-line arguments already reports through them.
            victron.onAdd = device => show("add", device);
            victron.onUpdate = device => show("update", device);
            victron.onStatus = v => print("status " + v + "  " + v.Model + "  MAC " + v.MAC + "  firmware " + v.FirmwareVersion);
            victron.onError = text => print("error " + text);
            victron.onInvalidIP = () => print("invalid address '" + victron.Address + "'");
            victron.onException = (where, ex) => print("exception " + where + ": " + ex.Message);
        }

        /// <summary>
        /// Links to the host given in args, if any, then runs commands from input until quit or its end.
        /// </summary>
        public void Run(string[] args, TextReader input)
        {
            // The arguments are joined back into a link command. For example, args {"gx", "502",
            // "100"} runs as "link gx 502 100".
            if (args.Length > 0) execute("link " + string.Join(" ", args));
            print(cHelp);

            string line;
            // The loop stops at the end of input, when ReadLine gives null, or when execute
            // returns false for quit. In both cases the controller is disposed afterwards.
            while ((line = input.ReadLine()) != null && execute(line))
            { }
            victron.Dispose();
        }

        private bool execute(string line)
        {
            // Empty entries are dropped, so a blank line gives no words and matches the "" case.
            // Only the command word is lowercased; the arguments keep their case.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch ((words.Length > 0) ? words[0].ToLowerInvariant() : string.Empty)
            {
                // The when guards send a command that lacks its argument to default, which prints
                // the help. A missing or non-numeric port or unit becomes 0 through number.
                case "link" when words.Length > 1:
                    print("link " + victron.Link(words[1], number(words, 2), number(words, 3)));
                    break;
                case "check" when words.Length > 1:
                    bool? found = victron.checkAddress(words[1], number(words, 2));
                    print("check " + words[1] + " " + (found.HasValue ? found.Value.ToString().ToLowerInvariant() : "unknown"));
                    break;
                case "mode" when words.Length > 1:
                    // The remaining words are joined back together, so a mode name with spaces
                    // works. For example, "mode a  b" gives "a b", which is then matched against
                    // Names without regard to case.
                    string name = string.Join(" ", words.Skip(1));
                    int index = VictronInverter.Names().FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                    if (modeList == null) print("no inverter yet");
                    else if (index < 0) print("unknown mode '" + name + "'; modes: " + string.Join(", ", VictronInverter.Names()));
                    else modeList.press(index);
                    break;
                case "refresh":
                    victron.Refresh();
                    break;
                case "unlink":
                    victron.Dispose();
                    break;
                // Only the exact words "on" and "off" match, so "log ON" prints the help. Any
                // other value, including "off", passes null to setConsole.
                case "log" when words.Length == 2 && (words[1] == "on" || words[1] == "off"):
                    // The cast gives the conditional expression a type. A method group and null
                    // alone have no common type.
                    victron.setConsole((words[1] == "on") ? print : (Action<string>)null);
                    break;
                case "quit":
                    return false;
                case "":
                    break;
                default:
                    print(cHelp);
                    break;
            }
            return true;
        }

        private void show(string what, SOLNOTECBaseDevice device)
        {
            string shows;
            VictronSensor sensor = device as VictronSensor;
            // Any device that is not the inverter is handled as a VictronSensor.
            if (device is VictronInverter inverter)
            {
                // The list is built when the inverter is first announced and then follows the mode
                // it reports, which also undoes a press whose write was refused.
                if (modeList == null || modeList.Device() != inverter)
                    modeList = new CPLLCSDKDeviceListInterlock(this, inverter, string.Join(",", VictronInverter.Names()), VictronInverter.cModes.Length);
                // Current is null when the reported mode text matches no button text, and the line
                // then shows "list=" with nothing after it.
                modeList.setMode(VictronInverter.modeText(inverter.Mode));
                shows = inverter + "  list=" + modeList.Current;
            }
            else if (sensor.hasBatteryLevel)
                shows = string.Format("{0}%  {1} V  {2} A  {3} W  available={4}", sensor.batteryLevel, sensor.powerMeter.voltage,
                    sensor.powerMeter.amperage, sensor.powerMeter.power, sensor.isAvailable);
            else
                shows = string.Format("{0} W  available={1}", sensor.powerMeter.power, sensor.isAvailable);

            print(what + " " + device.ID + "  " + device.Name + "  " + shows);
        }

        private void print(string line)
        {
            output.WriteLine(line);
        }

        /// <summary>
        /// number returns 0 when the index is past the end or the word is not an integer. For
        /// example, in "link h x", both the port and the unit are 0.
        /// </summary>
        private static int number(string[] words, int index)
        {
            int value;
            return (index < words.Length && int.TryParse(words[index], out value)) ? value : 0;
        }
    }
}
