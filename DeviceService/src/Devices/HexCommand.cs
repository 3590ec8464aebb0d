/*
 * Sends the text of its first argument as raw ASCII with no 0x02 or CR LF framing; Result is
 * always null.
 */
using DeviceService.Helpers;
using System.Text;

namespace DeviceService.Devices
{
    public class HexCommand : SerialCommand, iSerialCommand
    {
        public iUCBResponse Result { get { return null; } }

        public bool Etx { get { return false; } }

        public object[] Arguments { get; set; }

        public string Name { get { return "HEX"; } }

        public HexCommand(params object[] args)
        {
            Arguments = args;
            timeout = 1000;
            // The params array becomes the format arguments, so {0} takes only the first element
            // and later ones are ignored.
            command = Encoding.ASCII.GetBytes(string.Format("{0}", Arguments));
        }
    }
}
