/*
 * Drives Hyper-V on the local host in two ways. VM creation, IOPS changes, deletion and export run
 * PowerShell scripts from the HyperV folder of the app's base directory through ExecutePowerShell.
 * Key/value pair (KVP) exchange items are added, read and removed directly through WMI in the
 * root\virtualization\v2 namespace. Every string placed in a script command line goes through
 * QuotePowerShell, every VM name placed in a WQL query goes through EscapeWql, and WMI methods
 * that answer with a started job are waited on with JobCompleted. When AppSettings.SimulationMode
 * is set, most methods only log and wait, and KVP items are kept in memory by KvpFake.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Landedex.Utilities;

namespace Landedex.HostAgent.HyperV
{
    /// <summary>
    /// World's most ugly PowerShell wrapper.
    /// http://msdn.microsoft.com/en-us/library/hh850257(v=vs.85).aspx
    /// http://msdn.microsoft.com/en-us/library/hh850395(v=vs.85).aspx
    /// </summary>
    public static class HyperVUtility
    {
        /// <summary>
        /// Creates virtual machine.
        /// </summary>
        public static async Task CreateVirtualMachine(string vmName, int generation, int ramMB, int cpuCount, bool nestedVirtualizationEnabled, string imagePath, int diskSizeGB, bool vmqEnabled, int networkVlan, string networkSwitchName, bool macAddressSpoofingEnabled, string hardDiskDirectory, int maxIOPS, int maxRamMB, CancellationToken cancellationToken)
        {
            // In simulation mode this only logs, waits five seconds and returns, without running
            // any script.
            if (AppSettings.SimulationMode)
            {
                Trace.TraceInformation("[Hyper-V simulation for '{0}'] Create virtual machine", vmName);
                await Task.Delay(TimeSpan.FromSeconds(5));
                Trace.TraceInformation("[Hyper-V simulation for '{0}'] Virtual machine created", vmName);
                return;
            }

            // Strings are passed single-quoted through QuotePowerShell, and numbers are inserted
            // as they are. Each boolean becomes a PowerShell variable by putting $ before the
            // bool's text: vmqEnabled gives $true or $false, while the other two flags give $True
            // or $False. PowerShell reads both forms the same, because its variable names ignore
            // case.
            var commandLine = $@".\HyperV\create-vm.ps1 -vmName {QuotePowerShell(vmName)} -imagePath {QuotePowerShell(imagePath)} -diskSizeGB {diskSizeGB} -hardDiskDirectory {QuotePowerShell(hardDiskDirectory)} -generation {generation} -cpuCount {cpuCount} -ramMB {ramMB} -maxRamMB {maxRamMB} -maxIOPS {maxIOPS} -vmqEnabled ${vmqEnabled.ToString().ToLowerInvariant()} -networkVlan {networkVlan} -networkSwitchName {QuotePowerShell(networkSwitchName)} -nestedVirtualizationEnabled ${nestedVirtualizationEnabled} -macAddressSpoofingEnabled ${macAddressSpoofingEnabled}";
            // If the script exits with a non-zero code, this throws with the first line of its
            // output.
            await ExecutePowerShell(commandLine);
        }

        /// <summary>
        /// Runs update-vm-iops.ps1 with the VM name and the new maximum IOPS. In simulation mode it
        /// only logs and waits one second.
        /// </summary>
        public static async Task UpdateVirtualMachineIOPS(string vmName, int maxIOPS, CancellationToken cancellationToken)
        {
            if (AppSettings.SimulationMode)
            {
                Trace.TraceInformation("[Hyper-V simulation for '{0}'] Updating virtual machine IOPS", vmName);
                await Task.Delay(TimeSpan.FromSeconds(1));
                Trace.TraceInformation("[Hyper-V simulation for '{0}'] IOPS updated", vmName);
                return;
            }

            var commandLine = $@".\HyperV\update-vm-iops.ps1 -vmName {QuotePowerShell(vmName)} -maxIOPS {maxIOPS}";
            await ExecutePowerShell(commandLine);
        }

        /// <summary>
        /// Runs delete-vm.ps1 for the named VM. In simulation mode it only logs and waits three
        /// seconds.
        /// </summary>
        public static async Task DeleteVirtualMachine(string vmName, CancellationToken cancellationToken)
        {
            if (AppSettings.SimulationMode)
            {
                Trace.TraceInformation("[Hyper-V simulation for '{0}'] Deleting virtual machine", vmName);
                await Task.Delay(TimeSpan.FromSeconds(3));
                Trace.TraceInformation("[Hyper-V simulation for '{0}'] Virtual machine deleted", vmName);
                return;
            }

            var commandLine = $@".\HyperV\delete-vm.ps1 -vmName {QuotePowerShell(vmName)}";
            await ExecutePowerShell(commandLine);
        }

        /// <summary>
        /// Passes the VM name and snapshotPath to export-vm.ps1. In simulation mode it only logs
        /// and waits one second.
        /// </summary>
        public static async Task ExportVirtualMachine(string vmName, string snapshotPath, CancellationToken cancellationToken)
        {
            if (AppSettings.SimulationMode)
            {
                Trace.TraceInformation("[Hyper-V simulation for '{0}'] Exporting virtual machine to {1}", vmName, snapshotPath);
                await Task.Delay(TimeSpan.FromSeconds(1));
                Trace.TraceInformation("[Hyper-V simulation for '{0}'] Virtual machine exported", vmName);
                return;
            }

            var commandLine = $@".\HyperV\export-vm.ps1 -vmName {QuotePowerShell(vmName)} -snapshotPath {QuotePowerShell(snapshotPath)}";
            await ExecutePowerShell(commandLine);
        }

        /// <summary>
        /// Pushes host-side KVP items to the named VM in a single AddKvpItems call on the host's
        /// Msvm_VirtualSystemManagementService, and blocks until any resulting WMI job ends. It
        /// throws on an empty VM name, on a null, empty or over-128-item dictionary, when the
        /// service or the VM is not found, and when the job fails.
        /// </summary>
        public static void AddKVPItems(string vmName, Dictionary<string, string> itemsToAdd)
        {
            if (AppSettings.SimulationMode)
            {
                // KvpFake replaces any items stored earlier for this VM instead of merging with
                // them.
                KvpFake.AddKvpItems(vmName, itemsToAdd);
                return;
            }

            //Add an array of key/value pairs to a virtual machine.
            string virtualMachineHost = ".";
            if (string.IsNullOrEmpty(vmName))
            {
                throw new ArgumentNullException("virtualMachineName");
            }

            if (itemsToAdd == null || itemsToAdd.Count == 0)
            {
                throw new ArgumentException("itemsToAdd cannot be null or empty");
            }

            if (itemsToAdd.Count > 128) //Yeah that's an arbitrary number that we use as a safeguard
            {
                throw new ArgumentException("itemsToAdd cannot contain more than 128 items");
            }

            ManagementObject virtualSystemManagementService = null;

            try
            {
                // The host name "." addresses the local machine, which gives
                // \\.\root\virtualization\v2. This one scope serves every lookup and object below.
                ManagementScope scope = new ManagementScope(String.Format("\\\\{0}\\root\\virtualization\\v2", virtualMachineHost));

                ManagementPath path = new ManagementPath("Msvm_VirtualSystemManagementService");
                using (ManagementClass virtualSystemManagementServiceClass = new ManagementClass(scope, path, null))
                {
                    // Only the first instance is taken. The variable lives outside the using block
                    // so that the finally clause can dispose it even when a later step throws.
                    foreach (ManagementObject instance in virtualSystemManagementServiceClass.GetInstances())
                    {
                        virtualSystemManagementService = instance;
                        break;
                    }

                    if (virtualSystemManagementService == null)
                    {
                        throw new Exception(string.Format("Hyper-V Host ({0}) Management Object Instance was not found in WMI.", virtualMachineHost));
                    }

                    string virtualMachinePath = null;

                    // The VM is matched by its display name (ElementName), and the first match is
                    // used. EscapeWql keeps quotes and backslashes in the name from ending the WQL
                    // string literal.
                    SelectQuery query = new SelectQuery("SELECT * FROM Msvm_ComputerSystem WHERE ElementName = '" + EscapeWql(vmName) + "'");
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                    {
                        foreach (ManagementObject managementObject in searcher.Get())
                        {
                            // Only the object path string is kept, so the found object is disposed
                            // at once.
                            virtualMachinePath = managementObject.Path.Path;
                            managementObject.Dispose();
                            break;
                        }

                        if (virtualMachinePath == null)
                        {
                            throw new Exception(string.Format("Virtual Machine ({0}) WMI instance was not found on the Hyper-V Host {1}.", vmName, virtualMachineHost));
                        }
                    }

                    // The method takes each item as the CIM-DTD 2.0 XML text of an
                    // Msvm_KvpExchangeDataItem instance. One slot is allocated per dictionary
                    // entry.
                    string[] dataItems = new string[itemsToAdd.Count];

                    using (ManagementClass itemClass = new ManagementClass(scope, new ManagementPath("Msvm_KvpExchangeDataItem"), null))
                    {
                        int i = 0;
                        foreach (KeyValuePair<string, string> item in itemsToAdd)
                        {
                            using (ManagementObject dataInstance = itemClass.CreateInstance())
                            {
                                dataInstance.Properties["Name"].Value = item.Key;
                                dataInstance.Properties["Data"].Value = item.Value;
                                dataInstance.Properties["Source"].Value = 0; //Guest = 1, Host = 0

                                // i follows the dictionary's enumeration order and fills exactly
                                // Count slots.
                                dataItems[i] = dataInstance.GetText(TextFormat.CimDtd20);
                                i++;
                            }
                        }

                        // TargetSystem takes the VM's object path found above, and DataItems takes
                        // the XML texts.
                        using (ManagementBaseObject parameter = virtualSystemManagementService.GetMethodParameters("AddKvpItems"))
                        {
                            parameter["TargetSystem"] = virtualMachinePath;
                            parameter["DataItems"] = dataItems;

                            using (ManagementBaseObject result = virtualSystemManagementService.InvokeMethod("AddKvpItems", parameter, null))
                            {
                                // Started means the change runs as a WMI job whose path is in Job,
                                // and the call blocks in JobCompleted until that job ends.
                                // Completed means the change finished synchronously. Any other
                                // code throws with that value.
                                if ((uint)result["ReturnValue"] == WMIReturnCode.Started)
                                {
                                    //Wait for the job to complete as these calls are typically asynchronous
                                    using (ManagementObject jobObject = new ManagementObject(scope, new ManagementPath((string)result["Job"]), null))
                                    {
                                        if (!JobCompleted(jobObject))
                                        {
                                            throw new Exception(string.Format("WMI Job failed with error: {0}, {1}", jobObject["ErrorCode"], jobObject["ErrorDescription"]));
                                        }
                                    }
                                }
                                else if ((uint)result["ReturnValue"] != WMIReturnCode.Completed)
                                {
                                    throw new Exception(string.Format("WMI Job failed to start with error: {0}", result["ReturnValue"]));
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs on both success and failure, so the service object found above is disposed
                // in every case.
                if (virtualSystemManagementService != null)
                {
                    virtualSystemManagementService.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads the items the guest reports through the GuestIntrinsicExchangeItems property.
        /// </summary>
        public static Dictionary<string, string> GetVMAddedKVPItems(string virtualMachineName)
        {
            return GetVMAddedKVPItems(virtualMachineName, "GuestIntrinsicExchangeItems");
        }

        /// <summary>
        /// Does the same lookup as GetVMAddedKVPItems, but reads the GuestExchangeItems property
        /// instead.
        /// </summary>
        public static Dictionary<string, string> GetLinuxVMAddedKVPItems(string virtualMachineName)
        {
            return GetVMAddedKVPItems(virtualMachineName, "GuestExchangeItems");
        }

        /// <summary>
        /// Finds the VM by name, then its associated Msvm_KvpExchangeComponent, reads the chosen
        /// string-array property and turns it into a dictionary. In simulation mode both public
        /// callers get whatever KvpFake holds for the VM, whichever property was asked for.
        /// </summary>
        static Dictionary<string, string> GetVMAddedKVPItems(string virtualMachineName, string exchangeItemsName)
        {
            if (AppSettings.SimulationMode)
            {
                return KvpFake.GetVMAddedKVPItems(virtualMachineName);
            }

            //Retrieves the name values pairs for key value pair items that exist for a VM
            string virtualMachineHost = ".";
            if (string.IsNullOrEmpty(virtualMachineName))
            {
                throw new ArgumentNullException("virtualMachineName");
            }

            ManagementScope scope = new ManagementScope(String.Format("\\\\{0}\\root\\virtualization\\v2", virtualMachineHost));

            SelectQuery query = new SelectQuery("SELECT * FROM Msvm_ComputerSystem WHERE ElementName = '" + EscapeWql(virtualMachineName) + "'");

            ManagementObject vm = null;
            ManagementObject kvpExchangeComponent = null;

            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject managementObject in searcher.Get())
                    {
                        vm = managementObject;
                        break;
                    }

                    if (vm == null)
                    {
                        throw new Exception(string.Format("Virtual Machine ({0}) WMI instance was not found on the Hyper-V Host {1}.", virtualMachineName, virtualMachineHost));
                    }

                    // vm.ToString() yields the object's WMI path, which the ASSOCIATORS OF query
                    // needs inside braces. Msvm_SystemDevice links the VM to its devices, and
                    // ResultClass narrows the result to the KVP component.
                    RelatedObjectQuery relatedQuery = new RelatedObjectQuery("Associators of {" + vm.ToString() + "} Where AssocClass=Msvm_SystemDevice ResultClass=Msvm_KvpExchangeComponent");

                    using (ManagementObjectSearcher kvpSearcher = new ManagementObjectSearcher(scope, relatedQuery))
                    {
                        foreach (ManagementObject managementObject in kvpSearcher.Get())
                        {
                            kvpExchangeComponent = managementObject;
                            break;
                        }

                        if (kvpExchangeComponent == null)
                        {
                            throw new Exception(string.Format("Virtual Machine ({0}) KVPExchangeComponent items were not found.", virtualMachineName));
                        }

                        //PS: It is important to note that you need the guest integration services installed on the virtual machine to be able to get at the data returned by this query.
                        var dataItems = kvpExchangeComponent.Properties[exchangeItemsName].Value as string[];

                        // A missing property, or one that is not a string array, arrives here as
                        // null, and TranslateKVPDataItems then throws ArgumentNullException.
                        return TranslateKVPDataItems(dataItems);
                    }
                }
            }
            finally
            {
                // Both objects came out of searcher loops that were left by break, so they are
                // disposed here.
                if (vm != null)
                {
                    vm.Dispose();
                }

                if (kvpExchangeComponent != null)
                {
                    kvpExchangeComponent.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads the host-side items, the kind that AddKVPItems writes. It finds the VM by name,
        /// then its Msvm_KvpExchangeComponent through GetRelated, then that component's
        /// Msvm_KvpExchangeComponentSettingData, whose HostExchangeItems property holds the items.
        /// Each step throws if nothing is found.
        /// </summary>
        public static Dictionary<string, string> GetHostAddedKVPItems(string virtualMachineName)
        {
            //Retrieves the name values pairs for key value pair items added to a virtual machine by the host
            string virtualMachineHost = ".";
            if (string.IsNullOrEmpty(virtualMachineName))
            {
                throw new ArgumentNullException("virtualMachineName");
            }

            ManagementObject vm = null;
            ManagementObject kvpExchangeComponent = null;
            ManagementObject kvpExchangeComponentSetting = null;

            try
            {
                ManagementScope scope = new ManagementScope(String.Format("\\\\{0}\\root\\virtualization\\v2", virtualMachineHost));

                SelectQuery query = new SelectQuery("SELECT * FROM Msvm_ComputerSystem WHERE ElementName = '" + EscapeWql(virtualMachineName) + "'");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject managementObject in searcher.Get())
                    {
                        vm = managementObject;
                        break;
                    }

                    if (vm == null)
                    {
                        throw new Exception(string.Format("Virtual Machine ({0}) WMI instance was not found on the Hyper-V Host {1}.", virtualMachineName, virtualMachineHost));
                    }

                    // Only the first related component is used; any further ones are ignored.
                    foreach (ManagementObject instance in vm.GetRelated("Msvm_KvpExchangeComponent"))
                    {
                        kvpExchangeComponent = instance;
                        break;
                    }

                    if (kvpExchangeComponent == null)
                    {
                        throw new Exception(string.Format("Virtual Machine ({0}) KVPExchangeComponent Host item was not found.", virtualMachineName));
                    }

                    foreach (ManagementObject instance in kvpExchangeComponent.GetRelated("Msvm_KvpExchangeComponentSettingData"))
                    {
                        kvpExchangeComponentSetting = instance;
                        break;
                    }

                    if (kvpExchangeComponentSetting == null)
                    {
                        throw new Exception(string.Format("Virtual Machine ({0}) KVPExchangeComponentSettingData Host item was not found.", virtualMachineName));
                    }

                    // As with the guest lists, a null value here makes TranslateKVPDataItems
                    // throw.
                    var dataItems = kvpExchangeComponentSetting.Properties["HostExchangeItems"].Value as string[];

                    return TranslateKVPDataItems(dataItems);
                }
            }
            finally
            {
                if (vm != null)
                {
                    vm.Dispose();
                }

                if (kvpExchangeComponent != null)
                {
                    kvpExchangeComponent.Dispose();
                }

                if (kvpExchangeComponentSetting != null)
                {
                    kvpExchangeComponentSetting.Dispose();
                }
            }
        }

        /// <summary>
        /// Removes host-side KVP items by name in a single RemoveKvpItems WMI call, and waits for
        /// any job the same way AddKVPItems does. It keeps the same argument limits: a non-empty VM
        /// name and 1 to 128 names. Outside simulation mode all the work, including the wait in
        /// JobCompleted, is done before the returned task completes.
        /// </summary>
        public static async Task RemoveKVPItems(string vmName, string[] itemsToRemove)
        {
            if (AppSettings.SimulationMode)
            {
                Trace.TraceInformation("[Hyper-V simulation for '{0}'] Removing KVP items", vmName);
                await Task.Delay(TimeSpan.FromSeconds(1));
                Trace.TraceInformation("[Hyper-V simulation for '{0}'] KVP items removed", vmName);
                return;
            }

            //Remove an array of key/value pairs to a virtual machine.
            string virtualMachineHost = ".";
            if (string.IsNullOrEmpty(vmName))
            {
                throw new ArgumentNullException("vmName");
            }

            if (itemsToRemove == null || itemsToRemove.Length == 0)
            {
                throw new ArgumentException("itemsToRemove cannot be null or empty");
            }

            if (itemsToRemove.Length > 128)
            { //Yeah that's an arbitrary number that we use as a safeguard
                throw new ArgumentException("itemsToRemove cannot contain more than 128 items");
            }

            ManagementScope scope = new ManagementScope(String.Format("\\\\{0}\\root\\virtualization\\v2", virtualMachineHost));
            ManagementPath path = new ManagementPath("Msvm_VirtualSystemManagementService");

            // Both objects are declared outside the try block so that the finally clause can
            // dispose whichever of them was created.
            ManagementClass virtualSystemManagementServiceClass = null;
            ManagementObject virtualSystemManagementService = null;

            try
            {
                virtualSystemManagementServiceClass = new ManagementClass(scope, path, null);

                foreach (ManagementObject instance in virtualSystemManagementServiceClass.GetInstances())
                {
                    virtualSystemManagementService = instance;
                    break;
                }

                if (virtualSystemManagementService == null)
                {
                    throw new Exception(string.Format("Hyper-V Host ({0}) Management Object Instance was not found in WMI.", virtualMachineHost));
                }

                string virtualMachinePath = null;

                SelectQuery query = new SelectQuery("SELECT * FROM Msvm_ComputerSystem WHERE ElementName = '" + EscapeWql(vmName) + "'");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject managementObject in searcher.Get())
                    {
                        virtualMachinePath = managementObject.Path.Path;
                        managementObject.Dispose();
                        break;
                    }
                }

                // The null check sits after the using block, so the searcher is already disposed
                // when this throws.
                if (virtualMachinePath == null)
                {
                    throw new Exception(string.Format("Virtual Machine ({0}) WMI instance was not found on the Hyper-V Host {1}.", vmName, virtualMachineHost));
                }

                string[] dataItems = new string[itemsToRemove.Length];

                using (ManagementClass kvpClass = new ManagementClass(scope, new ManagementPath("Msvm_KvpExchangeDataItem"), null))
                {
                    for (int i = 0; i < itemsToRemove.Length; i++)
                    {
                        using (ManagementObject dataInstance = kvpClass.CreateInstance())
                        {
                            dataInstance.Properties["Name"].Value = itemsToRemove[i];
                            // Items are matched on Name, so Data is sent empty.
                            dataInstance.Properties["Data"].Value = string.Empty;
                            dataInstance.Properties["Source"].Value = 0; //Guest = 1, Host = 0
                            dataItems[i] = dataInstance.GetText(TextFormat.CimDtd20);
                        }
                    }
                }

                using (ManagementBaseObject parameter = virtualSystemManagementService.GetMethodParameters("RemoveKvpItems"))
                {
                    parameter["TargetSystem"] = virtualMachinePath;
                    parameter["DataItems"] = dataItems;

                    using (ManagementBaseObject result = virtualSystemManagementService.InvokeMethod("RemoveKvpItems", parameter, null))
                    {
                        // The return codes are handled as in AddKVPItems: wait on Started, accept
                        // Completed, and throw on anything else.
                        if ((uint)result["ReturnValue"] == WMIReturnCode.Started)
                        {
                            //Wait for the job to complete as these calls are typically asynchronous
                            using (ManagementObject jobObject = new ManagementObject(scope, new ManagementPath((string)result["Job"]), null))
                            {
                                if (!JobCompleted(jobObject))
                                {
                                    throw new Exception(string.Format("WMI Job failed with error: {0}, {1}", jobObject["ErrorCode"], jobObject["ErrorDescription"]));
                                }
                            }
                        }
                        else if ((uint)result["ReturnValue"] != WMIReturnCode.Completed)
                        {
                            throw new Exception(string.Format("WMI Job failed to start with error: {0}", result["ReturnValue"]));
                        }
                    }
                }
            }
            finally
            {
                if (virtualSystemManagementServiceClass != null)
                {
                    virtualSystemManagementServiceClass.Dispose();
                }

                if (virtualSystemManagementService != null)
                {
                    virtualSystemManagementService.Dispose();
                }
            }
        }

        /// <summary>
        /// Parses each CIM-DTD XML item and keeps the text of the PROPERTY elements that carry an
        /// attribute whose value is Name or Data. For example, an item whose Name property holds Os
        /// and whose Data property holds Linux gives the entry Os → Linux. Items with an empty name
        /// or empty data are skipped, and for a repeated name the first item wins. A null array
        /// throws, and malformed XML throws from LoadXml.
        /// </summary>
        static Dictionary<string, string> TranslateKVPDataItems(string[] kvpXmlNodes)
        {
            //Takes the WMI strings representing the xml data for key value pair items and breaks out the name values pairs.
            if (kvpXmlNodes == null)
            {
                throw new ArgumentNullException("kvpXmlNodes");
            }

            Dictionary<string, string> items = new Dictionary<string, string>();
            foreach (string itemText in kvpXmlNodes)
            {
                XmlDocument xmlDocument = new XmlDocument();
                // With no resolver, the item text cannot make the parser load external DTDs or
                // entities.
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(itemText);

                string name = null;
                string data = null;

                foreach (XmlElement propertyNode in xmlDocument.SelectNodes("/INSTANCE/PROPERTY"))
                {
                    // Empty properties are passed over, so a name or data that stays null or empty
                    // makes the item drop out below.
                    if (!string.IsNullOrEmpty(propertyNode.InnerText))
                    {
                        foreach (XmlAttribute attribute in propertyNode.Attributes) //CLR why no .Where<>()... :|
                        {
                            if (attribute.Value == "Name")
                            {
                                name = propertyNode.InnerText;
                            }

                            if (attribute.Value == "Data")
                            {
                                data = propertyNode.InnerText;
                            }
                        }
                    }
                }

                // The ContainsKey check keeps a duplicate name from making Add throw.
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(data) && !items.ContainsKey(name))
                {
                    items.Add(name, data);
                }
            }

            return items;
        }

        /// <summary>
        /// Refreshes the job with Get and polls every 500 ms while JobState is Starting or Running,
        /// blocking the calling thread. It returns true only when the final state is Completed.
        /// Terminated, Killed, Exception or any other state returns false, and the caller then
        /// throws with the job's ErrorCode and ErrorDescription.
        /// </summary>
        static bool JobCompleted(ManagementObject job)
        {
            //Checks whether or not a job has completed
            job.Get();
            while ((ushort)job["JobState"] == WMIJobState.Running || (ushort)job["JobState"] == WMIJobState.Starting)
            {
                Thread.Sleep(500);
                job.Get();
            }

            ushort jobState = (ushort)job["JobState"];

            if (jobState != WMIJobState.Completed)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs one PowerShell command line from the app's base directory, so that the relative
        /// .\HyperV\ script paths resolve there. -EncodedCommand takes Base64 of UTF-16LE text, so
        /// quotes in the command need no further command-line escaping.
        /// </summary>
        static async Task ExecutePowerShell(string args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "powershell";
            startInfo.Arguments = $"-EncodedCommand {Convert.ToBase64String(Encoding.Unicode.GetBytes(args))}";
            startInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;

            Trace.TraceInformation("Running powershell {0}", args);

            using (var result = await ProcessEx.RunAsync(startInfo))
            {
                // On a non-zero exit code this throws with the first non-empty line of standard
                // output, or with a generic message when there is no output.
                if (result.ExitCode != 0)
                {
                    string errorMessage = "Error running PowerShell command";
                    if (!string.IsNullOrEmpty(result.StandardOutput))
                    {
                        // Lines are split on \n, and Trim removes a trailing \r and surrounding
                        // spaces.
                        errorMessage = result.StandardOutput.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).First().Trim();
                    }

                    throw new Exception(errorMessage);
                }
            }
        }

        /// <summary>
        /// Wraps a value in single quotes for PowerShell and doubles every single-quote character
        /// inside it, since a doubled quote is literal inside a single-quoted string. This includes
        /// the typographic single quotes, which PowerShell also accepts as quote characters. Null
        /// becomes ''. Example: O'Brien becomes 'O''Brien'.
        /// </summary>
        static string QuotePowerShell(string value)
        {
            var escaped = (value ?? string.Empty)
                .Replace("'", "''")
                .Replace("\u2018", "\u2018\u2018")
                .Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A")
                .Replace("\u201B", "\u201B\u201B");
            return "'" + escaped + "'";
        }

        static string EscapeWql(string value)
        {
            // Backslashes are doubled first and quotes get a backslash afterwards; the reverse
            // order would double the backslashes just added. Null becomes an empty string.
            // Example: a\b'c becomes a\\b\'c.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// JobState values of a WMI job. JobCompleted keeps waiting through Starting and Running
        /// and accepts only Completed.
        /// </summary>
        public static class WMIJobState
        {
            public const UInt16 New = 2;
            public const UInt16 Starting = 3;
            public const UInt16 Running = 4;
            public const UInt16 Suspended = 5;
            public const UInt16 ShuttingDown = 6;
            public const UInt16 Completed = 7;
            public const UInt16 Terminated = 8;
            public const UInt16 Killed = 9;
            public const UInt16 Exception = 10;
            public const UInt16 Service = 11;
        }

        /// <summary>
        /// ReturnValue codes of the WMI methods. The KVP methods treat Completed as done, Started
        /// as a job to wait on, and any other code as failure.
        /// </summary>
        public static class WMIReturnCode
        {
            public const UInt32 Completed = 0;
            public const UInt32 Started = 4096;
            public const UInt32 Failed = 32768;
            public const UInt32 AccessDenied = 32769;
            public const UInt32 NotSupported = 32770;
            public const UInt32 Unknown = 32771;
            public const UInt32 Timeout = 32772;
            public const UInt32 InvalidParameter = 32773;
            public const UInt32 SystemInUse = 32774;
            public const UInt32 InvalidState = 32775;
            public const UInt32 IncorrectDataType = 32776;
            public const UInt32 SystemNotAvailable = 32777;
            public const UInt32 OutofMemory = 32778;
        }

        /// <summary>
        /// An in-memory KVP store for simulation mode, held in a static ConcurrentDictionary keyed
        /// by VM name and shared by every caller in the process. The stored dictionary is the
        /// caller's own object, so later changes to it show up in reads.
        /// </summary>
        public class KvpFake
        {
            private static ConcurrentDictionary<string, Dictionary<string, string>> kvps
                = new ConcurrentDictionary<string, Dictionary<string, string>>();

            public static void AddKvpItems(string vmName, Dictionary<string, string> itemsToAdd)
            {
                Trace.TraceInformation("[Hyper-V simulation for '{0}'] Adding KVP items", vmName);
                // The indexer adds or overwrites the entry, so each call replaces the VM's whole
                // item set.
                kvps[vmName] = itemsToAdd;
            }

            public static Dictionary<string, string> GetVMAddedKVPItems(string vmName)
            {
                // An unknown VM yields a new empty dictionary each time, while a known VM returns
                // the stored dictionary itself.
                if (!kvps.ContainsKey(vmName))
                {
                    return new Dictionary<string, string>();
                }
                return kvps[vmName];
            }
        }
    }
}
