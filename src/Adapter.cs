namespace Aldetix.CodeLibrary.Utils
{
    /// <summary>
    /// Container for all significant TCPIP adapter information
    /// </summary>
    public class Adapter
    {
        /// <summary>
        /// Interface index (used for IP-HELPER routines)
        /// </summary>
        public string index;
        /// <summary>
        /// The driver name
        /// </summary>
        public string name;
        /// <summary>
        /// The english description of the device
        /// </summary>
        public string description;
        /// <summary>
        /// The currently bound primary IP address
        /// </summary>
        public string ip;
        /// <summary>
        /// The MAC address that is being advertised / represented
        /// </summary>
        public string macAddress;
    }
}
