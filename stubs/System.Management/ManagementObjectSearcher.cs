// Stand-in for WMI (System.Management), which exists only on Windows. It serves the Plug and Play
// list that Comm_port_COM searches: every line of the environment variable PELREBEX_PNP_CAPTIONS is
// the caption of one device, e.g. "JLink CDC UART Port (/dev/ttyACM0)". The query is not parsed;
// every listed device counts as a Win32_PnPEntity.
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementBaseObject[] Get()
        {
            string captions = Environment.GetEnvironmentVariable("PELREBEX_PNP_CAPTIONS") ?? "";
            return captions.Split('\n')
                .Select(caption => caption.Trim())
                .Where(caption => caption.Length != 0)
                .Select(caption => new ManagementBaseObject(caption))
                .ToArray();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly string caption;

        internal ManagementBaseObject(string caption)
        {
            this.caption = caption;
        }

        /// <summary>
        /// Only the device's Caption is known; any other property reads as null.
        /// </summary>
        public object this[string propertyName]
        {
            get { return propertyName == "Caption" ? caption : null; }
        }
    }
}
