/*
 * Describes one Wi-Fi network entry: its name, BSSID, signal strength and text channel, with
 * network and encryption types taken from the shared enumerations.
 */
using SQLite;
using Valmezo.Enumeration;

namespace Valmezo.Models
{
    public class WiFiNetworkModel
    {
        public string network_name { get; set; }
        public string BSSID { get; set; }
        public int signal_strength { get; set; }
        public Enumerations.NetworkType Network_Type { get; set; }
        public string Channel { get; set; } 
        public Enumerations.EncryptType Encryption_Type { get; set; }
    }

}
