using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace corelib.util
{
    public static class Utils
    {
        /// <summary>
        /// Android's USB tethering puts the PC in 192.168.42.0/24, with the phone at .129.
        /// </summary>
        private const string USB_SUBNET = "192.168.42.";
        private const string USB_PHONE_ADDRESS = USB_SUBNET + "129";

        /// <summary>
        /// The phone's address when one of this machine's interfaces is on a USB-tethering link,
        /// else null.
        /// </summary>
        public static string getUsbAddress()
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation addr in ni.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork &&
                        usbSubNetMatch(addr.Address.ToString()))
                    {
                        return USB_PHONE_ADDRESS;
                    }
                }
            }
            return null;
        }

        public static bool usbSubNetMatch(string ip)
        {
            return ip != null && ip.StartsWith(USB_SUBNET);
        }

        /// <summary>
        /// The handshake code: the CRC-32 of the phone's reference followed by the library tag, in
        /// hex. A missing reference counts as empty.
        /// </summary>
        public static string getKey(string reference, string lib)
        {
            return new CRC32().ComputeChecksum(Encoding.UTF8.GetBytes((reference ?? "") + lib)).ToString("x8");
        }

        /// <summary>
        /// Whether something on this machine listens on the port, over TCP or UDP.
        /// </summary>
        public static bool checkPortInUse(bool tcp, int port)
        {
            IPGlobalProperties props = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] listeners = tcp ? props.GetActiveTcpListeners() : props.GetActiveUdpListeners();
            return listeners.Any(l => l.Port == port);
        }

        /// <summary>
        /// AUTO gives fake 3D to a single view, and none to a picture at least twice as wide as
        /// high, which already holds two views side by side.
        /// </summary>
        public static bool determineFake3d(DataStructs.Fake3DMode mode, int width, int height)
        {
            switch (mode)
            {
                case DataStructs.Fake3DMode.ENABLED:
                    return true;
                case DataStructs.Fake3DMode.DISABLED:
                    return false;
                default:
                    return width < height * 2;
            }
        }
    }
}
