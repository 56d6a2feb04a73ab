/*
 * Extension methods that compute subnet addresses byte by byte. The broadcast address ORs each
 * address byte with the inverted mask byte, and the network address ANDs it with the mask byte.
 * The same-subnet check compares two network addresses, so address and mask must have equal byte
 * lengths.
 */
using System;
using System.Net;

namespace Weldera.EPC.Extensions
{
    public static class IPAddressExtension
    {
        public static IPAddress GetBroadcastAddress(this IPAddress address, IPAddress subnetMask)
        {
            byte[] thisAddressBytes = address.GetAddressBytes();
            byte[] subnetAddressBytes = subnetMask.GetAddressBytes();

            if (thisAddressBytes.Length != subnetAddressBytes.Length)
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");

            byte[] broadcastAddress = new byte[thisAddressBytes.Length];
            for (int i = 0; i < broadcastAddress.Length; i++)
            {
                broadcastAddress[i] = (byte)(thisAddressBytes[i] | (subnetAddressBytes[i] ^ 255));
            }
            return new IPAddress(broadcastAddress);
        }

        public static IPAddress GetNetworkAddress(this IPAddress address, IPAddress subnetMask)
        {
            // Null input returns null instead of throwing, and IsInSameSubnet relies on that.
            if (address == null || subnetMask == null)
                return null;

            byte[] ipAddressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipAddressBytes.Length != subnetMaskBytes.Length)
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");

            byte[] networkAddress = new byte[ipAddressBytes.Length];
            for (int i = 0; i < networkAddress.Length; i++)
            {
                networkAddress[i] = (byte)(ipAddressBytes[i] & (subnetMaskBytes[i]));
            }
            return new IPAddress(networkAddress);
        }

        /// <summary>
        /// The extended value is address2, and it is compared against address.
        /// </summary>
        public static bool IsInSameSubnet(this IPAddress address2, IPAddress address, IPAddress subnetMask)
        {
            if (address2 == null || address == null || subnetMask == null)
                return false;

            IPAddress network1 = address.GetNetworkAddress(subnetMask);
            IPAddress network2 = address2.GetNetworkAddress(subnetMask);

            if (network1 == null || network2 == null)
                return false;
            // IPAddress.Equals compares address values, not references. A length mismatch throws
            // from GetNetworkAddress instead of returning false.
            return network1.Equals(network2);

        }
    }
}
