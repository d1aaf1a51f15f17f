/*
 * Prepares a Hyper-V guest for a build and reads its worker metadata from the Hyper-V key-value
 * exchange, which shows up in the guest registry. Values the host writes appear under Virtual
 * Machine\External, and values the guest writes go under Virtual Machine\Auto. ReadMetadata runs
 * its steps in a fixed order. It waits for network settings and applies them to the first usable
 * adapter through WMI, writes WorkerStarted so the host knows the guest is up, polls until the
 * host sets StartJob, and only then reads landedexUrl and workerId. Both polling loops check once
 * a second with no timeout, so the call blocks until the host writes the expected values.
 */
using System.Management;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Landedex.BuildAgent.Service
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class WindowsHyperVMetadataReader : IMetadataReader
    {
        private ILogger<AgentHostedService> _logger;

        public WindowsHyperVMetadataReader(ILogger<AgentHostedService> logger)
        {
            this._logger = logger;
        }

        public async Task<WorkerMetadata> ReadMetadata()
        {
            // The network is configured before the host is told the worker started, so the static
            // address is already in place when the host sees WorkerStarted. When the host asks for
            // dynamic addressing, this step returns without changing anything.
            await ConfigureNetworkAdapter();
            NotifyHyperVHostWorkerStarted();
            // The two metadata values are read only after StartJob is true, so the host can write
            // them along with the start signal. Either one is null when the key or the value is
            // missing.
            await WaitHyperVHostToStartJob();

            return new WorkerMetadata
            {
                LandedexUrl = GetHypervKvpSetting("landedexUrl"),
                WorkerId = GetHypervKvpSetting("workerId")
            };
        }

        private async Task ConfigureNetworkAdapter()
        {
            // Blocks, polling every second, until the host has published either a static IP
            // address or the DynamicIP marker. Null means dynamic addressing, so the adapter is
            // left as it is.
            VmNicSettings nicSettings = await GetVmNicSettings();
            if(nicSettings == null)
            {
                return;
            }
           
            _logger.LogInformation("On-premise mode - configure virtual machine networking settings");
            _logger.LogInformation("Network adapter settings found in KVP store:");
            _logger.LogInformation("  IPAddress: {0}", nicSettings.IpAddress);
            _logger.LogInformation("  SubnetMask: {0}", nicSettings.SubnetMask);
            _logger.LogInformation("  DefaultGateway: {0}", nicSettings.DefaultGateway);
            _logger.LogInformation("  DnsServerPrimary: {0}", nicSettings.DnsServerPrimary);
            _logger.LogInformation("  DnsServerSecondary: {0}", nicSettings.DnsServerSecondary);

            // find Network Adapter and configure settings            
            ManagementScope scope = new ManagementScope(@"root\cimv2", new ConnectionOptions());
            // Connects to the local root\cimv2 WMI namespace, which holds
            // Win32_NetworkAdapterConfiguration and its methods.
            scope.Connect();

            // Only adapters with IP enabled are candidates. Each returned object is a
            // configuration whose methods change that adapter's settings.
            ObjectQuery query = new ObjectQuery(
                "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = True");

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            foreach (ManagementObject adapter in searcher.Get())
            {
                string nicName = null;
                // The display name comes from the related Win32_NetworkAdapter. If more than one
                // were related, the last one's NetConnectionID would be kept.
                foreach (ManagementObject network in adapter.GetRelated("Win32_NetworkAdapter"))
                {
                    nicName = (string)network["NetConnectionID"];
                }

                //Skip hcn internal network adapter
                if (nicName != null && nicName.StartsWith("vEthernet (HNS Internal NIC)", StringComparison.OrdinalIgnoreCase))
                {
                    // Adapters whose name starts with the HNS internal NIC prefix are passed over,
                    // so the static settings land on the next adapter in the result set.
                    _logger.LogDebug("Skip NIC: {0}", nicName);
                    continue;
                }

                _logger.LogInformation("Configuring NIC: {0}", nicName);

                // setup ip address and mask
                for (var i = 0; i < 3; i++)
                {
                    // try 3 times 5 seconds apart
                    ManagementBaseObject setIP;
                    // Each attempt builds fresh parameters. IPAddress and SubnetMask are parallel
                    // arrays with one mask per address, so the single address gets a single mask.
                    ManagementBaseObject newIP = adapter.GetMethodParameters("EnableStatic");
                    newIP["IPAddress"] = new string[] { nicSettings.IpAddress };
                    newIP["SubnetMask"] = new string[] { nicSettings.SubnetMask };
                    setIP = adapter.InvokeMethod("EnableStatic", newIP, null);
                    // A ReturnValue of 0 ends the loop. Any other value is logged and retried
                    // after five seconds, and after the third failure the loop ends and the
                    // gateway step runs anyway.
                    uint returnVal = (uint)setIP["ReturnValue"];
                    if (returnVal != 0)
                    {
                        // retry in 5 seconds
                        _logger.LogInformation("EnableStatic (attempt {0}) returned: {1}", i + 1, returnVal);
                        Task.Delay(TimeSpan.FromSeconds(5)).Wait();
                    }
                    else
                    {
                        _logger.LogInformation("EnableStatic: Success");
                        break;
                    }
                }

                // setup gateway
                for (var i = 0; i < 3; i++)
                {
                    // try 3 times 5 seconds apart
                    ManagementBaseObject setGateway;
                    ManagementBaseObject newGateway = adapter.GetMethodParameters("SetGateways");
                    newGateway["DefaultIPGateway"] = new string[] { nicSettings.DefaultGateway };
                    // GatewayCostMetric is parallel to DefaultIPGateway and gives the single
                    // gateway a metric of 1.
                    newGateway["GatewayCostMetric"] = new int[] { 1 };
                    setGateway = adapter.InvokeMethod("SetGateways", newGateway, null);
                    uint returnVal = (uint)setGateway["ReturnValue"];
                    if (returnVal != 0)
                    {
                        // retry in 5 seconds
                        _logger.LogInformation("SetGateways (attempt {0}) returned: {1}", i + 1, returnVal);
                        Task.Delay(TimeSpan.FromSeconds(5)).Wait();
                    }
                    else
                    {
                        _logger.LogInformation("SetGateways: Success");
                        break;
                    }
                }

                // setup dns server
                List<string> dnsServers = new List<string>();
                // The primary server goes first in the search order, and a null or empty entry is
                // left out. With only the secondary present the list has one entry, and with
                // neither present the adapter's current DNS servers are not touched.
                if (!String.IsNullOrEmpty(nicSettings.DnsServerPrimary))
                {
                    dnsServers.Add(nicSettings.DnsServerPrimary);
                }
                if (!String.IsNullOrEmpty(nicSettings.DnsServerSecondary))
                {
                    dnsServers.Add(nicSettings.DnsServerSecondary);
                }
                if (dnsServers.Count > 0)
                {
                    for (var i = 0; i < 3; i++)
                    {
                        // try 3 times 5 seconds apart
                        ManagementBaseObject setDNS;
                        ManagementBaseObject newDNS = adapter.GetMethodParameters("SetDNSServerSearchOrder");
                        newDNS["DNSServerSearchOrder"] = dnsServers.ToArray();
                        setDNS = adapter.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
                        uint returnVal = (uint)setDNS["ReturnValue"];
                        if (returnVal != 0)
                        {
                            // retry in 5 seconds
                            _logger.LogInformation("SetDNSServerSearchOrder (attempt {0}) returned: {1}", i + 1, returnVal);
                            Task.Delay(TimeSpan.FromSeconds(5)).Wait();
                        }
                        else
                        {
                            _logger.LogInformation("SetDNSServerSearchOrder: Success");
                            break;
                        }
                    }
                }

                // disable netbios
                if (nicSettings.DisableNetbios)
                {
                    // Runs only when the host value NetworkDisableNetbios was "true"; otherwise
                    // the adapter's NetBIOS setting is left unchanged.
                    for (var i = 0; i < 3; i++)
                    {
                        // try 3 times 5 seconds apart
                        ManagementBaseObject setNetbios;
                        ManagementBaseObject newNetbios = adapter.GetMethodParameters("SetTcpipNetbios");
                        newNetbios["TcpipNetbiosOptions"] = 2;
                        setNetbios = adapter.InvokeMethod("SetTcpipNetbios", newNetbios, null);
                        uint returnVal = (uint)setNetbios["ReturnValue"];
                        if (returnVal != 0)
                        {
                            // retry in 5 seconds
                            _logger.LogInformation("SetTcpipNetbios (attempt {0}) returned: {1}", i + 1, returnVal);
                            Task.Delay(TimeSpan.FromSeconds(5)).Wait();
                        }
                        else
                        {
                            _logger.LogInformation("SetTcpipNetbios: Success");
                            break;
                        }
                    }
                }

                // Leaves the adapter loop after configuring the first adapter that was not
                // skipped, so at most one adapter receives the host's settings.
                break;
            }
        }

        private async Task<VmNicSettings> GetVmNicSettings()
        {
            while (true)
            {
                // The External key is reopened on every pass so that values the host adds later
                // are seen. If the key itself is missing, the method throws at once instead of
                // waiting for it.
                using (RegistryKey hostKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Virtual Machine\External"))
                {
                    if (hostKey != null)
                    {
                        string ipAddress = (string)hostKey.GetValue("NetworkIpAddress");
                        if (ipAddress != null)
                        {
                            // Only NetworkIpAddress is required, and the other values may be null.
                            // DisableNetbios is true only for a case-insensitive "true", so an
                            // absent value means false.
                            return new VmNicSettings
                            {
                                IpAddress = ipAddress,
                                SubnetMask = (string)hostKey.GetValue("NetworkSubnetMask"),
                                DefaultGateway = (string)hostKey.GetValue("NetworkDefaultGateway"),
                                DnsServerPrimary = (string)hostKey.GetValue("NetworkDnsServerPrimary"),
                                DnsServerSecondary = (string)hostKey.GetValue("NetworkDnsServerSecondary"),
                                DisableNetbios = "true".Equals((string)hostKey.GetValue("NetworkDisableNetbios"), StringComparison.OrdinalIgnoreCase)
                            };
                        }

                        // DynamicIP acts as a marker: if it is present with any value and there is
                        // no NetworkIpAddress, the wait ends with null. A static address wins when
                        // both exist, because NetworkIpAddress is checked first.
                        if (hostKey.GetValue("DynamicIP") != null)
                        {
                            break;
                        }
                    }
                    else
                    {
                        throw new Exception(@"Registry key SOFTWARE\Microsoft\Virtual Machine\External not found.");
                    }
                }
                await Task.Delay(TimeSpan.FromSeconds(1));
            }

            // Reached only through the DynamicIP break.
            return null;
        }

        private void NotifyHyperVHostWorkerStarted()
        {
            _logger.LogInformation("Notifying Hyper-V host that worker has started.");
            // Opened writable, because the Auto key holds values the guest publishes for the host
            // to read.
            using (RegistryKey workerKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Virtual Machine\Auto", true))
            {
                workerKey.SetValue("WorkerStarted", "true");
            }
        }

        private async Task WaitHyperVHostToStartJob()
        {
            _logger.LogInformation("Waiting KVP from Hyper-V host to start a new build...");
            // Holds one handle to the External key for the whole wait and reads StartJob from it
            // each second. An absent StartJob counts as "false", and the match is
            // case-insensitive, so "True" also starts the job.
            using (RegistryKey hostKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Virtual Machine\External"))
            {
                if (hostKey == null)
                {
                    throw new InvalidOperationException(@"'SOFTWARE\Microsoft\Virtual Machine\External' key was not found.");
                }

                while (true)
                {                    
                    bool startJob = ((string)hostKey.GetValue("StartJob", "false")).Equals("true", StringComparison.OrdinalIgnoreCase);
                    if (startJob)
                    {
                        _logger.LogInformation("Got KVP from Hyper-V host to start a new build.");
                        break;
                    }
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
            }
        }

        /// <summary>
        /// Returns null both when the External key is missing and when the named value is absent,
        /// so callers cannot tell the two cases apart.
        /// </summary>
        private string GetHypervKvpSetting(string settingName)
        {
            using (RegistryKey hostKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Virtual Machine\External"))
            {
                if (hostKey == null)
                {
                    return null;
                }
                return (string)hostKey.GetValue(settingName);
            }
        }

        /// <summary>
        /// Network settings the host published for the guest, as read from the External key. Every
        /// string except IpAddress may be null.
        /// </summary>
        public class VmNicSettings
        {
            public string IpAddress { get; set; }
            public string SubnetMask { get; set; }
            public string DefaultGateway { get; set; }
            public string DnsServerPrimary { get; set; }
            public string DnsServerSecondary { get; set; }
            public bool   DisableNetbios { get; set; }
        }
    }
}
