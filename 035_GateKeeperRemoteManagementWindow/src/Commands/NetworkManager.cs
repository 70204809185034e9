/*
 * Lists network adapters from WMI and adds IP configuration to the enabled ones. A first pass over
 * Win32_NetworkAdapter builds one NetInfo per adapter and decides IsEnabled. A second pass runs
 * one Win32_NetworkAdapterConfiguration query for each enabled adapter, matched on the shared
 * Index value, and copies addresses, gateways, DHCP and DNS settings onto the same objects. Both
 * passes share one scope and one list, so the second pass has to follow the first. A WMI error
 * ends the work, and the list built so far is returned.
 */
using GateKeeperHub.RPC.Models;
using System;
using System.Collections.Generic;
using System.Management;
using System.Net.NetworkInformation;
using NetInfo = GateKeeperHub.RPC.Models.NetworkInformation;

namespace GateKeeper.RemoteManagement.Windows.Commands;

public class NetworkManager
{
    public IEnumerable<NetInfo> GetNetworkAdapters()
    {
        List<NetInfo> networkInfos = new List<NetInfo>();

        ConnectionOptions conopt = new();

        ManagementScope scope = new ManagementScope(@"root\CIMV2", conopt);
        // The filter drops adapters whose Manufacturer is null or exactly 'Microsoft'. Every other
        // row becomes an entry, and any missing string property becomes an empty string.
        ObjectQuery q = new ObjectQuery(
            "SELECT * FROM Win32_NetworkAdapter "
            + "WHERE Manufacturer != NULL "
            + "AND Manufacturer != 'Microsoft'");

        ManagementObjectSearcher win32NetworkAdapter = new ManagementObjectSearcher(scope, q);

        try
        {
            foreach (ManagementObject mo1 in win32NetworkAdapter.Get())
            {
                NetInfo networkInformation = new NetInfo();

                networkInformation.AdapterType = mo1["AdapterType"] != null ? mo1["AdapterType"].ToString() : string.Empty;
                networkInformation.ConnectionId = mo1["NetConnectionID"] != null ? mo1["NetConnectionID"].ToString() : string.Empty;
                networkInformation.Description = mo1["Description"] != null ? mo1["Description"].ToString() : string.Empty;
                networkInformation.MacAddress = mo1["MACAddress"] != null ? mo1["MACAddress"].ToString() : string.Empty;
                // Index and ConnectionStatus keep their default values when WMI leaves them null.
                // Index is the key the second pass uses to find the adapter's configuration.
                if (mo1["Index"] != null) networkInformation.Index = (uint)mo1["Index"];
                if (mo1["NetConnectionStatus"] != null) networkInformation.ConnectionStatus = (UInt16)mo1["NetConnectionStatus"];

                // An adapter counts as disabled only when both conditions hold: it has no MAC
                // address and its ConnectionStatus is 0. An adapter with a MAC address but status
                // 0 stays enabled.
                if (string.IsNullOrEmpty(networkInformation.MacAddress) &&
                    networkInformation.ConnectionStatus == 0)
                    networkInformation.IsEnabled = false;
                else
                    networkInformation.IsEnabled = true;

                networkInfos.Add(networkInformation);
            }

            foreach (NetInfo networkInformation in networkInfos)
            {
                // Disabled adapters keep empty configuration fields because their configuration is
                // never queried.
                if (!networkInformation.IsEnabled) continue;

                q = new ObjectQuery($"SELECT * FROM Win32_NetworkAdapterConfiguration WHERE Index={networkInformation.Index}");
                win32NetworkAdapter = new ManagementObjectSearcher(scope, q);

                // If several configuration rows match one Index, each later row overwrites the
                // fields an earlier row set.
                foreach (ManagementObject mo2 in win32NetworkAdapter.Get())
                {
                    if (mo2["IPAddress"] != null)
                    {
                        string[] ipAdd = (string[])mo2["IPAddress"];
                        networkInformation.IPAddresses = new List<string>(ipAdd);
                    }

                    if (mo2["IPSubnet"] != null) networkInformation.SubnetMasks = (string[])mo2["IPSubnet"];
                    if (mo2["DefaultIPGateway"] != null) networkInformation.DefaultGateways = (string[])mo2["DefaultIPGateway"];
                    if (mo2["DHCPEnabled"] != null) networkInformation.IsDhcpEnabled = (bool)mo2["DHCPEnabled"];
                    if (mo2["DHCPServer"] != null) networkInformation.DhcpServer = mo2["DHCPServer"].ToString();
                    if (mo2["DNSDomain"] != null) networkInformation.DnsDomain = mo2["DNSDomain"].ToString();
                    if (mo2["DNSDomainSuffixSearchOrder"] != null) networkInformation.DnsSuffixSearchOrder = (string[])mo2["DNSDomainSuffixSearchOrder"];
                    if (mo2["DNSServerSearchOrder"] != null) networkInformation.DnsServers = (string[])mo2["DNSServerSearchOrder"];
                    if (mo2["DHCPLeaseObtained"] != null) networkInformation.DhcpLeaseObtained = ManagementDateTimeConverter.ToDateTime(mo2["DHCPLeaseObtained"].ToString());
                    if (mo2["DHCPLeaseExpires"] != null) networkInformation.DhcpLeaseExpires = ManagementDateTimeConverter.ToDateTime(mo2["DHCPLeaseExpires"].ToString());
                }

                // A single suffix is blanked in place when it equals DnsDomain, or when DnsDomain
                // is empty. For example, ["x.test"] with DnsDomain "x.test" becomes [""], while a
                // list of two suffixes is left alone.
                if (networkInformation.DnsSuffixSearchOrder != null &&
                    networkInformation.DnsSuffixSearchOrder.Length == 1 &&
                    (networkInformation.DnsSuffixSearchOrder[0].Equals(networkInformation.DnsDomain) || string.IsNullOrEmpty(networkInformation.DnsDomain)))
                {
                    networkInformation.DnsSuffixSearchOrder[0] = string.Empty;
                }
            }
        }
        catch (Exception)
        {
        }

        return networkInfos;
    }
}
