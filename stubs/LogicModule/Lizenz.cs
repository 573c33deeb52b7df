// Stand-in für das Lizenzmodul des Nodes (global::Resources.A): es liefert die MAC-Adresse dieses Rechners
// und lehnt jeden Lizenzschlüssel ab. Es erzeugt keine Schlüssel; der 12-Stunden-Testzeitraum in Node.cs bleibt in Kraft.
using System.Linq;
using System.Net.NetworkInformation;

namespace Resources
{
    public static class A
    {
        /// <summary>MAC-Adresse der ersten aktiven Netzwerkschnittstelle, die kein Loopback ist ("" wenn keine).</summary>
        public static string t()
        {
            NetworkInterface schnittstelle = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            if (schnittstelle == null) return "";
            return string.Join(":", schnittstelle.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
        }

        /// <summary>Prüft einen Lizenzschlüssel: der Stand-in lehnt jeden ab.</summary>
        public static bool t(string key)
        {
            return false;
        }
    }
}
