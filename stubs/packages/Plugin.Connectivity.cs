// Stand-in for the Plugin.Connectivity package (network state).
// Holds only the members the app calls: connected while any network interface is up.
using System.Linq;
using System.Net.NetworkInformation;

namespace Plugin.Connectivity
{
    public class Connectivity
    {
        public bool IsConnected
        {
            get
            {
                if (CrossConnectivity.Offline)
                    return false;
                return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
                    || (n.NetworkInterfaceType == NetworkInterfaceType.Loopback && n.OperationalStatus != OperationalStatus.Down));
            }
        }
    }

    public static class CrossConnectivity
    {
        // set to simulate a phone without network
        public static bool Offline;

        public static Connectivity Current { get; } = new Connectivity();
    }
}
