using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NorsaVex.OPCServer.TCPLib
{
    /// <summary>
    /// Identity, first IPv4 address and state of one network adapter.
    /// </summary>
    public class TCPAdapterProperties
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public IPAddress IPAddress { get; set; }
        public OperationalStatus Status { get; set; }
    }

    public static class TCPHelper
    {
        /// <summary>
        /// One entry per network adapter that has an IPv4 address, the loopback adapter included,
        /// so that an endpoint can be bound to 127.0.0.1.
        /// </summary>
        public static List<TCPAdapterProperties> GetAdapterProperties()
        {
            List<TCPAdapterProperties> adapterPropertiesList = new List<TCPAdapterProperties>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        adapterPropertiesList.Add(new TCPAdapterProperties
                        {
                            Id = adapter.Id,
                            Name = adapter.Name,
                            IPAddress = address.Address,
                            Status = adapter.OperationalStatus
                        });
                        // AdapterId keys the stored settings, so each adapter appears once.
                        break;
                    }
                }
            }
            return adapterPropertiesList;
        }
    }
}
