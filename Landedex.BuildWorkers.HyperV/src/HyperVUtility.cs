/*
 * Drives Hyper-V on the local host in two ways. Creating, tuning, deleting and exporting VMs runs
 * bundled PowerShell scripts through ExecutePowerShell, with every string argument quoted by
 * QuotePowerShell. Key-value pair (KVP) exchange goes through WMI in the root\virtualization\v2
 * namespace. Each KVP method finds the VM by display name with a WQL query escaped by EscapeWql
 * and uses the first match. It then either sends serialized Msvm_KvpExchangeDataItem instances to
 * the management service, waiting on any async job with JobCompleted, or reads exchange-item
 * arrays back and parses them with TranslateKVPDataItems.
 */
using Landedex.Utilities;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Landedex.BuildWorkers.HyperV
{
	[SupportedOSPlatform("windows")]
	public static class HyperVUtility
	{
		/// <summary>
		/// ReturnValue codes of Hyper-V WMI methods. The KVP methods treat Completed as immediate
		/// success, Started as an asynchronous job that must be polled, and every other value as
		/// failure.
		/// </summary>
		public static class WMIReturnCode
		{
			public const uint Completed = 0x0;
			public const uint Started = 0x1000;
			public const uint Failed = 0x8000;
			public const uint AccessDenied = 0x8001;
			public const uint NotSupported = 0x8002;
			public const uint Unknown = 0x8003;
			public const uint Timeout = 0x8004;
			public const uint InvalidParameter = 0x8005;
			public const uint SystemInUse = 0x8006;
			public const uint InvalidState = 0x8007;
			public const uint IncorrectDataType = 0x8008;
			public const uint SystemNotAvailable = 0x8009;
			public const uint OutofMemory = 0x800A;
		}

		/// <summary>
		/// Values of a WMI job's JobState property. JobCompleted keeps polling only while a job is
		/// Starting or Running, and counts only Completed as success.
		/// </summary>
		public static class WMIJobState
		{
			public const ushort New = 2;
			public const ushort Starting = 3;
			public const ushort Running = 4;
			public const ushort Suspended = 5;
			public const ushort ShuttingDown = 6;
			public const ushort Completed = 7;
			public const ushort Terminated = 8;
			public const ushort Killed = 9;
			public const ushort Exception = 10;
			public const ushort Service = 11;
		}

		/// <summary>
		/// Strings go through QuotePowerShell, numbers are formatted as is, and each boolean gets a
		/// $ prefix. vmqEnabled becomes $true and the other two flags become $True; PowerShell
		/// reads both as the boolean constant.
		/// </summary>
		public static async Task CreateVirtualMachine(string vmName, int generation, int ramMB, int cpuCount, bool nestedVirtualizationEnabled, string imagePath, int diskSizeGB, bool vmqEnabled, int networkVlan, string networkSwitchName, bool macAddressSpoofingEnabled, string hardDiskDirectory, int maxIOPS, int maxRamMB, CancellationToken cancellationToken)
		{
			await ExecutePowerShell(string.Format(@".\scripts\hyper-v\create-vm.ps1 -vmName {0} -imagePath {1} -diskSizeGB {2} -hardDiskDirectory {3} -generation {4} -cpuCount {5} -ramMB {6} -maxRamMB {7} -maxIOPS {8} -vmqEnabled ${9} -networkVlan {10} -networkSwitchName {11} -nestedVirtualizationEnabled ${12} -macAddressSpoofingEnabled ${13}", QuotePowerShell(vmName), QuotePowerShell(imagePath), diskSizeGB, QuotePowerShell(hardDiskDirectory), generation, cpuCount, ramMB, maxRamMB, maxIOPS, vmqEnabled.ToString().ToLowerInvariant(), networkVlan, QuotePowerShell(networkSwitchName), nestedVirtualizationEnabled, macAddressSpoofingEnabled));
		}

		/// <summary>
		/// Like the other script wrappers, this completes when the script exits with code 0 and
		/// throws otherwise.
		/// </summary>
		public static async Task UpdateVirtualMachineIOPS(string vmName, int maxIOPS, CancellationToken cancellationToken)
		{
			await ExecutePowerShell(string.Format(@".\scripts\hyper-v\update-vm-iops.ps1 -vmName {0} -maxIOPS {1}", QuotePowerShell(vmName), maxIOPS));
		}

		public static async Task DeleteVirtualMachine(string vmName, CancellationToken cancellationToken)
		{
			await ExecutePowerShell(string.Format(@".\scripts\hyper-v\delete-vm.ps1 -vmName {0}", QuotePowerShell(vmName)));
		}

		public static async Task ExportVirtualMachine(string vmName, string snapshotPath, CancellationToken cancellationToken)
		{
			await ExecutePowerShell(string.Format(@".\scripts\hyper-v\export-vm.ps1 -vmName {0} -snapshotPath {1}", QuotePowerShell(vmName), QuotePowerShell(snapshotPath)));
		}

		/// <summary>
		/// Wraps the value in single quotes so PowerShell takes it literally. Any single-quote
		/// character, including the typographic variants PowerShell also accepts as quotes, is
		/// doubled. Example: O'Brien becomes 'O''Brien', and null becomes ''.
		/// </summary>
		private static string QuotePowerShell(string value)
		{
			var text = value ?? string.Empty;
			var builder = new System.Text.StringBuilder("'");
			foreach (var c in text)
			{
				builder.Append(c);
				if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
					builder.Append(c);
			}
			builder.Append('\'');
			return builder.ToString();
		}

		/// <summary>
		/// Escapes a value for a single-quoted WQL string literal. Backslashes are doubled before
		/// quotes are escaped, so the backslash added for a quote is not doubled again. Example:
		/// a\b'c becomes a\\b\'c.
		/// </summary>
		private static string EscapeWql(string value)
		{
			return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
		}

		private static async Task ExecutePowerShell(string args)
		{
			var startInfo = new ProcessStartInfo();
			startInfo.FileName = "powershell";
			// -EncodedCommand takes base64 of UTF-16LE text, which Encoding.Unicode produces. The
			// script line therefore needs no further command-line quoting.
			startInfo.Arguments = string.Format("-EncodedCommand {0}", System.Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(args)));
			// The scripts are called by relative paths (.\scripts\hyper-v\...), so the working
			// directory must be the application directory for them to be found.
			startInfo.WorkingDirectory = EnvironmentUtility.GetApplicationDirectory();

			Trace.TraceInformation("Running powershell {0}", args);

			using (var result = await ProcessEx.RunAsync(startInfo))
			{
				if (result.ExitCode != 0)
				{
					var error = "Error running PowerShell command";

					if (!string.IsNullOrEmpty(result.StandardOutput))
					{
						// On a non-zero exit, the first non-empty line of standard output becomes
						// the exception message, trimmed of the trailing \r on Windows line
						// endings.
						error = result.StandardOutput.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries).First().Trim();
					}

					throw new System.Exception(error);
				}
			}
		}

		/// <summary>
		/// Adds new items to be exchanged via Hyper-V, must not overwrite any of the existing ones
		/// </summary>
		public static void AddKVPItems(string vmName, Dictionary<string, string> itemsToAdd)
		{
			// "." addresses the local machine in the WMI scope path.
			string serverName = ".";
			if (string.IsNullOrEmpty(vmName))
				throw new System.ArgumentNullException("virtualMachineName");
			if (itemsToAdd == null || itemsToAdd.Count == 0)
				throw new System.ArgumentException("itemsToAdd cannot be null or empty");
			// Requests are limited to 128 items; a dictionary's keys are already unique, so no
			// name is sent twice.
			if (itemsToAdd.Count > 128)
				throw new System.ArgumentException("itemsToAdd cannot contain more than 128 items");

			ManagementObject vmms = null;
			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\virtualization\v2", serverName));
				ManagementPath path = new ManagementPath("Msvm_VirtualSystemManagementService");

				using (ManagementClass clsVMMS = new ManagementClass(scope, path, null))
				{
					// Only the first management service instance is used; the loop just pulls one
					// element from the collection.
					foreach (ManagementBaseObject inVMMS in clsVMMS.GetInstances())
					{
						vmms = (ManagementObject)inVMMS;
						break;
					}
				}

				if (vmms == null)
					throw new System.Exception(string.Format("Hyper-V Host ({0}) Management Object Instance was not found in WMI.", serverName));

				string vmPath = null;
				// ElementName is the VM's display name, so if several VMs share the name, the
				// first one returned is targeted.
				SelectQuery vmquery = new SelectQuery(string.Format("SELECT * FROM Msvm_ComputerSystem WHERE ElementName = '{0}'", EscapeWql(vmName)));
				using (ManagementObjectSearcher vmsearcher = new ManagementObjectSearcher(scope, vmquery))
				{
					foreach (ManagementObject vm in vmsearcher.Get())
					{
						// Only the path string is needed for TargetSystem, so the VM object is
						// disposed right away.
						vmPath = vm.Path.Path;
						vm.Dispose();
						break;
					}

					if (vmPath == null)
						throw new System.Exception(string.Format("Virtual Machine ({0}) WMI instance was not found on the Hyper-V Host {1}.", vmName, serverName));
				}

				// Add the kvp items
				string[] itemsToAddAsXml = new string[itemsToAdd.Count];

				using (ManagementClass clsKVP = new ManagementClass(scope, new ManagementPath("Msvm_KvpExchangeDataItem"), null))
				{
					int i = 0;
					foreach (KeyValuePair<string, string> kvp in itemsToAdd)
					{
						using (ManagementObject instKVP = clsKVP.CreateInstance())
						{
							instKVP.Properties["Name"].Value = kvp.Key;
							instKVP.Properties["Data"].Value = kvp.Value;
							// Source 0 marks each item as written by the host.
							instKVP.Properties["Source"].Value = 0;
							// AddKvpItems takes embedded instances as CIM DTD 2.0 XML strings, so
							// each item is serialized rather than passed as an object.
							itemsToAddAsXml[i] = instKVP.GetText(TextFormat.CimDtd20);
							i++;
						}
					}
				}

				using (ManagementBaseObject inParams = vmms.GetMethodParameters("AddKvpItems"))
				{
					inParams["TargetSystem"] = vmPath;
					inParams["DataItems"] = itemsToAddAsXml;

					// KVP async method - Job can be used to follow-up on progress
					using (ManagementBaseObject outParams = vmms.InvokeMethod("AddKvpItems", inParams, null))
					{
						// WMI job may be returned
						if ((uint)outParams["ReturnValue"] == WMIReturnCode.Started)
						{
							// For a Started return, the Job out parameter holds the job's WMI
							// path. The method blocks until JobCompleted says the job finished,
							// and throws with the job's error code and description otherwise.
							using (ManagementObject job = new ManagementObject(scope, new ManagementPath((string)outParams["Job"]), null))
							{
								if (!JobCompleted(job))
								{
									throw new System.Exception(string.Format("WMI Job failed with error: {0}, {1}", job["ErrorCode"], job["ErrorDescription"]));
								}
							}
						}
						else if ((uint)outParams["ReturnValue"] == WMIReturnCode.Completed)
						{
							// Success, no job was necessary
						}
						else
						{
							throw new System.Exception(string.Format("WMI Job failed to start with error: {0}", outParams["ReturnValue"]));
						}

						return;
					}
				}
			}
			finally
			{
				// Cleanup
				if (vmms != null)
					vmms.Dispose();
			}
		}

		/// <summary>
		/// Get the KVP items added by the host
		/// </summary>
		public static Dictionary<string, string> GetVMAddedKVPItems(string virtualMachineName)
		{
			// Reads the component's GuestIntrinsicExchangeItems property.
			return GetVMAddedKVPItems(virtualMachineName, "GuestIntrinsicExchangeItems");
		}

		public static Dictionary<string, string> GetLinuxVMAddedKVPItems(string virtualMachineName)
		{
			// Reads the component's GuestExchangeItems property.
			return GetVMAddedKVPItems(virtualMachineName, "GuestExchangeItems");
		}

		/// <summary>
		/// Finds the VM, follows the Msvm_SystemDevice association to its
		/// Msvm_KvpExchangeComponent, and parses the named string-array property. The VM and
		/// component are held outside the using blocks so they survive the searcher and are
		/// disposed in finally, after the return value is built. If the property is not a string
		/// array, the cast yields null and TranslateKVPDataItems throws ArgumentNullException.
		/// </summary>
		private static Dictionary<string, string> GetVMAddedKVPItems(string virtualMachineName, string exchangeItemsName)
		{
			string serverName = ".";
			if (string.IsNullOrEmpty(virtualMachineName))
				throw new System.ArgumentNullException("virtualMachineName");

			ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\virtualization\v2", serverName));
			SelectQuery vmquery = new SelectQuery(string.Format("SELECT * FROM Msvm_ComputerSystem WHERE ElementName = '{0}'", EscapeWql(virtualMachineName)));

			ManagementObject vm = null;
			ManagementObject kvpExchangeComponent = null;
			try
			{
				using (ManagementObjectSearcher vmsearcher = new ManagementObjectSearcher(scope, vmquery))
				{
					foreach (ManagementObject managementObject in vmsearcher.Get())
					{
						vm = managementObject;
						// Dispose outside of using block
						break;
					}

					if (vm == null)
						throw new System.Exception(string.Format("Virtual Machine ({0}) WMI instance was not found on the Hyper-V Host {1}.", virtualMachineName, serverName));
				}

				// vm.ToString() yields the object's WMI path, which the ASSOCIATORS OF query needs
				// between the braces.
				RelatedObjectQuery relatedQuery = new RelatedObjectQuery(
					"Associators of {" + vm.ToString() +
					"} Where AssocClass=Msvm_SystemDevice ResultClass=Msvm_KvpExchangeComponent");

				using (ManagementObjectSearcher kvpSearcher = new ManagementObjectSearcher(scope, relatedQuery))
				{
					foreach (ManagementObject managementObject in kvpSearcher.Get())
					{
						kvpExchangeComponent = managementObject;
						// Dispose outside of using block
						break;
					}

					if (kvpExchangeComponent == null)
						throw new System.Exception(string.Format("Virtual Machine ({0}) KVPExchangeComponent items were not found.", virtualMachineName));

					return TranslateKVPDataItems(kvpExchangeComponent.Properties[exchangeItemsName].Value as string[]);
				}
			}
			finally
			{
				// Cleanup
				if (vm != null)
					vm.Dispose();
				if (kvpExchangeComponent != null)
					kvpExchangeComponent.Dispose();
			}
		}

		/// <summary>
		/// Walks three hops by GetRelated: VM, then KVP component, then its setting data. It reads
		/// HostExchangeItems, the items the host has pushed, and throws if any hop finds nothing.
		/// All three objects are disposed in finally.
		/// </summary>
		public static Dictionary<string, string> GetHostAddedKVPItems(string virtualMachineName)
		{
			string serverName = ".";
			if (string.IsNullOrEmpty(virtualMachineName))
				throw new System.ArgumentNullException("virtualMachineName");

			ManagementObject vm = null;
			ManagementObject kvpExchangeComponent = null;
			ManagementObject kvpExchangeComponentSetting = null;
			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\virtualization\v2", serverName));
				SelectQuery vmquery = new SelectQuery(string.Format("SELECT * FROM Msvm_ComputerSystem WHERE ElementName = '{0}'", EscapeWql(virtualMachineName)));

				using (ManagementObjectSearcher vmsearcher = new ManagementObjectSearcher(scope, vmquery))
				{
					foreach (ManagementObject managementObject in vmsearcher.Get())
					{
						vm = managementObject;
						// Exit foreach loop WITHOUT disposing, outside of using block
						break;
					}

					if (vm == null)
						throw new System.Exception(string.Format("Virtual Machine ({0}) WMI instance was not found on the Hyper-V Host {1}.", virtualMachineName, serverName));
				}

				foreach (ManagementObject instance in vm.GetRelated("Msvm_KvpExchangeComponent"))
				{
					kvpExchangeComponent = instance;
					// Exit foreach loop WITHOUT disposing, outside of using block
					break;
				}

				if (kvpExchangeComponent == null)
					throw new System.Exception(string.Format("Virtual Machine ({0}) KVPExchangeComponent Host item was not found.", virtualMachineName));

				foreach (ManagementObject instance in kvpExchangeComponent.GetRelated("Msvm_KvpExchangeComponentSettingData"))
				{
					kvpExchangeComponentSetting = instance;
					// Exit foreach loop WITHOUT disposing, outside of using block
					break;
				}

				if (kvpExchangeComponentSetting == null)
					throw new System.Exception(string.Format("Virtual Machine ({0}) KVPExchangeComponentSettingData Host item was not found.", virtualMachineName));

				return TranslateKVPDataItems(kvpExchangeComponentSetting.Properties["HostExchangeItems"].Value as string[]);
			}
			finally
			{
				// Cleanup
				if (vm != null)
					vm.Dispose();
				if (kvpExchangeComponent != null)
					kvpExchangeComponent.Dispose();
				if (kvpExchangeComponentSetting != null)
					kvpExchangeComponentSetting.Dispose();
			}
		}

		/// <summary>
		/// Removes items from being watched via Hyper-V
		/// </summary>
		public static void RemoveKVPItems(string vmName, string[] itemsToRemove)
		{
			// Mirrors AddKVPItems, but each item carries only its name with empty data and is sent
			// to RemoveKvpItems. It has the same 128-item cap and the same job handling.
			string serverName = ".";
			if (string.IsNullOrEmpty(vmName))
				throw new System.ArgumentNullException("vmName");
			if (itemsToRemove == null || itemsToRemove.Length == 0)
				throw new System.ArgumentException("itemsToRemove cannot be null or empty");
			if (itemsToRemove.Length > 128)
				throw new System.ArgumentException("itemsToRemove cannot contain more than 128 items");

			ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\virtualization\v2", serverName));
			ManagementClass clsVMMS = null;
			ManagementObject vmms = null;
			try
			{
				ManagementPath path = new ManagementPath("Msvm_VirtualSystemManagementService");

				// The class is kept in a variable rather than a using block, so it is disposed in
				// finally together with the service instance.
				clsVMMS = new ManagementClass(scope, path, null);
				foreach (ManagementBaseObject inVMMS in clsVMMS.GetInstances())
				{
					vmms = (ManagementObject)inVMMS;
					break;
				}

				if (vmms == null)
					throw new System.Exception(string.Format("Hyper-V Host ({0}) Management Object Instance was not found in WMI.", serverName));

				string vmPath = null;
				SelectQuery vmquery = new SelectQuery(string.Format("SELECT * FROM Msvm_ComputerSystem WHERE ElementName = '{0}'", EscapeWql(vmName)));
				using (ManagementObjectSearcher vmsearcher = new ManagementObjectSearcher(scope, vmquery))
				{
					foreach (ManagementObject vm in vmsearcher.Get())
					{
						vmPath = vm.Path.Path;
						vm.Dispose();
						break;
					}
				}

				if (vmPath == null)
					throw new System.Exception(string.Format("Virtual Machine ({0}) WMI instance was not found on the Hyper-V Host {1}.", vmName, serverName));

				// Remove the kvp items
				string[] itemsToRemoveAsXml = new string[itemsToRemove.Length];

				using (ManagementClass clsKVP = new ManagementClass(scope, new ManagementPath("Msvm_KvpExchangeDataItem"), null))
				{
					for (int i = 0; i < itemsToRemove.Length; i++)
					{
						using (ManagementObject instKVP = clsKVP.CreateInstance())
						{
							instKVP.Properties["Name"].Value = itemsToRemove[i];
							instKVP.Properties["Data"].Value = string.Empty;
							instKVP.Properties["Source"].Value = 0;

							itemsToRemoveAsXml[i] = instKVP.GetText(TextFormat.CimDtd20);
						}
					}
				}

				using (ManagementBaseObject inParams = vmms.GetMethodParameters("RemoveKvpItems"))
				{
					inParams["TargetSystem"] = vmPath;
					inParams["DataItems"] = itemsToRemoveAsXml;

					// KVP async method - Job can be used to follow-up on progress
					using (ManagementBaseObject outParams = vmms.InvokeMethod("RemoveKvpItems", inParams, null))
					{
						// WMI job may be returned
						if ((uint)outParams["ReturnValue"] == WMIReturnCode.Started)
						{
							using (ManagementObject job = new ManagementObject(scope, new ManagementPath((string)outParams["Job"]), null))
							{
								if (!JobCompleted(job))
								{
									throw new System.Exception(string.Format("WMI Job failed with error: {0}, {1}", job["ErrorCode"], job["ErrorDescription"]));
								}
							}
						}
						else if ((uint)outParams["ReturnValue"] == WMIReturnCode.Completed)
						{
							// Success, no job was necessary
						}
						else
						{
							throw new System.Exception(string.Format("WMI Job failed to start with error: {0}", outParams["ReturnValue"]));
						}

						return;
					}
				}
			}
			finally
			{
				// Cleanup
				if (clsVMMS != null)
					clsVMMS.Dispose();
				if (vmms != null)
					vmms.Dispose();
			}
		}

		/// <summary>
		/// Parses each CIM XML instance into one dictionary entry, using the text of its Name and
		/// Data PROPERTY elements. Entries with an empty name or empty data are dropped, and the
		/// first occurrence of a name wins. Example: items Foo=Bar, Foo=Baz and Qux= give {Foo:
		/// Bar}. Malformed XML lets LoadXml throw.
		/// </summary>
		private static Dictionary<string, string> TranslateKVPDataItems(string[] kvpXmlNodes)
		{
			if (kvpXmlNodes == null)
				throw new System.ArgumentNullException("kvpXmlNodes");

			Dictionary<string, string> output = new Dictionary<string, string>();

			foreach (var node in kvpXmlNodes)
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(node);

				string itemName = null;
				string itemData = null;

				foreach (XmlElement el in doc.SelectNodes("/INSTANCE/PROPERTY"))
				{
					if (!string.IsNullOrEmpty(el.InnerText))
					{
						foreach (XmlAttribute att in el.Attributes)
						{
							// Matches on any attribute whose value is Name or Data, not only the
							// NAME attribute, so a PROPERTY whose other attributes carry those
							// words would also match.
							if (att.Value == "Name")
								itemName = el.InnerText;

							if (att.Value == "Data")
								itemData = el.InnerText;
						}
					}
				}

				if (!string.IsNullOrEmpty(itemName) && !string.IsNullOrEmpty(itemData) && !output.ContainsKey(itemName))
					output.Add(itemName, itemData);
			}

			return output;
		}

		/// <summary>
		/// Refreshes the job and then re-reads it every 500 ms while it is Starting (3) or Running
		/// (4), blocking the calling thread. Any other state ends the wait, including New or
		/// Suspended, and only Completed (7) returns true.
		/// </summary>
		private static bool JobCompleted(ManagementObject job)
		{
			job.Get();

			while ((ushort)job["JobState"] == WMIJobState.Starting || (ushort)job["JobState"] == WMIJobState.Running)
			{
				Thread.Sleep(500);
				job.Get();
			}
			if ((ushort)job["JobState"] != WMIJobState.Completed)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// In-memory per-VM KVP store shared across the process through a static
		/// ConcurrentDictionary.
		/// </summary>
		public class KvpFake
		{
			private static ConcurrentDictionary<string, Dictionary<string, string>> kvps = new ConcurrentDictionary<string, Dictionary<string, string>>();

			public static void AddKvpItems(string vmName, Dictionary<string, string> itemsToAdd)
			{
				Trace.TraceInformation("[Hyper-V simulation for '{0}'] Adding KVP items", vmName);
				// Replaces the VM's whole set rather than merging, and keeps a reference to the
				// caller's dictionary.
				kvps[vmName] = itemsToAdd;
			}

			public static Dictionary<string, string> GetVMAddedKVPItems(string vmName)
			{
				// An unknown VM gets a new empty dictionary; a known one gets the stored
				// dictionary object itself.
				if (!kvps.ContainsKey(vmName))
				{
					return new Dictionary<string, string>();
				}
				return kvps[vmName];
			}
		}
	}
}
