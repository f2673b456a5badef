// Stand-in for Unity Netcode for GameObjects (no Unity here), written from the game's calls: the
// transport holds the address a client would connect to; no packet is sent.
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>What carries the session's messages.</summary>
    public abstract class NetworkTransport : MonoBehaviour
    {
    }
}

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>The UDP transport: the address and port to connect to or listen on.</summary>
    public class UnityTransport : NetworkTransport
    {
        internal string Address = "127.0.0.1";
        internal ushort Port = 7777;
        internal string ListenAddress;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            Address = ipv4Address;
            Port = port;
            ListenAddress = listenAddress;
        }

        /// <summary>An IPv4 address in four parts, or an IPv6 address (no host names).</summary>
        internal bool HasValidAddress => IPAddress.TryParse(Address ?? "", out IPAddress ip)
            && (ip.AddressFamily == AddressFamily.InterNetworkV6 || Address.Split('.').Length == 4);
    }
}

namespace Unity.Netcode.Components
{
    /// <summary>The game has `using Unity.Netcode.Components;` but uses no type from it; this
    /// placeholder only keeps the namespace in existence.</summary>
    internal static class ComponentsPlaceholder
    {
    }
}
