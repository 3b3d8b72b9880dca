/*
 * The console start: typed commands through Program's command loop against the GX stand-in.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Runs Program with the GX server's address as arguments and a script of typed commands, then
    /// searches the captured console text for the lines each command prints. The script covers a
    /// valid mode change, an unknown mode, an address check and an unknown command.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void TypedCommandsDriveTheDriver()
        {
            using (GX gx = new GX())
            {
                string port = gx.server.Port.ToString();
                StringWriter output = new StringWriter();
                new Program(output).Run(new[] { "127.0.0.1", port },
                    new StringReader("mode charger only\nmode fast\ncheck 127.0.0.1 " + port + "\nbogus\nquit\nrefresh\n"));

                string text = output.ToString();
                Assert.Contains("link True", text);
                Assert.Contains("add Victron Inverter  Inverter/Charger  On  Inverting  available=True  list=On", text);
                Assert.Contains("update Victron Inverter  Inverter/Charger  Charger Only  Inverting  available=True  list=Charger Only", text);
                Assert.Contains("unknown mode 'fast'", text);
                Assert.Contains("check 127.0.0.1 true", text);
                // "commands: " must appear exactly twice in the whole output.
                Assert.Equal(2, Regex.Matches(text, "commands: ").Count);
                // The output ends with the inverter shown unavailable, the state that disposing
                // the driver reports.
                Assert.EndsWith("update Victron Inverter  Inverter/Charger  Charger Only  Inverting  available=False  list=Charger Only"
                    + output.NewLine, text);
            }
        }
    }
}
