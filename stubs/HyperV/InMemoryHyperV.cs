// Stand-in for this machine's Hyper-V as its WMI provider shows it: the virtual machines, their
// settings and devices, the resource pools and their default settings, the virtual switches, the
// virtual hard disk files (a JSON format of its own) and the jobs of the methods that run as jobs.
// The state lives here and changes only through the methods; every instance handed out is a copy.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Serialization;
using Newtonsoft.Json.Linq;
using SimCim.Core;

namespace Docker.Stubs.HyperV
{
    public class InMemoryHyperV
    {
        private const string V2 = "root/virtualization/v2";
        private const string StandardCimV2 = "root/standardcimv2";
        private const uint Completed = 0, Started = 4096, Failed = 32768;
        private const ushort JobRunning = 4, JobCompleted = 7;
        private const ushort Running = 2, Stopped = 3;
        private const string VhdxSignature = "in-memory-hyper-v-vhdx";

        private readonly List<CimInstance> _instances = new List<CimInstance>();
        private readonly Dictionary<string, List<CimInstance>> _affectedByJob = new Dictionary<string, List<CimInstance>>();
        private readonly Subject<CimInstance> _modifications = new Subject<CimInstance>();

        private static readonly string[] SubTypes =
        {
            "Microsoft:Hyper-V:Synthetic SCSI Controller", "Microsoft:Hyper-V:Synthetic Disk Drive", "Microsoft:Hyper-V:Synthetic DVD Drive",
            "Microsoft:Hyper-V:Virtual Hard Disk", "Microsoft:Hyper-V:Virtual CD/DVD Disk"
        };

        /// <summary>
        /// This machine's Hyper-V.
        /// </summary>
        public static readonly InMemoryHyperV Machine = new InMemoryHyperV();

        private InMemoryHyperV()
        {
            Add(V2, "Msvm_VirtualSystemManagementService", ("Name", "vmms"));
            Add(V2, "Msvm_VirtualSystemManagementCapabilities", ("InstanceID", "Microsoft:VirtualSystemManagementCapabilities"));
            foreach (var subType in new[] { 1, 2 })
            {
                Add(V2, "Msvm_VirtualSystemSettingData",
                    ("InstanceID", $"Microsoft:Definition\\VirtualSystem\\VirtualSystemSubType\\Microsoft:Hyper-V:SubType:{subType}"),
                    ("VirtualSystemSubType", $"Microsoft:Hyper-V:SubType:{subType}"), ("ElementName", "New Virtual Machine"),
                    ("AutomaticStartupAction", (ushort)3), ("AutomaticShutdownAction", (ushort)3), ("SecureBootEnabled", subType == 2));
            }
            Add(V2, "Msvm_ImageManagementService", ("Name", "vhdsvc"));
            Add(V2, "Msvm_VirtualEthernetSwitchManagementService", ("Name", "nvspwmi"));
            foreach (var subType in SubTypes)
            {
                Add(V2, "Msvm_ResourcePool", ("InstanceID", $"Microsoft:Pool\\{subType}"), ("ResourceSubType", subType), ("Primordial", true));
                Add(V2, "Msvm_AllocationCapabilities", ("InstanceID", $"Microsoft:Capabilities\\{subType}"), ("ResourceSubType", subType));
                Add(V2, subType.Contains("Virtual") ? "Msvm_StorageAllocationSettingData" : "Msvm_ResourceAllocationSettingData",
                    ("InstanceID", $"Microsoft:Definition\\{subType}\\Default"), ("ResourceSubType", subType));
            }
            Add("root/cimv2", "Win32_ComputerSystem", ("Name", Environment.MachineName), ("HypervisorPresent", true));
            Add("root/cimv2", "Win32_Processor", ("DeviceID", "CPU0"), ("NumberOfLogicalProcessors", (uint)Environment.ProcessorCount));
        }

        internal IObservable<CimInstance> Modifications => _modifications.AsObservable();

        private CimInstance Add(string namespaceName, string className, params (string Name, object Value)[] properties)
        {
            var instance = new CimInstance(new CimSession(this).GetClass(namespaceName, className));
            foreach (var (name, value) in properties)
            {
                instance[name] = value;
            }
            lock (_instances) _instances.Add(instance);
            return instance;
        }

        private static string Key(CimInstance instance) => (string)(instance["InstanceID"] ?? instance["Name"]);

        private static string ClassOf(CimInstance instance) => instance.CimSystemProperties.ClassName;

        private List<CimInstance> Where(Func<CimInstance, bool> predicate)
        {
            lock (_instances) return _instances.Where(predicate).ToList();
        }

        internal CimInstance Find(CimInstance instance)
        {
            return Where(i => ClassOf(i) == ClassOf(instance) && Key(i) == Key(instance)).SingleOrDefault();
        }

        internal void Delete(CimInstance instance)
        {
            lock (_instances) _instances.RemoveAll(i => ClassOf(i) == ClassOf(instance) && Key(i) == Key(instance));
        }

        /// <summary>
        /// Instances of the classes that match a WQL filter such as "ElementName = 'x' AND Primordial = true".
        /// </summary>
        internal IEnumerable<CimInstance> Query(string namespaceName, IEnumerable<string> classNames, string filter)
        {
            var classes = new HashSet<string>(classNames);
            // Only equality clauses joined by AND are understood, and values are compared as
            // strings without regard to case. WQL operators such as OR, LIKE or less-than, which
            // WMI accepts, are not parsed as such. An empty filter yields no clauses and so
            // matches every instance of the named classes.
            var clauses = Regex.Split(filter, @"\s+AND\s+", RegexOptions.IgnoreCase).Where(c => c.Trim() != "")
                .Select(c => c.Split(new[] { '=' }, 2)).Select(c => (Name: c[0].Trim(), Value: c[1].Trim().Trim('\'')));
            var candidates = classes.Contains("Msvm_SummaryInformation") ? SummaryInformation() : Where(i => i.CimSystemProperties.Namespace == namespaceName);
            return candidates.Where(i => classes.Contains(ClassOf(i)))
                .Where(i => clauses.All(c => string.Equals(i[c.Name]?.ToString(), c.Value, StringComparison.OrdinalIgnoreCase)))
                .Select(i => new CimInstance(i)).ToList();
        }

        private IEnumerable<CimInstance> SummaryInformation()
        {
            return Where(i => ClassOf(i) == "Msvm_ComputerSystem").Select(vm =>
            {
                var summary = new CimInstance(new CimSession(this).GetClass(V2, "Msvm_SummaryInformation"));
                summary["Name"] = vm["Name"];
                summary["ElementName"] = vm["ElementName"];
                summary["EnabledState"] = vm["EnabledState"];
                var processor = Where(i => ClassOf(i) == "Msvm_ProcessorSettingData" && Key(i).StartsWith($"Microsoft:{vm["Name"]}\\")).SingleOrDefault();
                summary["NumberOfProcessors"] = (ushort)(ulong)(processor?["VirtualQuantity"] ?? 0UL);
                return summary;
            });
        }

        /// <summary>
        /// The instances that an association relates to the source, in the asked role.
        /// </summary>
        internal IEnumerable<CimInstance> Associated(string association, string role, CimInstance source)
        {
            var key = Key(source);
            Func<CimInstance, bool> related;
            switch (association + "." + role)
            {
                case "Msvm_ComputerSystemSummaryInformation.Antecedent":
                    related = i => ClassOf(i) == "Msvm_ComputerSystem" && (string)i["Name"] == (string)source["Name"];
                    break;
                case "Msvm_ElementCapabilities.Capabilities":
                    related = i => ClassOf(source) == "Msvm_VirtualSystemManagementService"
                        ? ClassOf(i) == "Msvm_VirtualSystemManagementCapabilities"
                        : ClassOf(i) == "Msvm_AllocationCapabilities" && (string)i["ResourceSubType"] == (string)source["ResourceSubType"];
                    break;
                case "Msvm_SettingsDefineCapabilities.PartComponent":
                    related = i => Key(i)?.StartsWith("Microsoft:Definition\\") == true && (ClassOf(source) == "Msvm_VirtualSystemManagementCapabilities"
                        ? ClassOf(i) == "Msvm_VirtualSystemSettingData"
                        : (string)i["ResourceSubType"] == (string)source["ResourceSubType"]);
                    break;
                case "Msvm_AffectedJobElement.AffectedElement":
                    lock (_affectedByJob) return _affectedByJob[key].Select(Find).Where(i => i != null).Select(i => new CimInstance(i)).ToList();
                case "Msvm_SettingsDefineState.SettingData":
                    related = i => ClassOf(i) == "Msvm_VirtualSystemSettingData" && Key(i) == $"Microsoft:{source["Name"]}";
                    break;
                case "Msvm_VirtualSystemSettingDataComponent.PartComponent":
                    related = i => Key(i)?.StartsWith(key + "\\") == true;
                    break;
                case "Msvm_ResourceDependentOnResource.Dependent":
                    related = i => i["Parent"] is string parent && KeyOfPath(parent) == key;
                    break;
                case "MSFT_NetIPInterfaceAdapter.Antecedent":
                    related = i => ClassOf(i) == "MSFT_NetIPInterface" && Equals(i["InterfaceIndex"], source["InterfaceIndex"]);
                    break;
                case "MSFT_NetIPInterfaceIPAddress.Dependent":
                    related = i => ClassOf(i) == "MSFT_NetIPAddress" && Equals(i["InterfaceIndex"], source["InterfaceIndex"]);
                    break;
                default:
                    // An association or role not listed above raises InvalidClass, whereas Hyper-V
                    // knows many more associations.
                    throw new CimException(NativeErrorCode.InvalidClass, $"Unknown association {association}.{role}");
            }
            return Where(related).Select(i => new CimInstance(i)).ToList();
        }

        /// <summary>
        /// The key in an object path such as root/virtualization/v2:Msvm_X.InstanceID="Microsoft:a\\b".
        /// </summary>
        private static string KeyOfPath(string path)
        {
            var match = Regex.Match(path, "\\.(?:InstanceID|Name)=\"(.*)\"$");
            return match.Success ? Regex.Unescape(match.Groups[1].Value) : null;
        }

        private static CimInstance Deserialize(string xml)
        {
            uint offset = 0;
            using (var deserializer = CimDeserializer.Create("MI_XML", 0))
            {
                return deserializer.DeserializeInstance(Encoding.Unicode.GetBytes(xml), ref offset, new CimSession(Machine).EnumerateClasses(V2));
            }
        }

        /// <summary>
        /// The work is done; the job's completion arrives as a modification event.
        /// </summary>
        private (uint, CimInstance) Job(params CimInstance[] affected)
        {
            // Every job here ends in JobState 7 (Completed) about 20 ms later, and no job ever
            // ends in an error state, unlike Hyper-V, where a job can fail or be killed. Only the
            // completed state is published as a modification event, and the copy returned to the
            // caller still says 4 (Running).
            var job = Add(V2, "Msvm_ConcreteJob", ("InstanceID", Guid.NewGuid().ToString().ToUpperInvariant()), ("JobState", JobRunning));
            lock (_affectedByJob) _affectedByJob[Key(job)] = affected.ToList();
            var running = new CimInstance(job);
            Task.Run(async () =>
            {
                await Task.Delay(20);
                job["JobState"] = JobCompleted;
                _modifications.OnNext(new CimInstance(job));
            });
            return (Started, running);
        }

        internal (uint, CimInstance, CimInstance) DefineSystem(string systemSettings)
        {
            var settings = Deserialize(systemSettings);
            var id = Guid.NewGuid().ToString().ToUpperInvariant();
            var vm = Add(V2, "Msvm_ComputerSystem", ("Name", id), ("ElementName", settings["ElementName"]), ("EnabledState", Stopped));
            settings["InstanceID"] = $"Microsoft:{id}";
            lock (_instances) _instances.Add(settings);
            Add(V2, "Msvm_ProcessorSettingData", ("InstanceID", $"Microsoft:{id}\\{Guid.NewGuid()}"), ("ResourceSubType", "Microsoft:Hyper-V:Processor"), ("VirtualQuantity", 1UL));
            Add(V2, "Msvm_MemorySettingData", ("InstanceID", $"Microsoft:{id}\\{Guid.NewGuid()}"), ("ResourceSubType", "Microsoft:Hyper-V:Memory"),
                ("VirtualQuantity", 1024UL), ("DynamicMemoryEnabled", true));
            // The resulting system is always null here, so the new VM can be reached only through
            // the job's Msvm_AffectedJobElement association. Hyper-V's DefineSystem returns a
            // reference to it in ResultingSystem.
            var (retval, job) = Job(vm);
            return (retval, job, null);
        }

        internal (uint, CimInstance) DestroySystem(CimInstance system)
        {
            var stored = Find(system);
            if (stored == null)
            {
                return (Failed, null);
            }
            lock (_instances)
            {
                if (ClassOf(stored) == "Msvm_VirtualEthernetSwitch")
                {
                    var port = _instances.Where(i => ClassOf(i) == "Msvm_InternalEthernetPort" && Equals(i["ElementName"], stored["ElementName"])).ToList();
                    var adapters = _instances.Where(i => ClassOf(i) == "MSFT_NetAdapter" && port.Any(p => $"Microsoft:{i["DeviceID"]}".Replace("{", "").Replace("}", "") == (string)p["DeviceID"])).ToList();
                    _instances.RemoveAll(i => port.Contains(i) || adapters.Any(a => Equals(a["InterfaceIndex"], i["InterfaceIndex"])));
                }
                _instances.RemoveAll(i => i == stored || Key(i) == $"Microsoft:{stored["Name"]}" || Key(i)?.StartsWith($"Microsoft:{stored["Name"]}\\") == true);
            }
            return Job();
        }

        internal (uint, CimInstance) RequestStateChange(CimInstance system, ushort requestedState)
        {
            var stored = Find(system);
            // Only 2 (Running) and 3 (Stopped) are accepted, and any other requested state fails
            // with 32768, whereas Hyper-V also accepts states such as paused or saved.
            if (stored == null || (requestedState != Running && requestedState != Stopped))
            {
                return (Failed, null);
            }
            // EnabledState changes at once, before the job completes, while a real VM passes
            // through intermediate states as its job runs.
            stored["EnabledState"] = requestedState;
            return Job(stored);
        }

        /// <summary>
        /// Each new setting gets an id under the VM's settings; its parent must exist, and a virtual
        /// hard disk's file too.
        /// </summary>
        internal (uint, CimInstance, IEnumerable<CimInstance>) AddResourceSettings(CimInstance systemSettings, string[] resourceSettings)
        {
            var owner = Find(systemSettings);
            var added = resourceSettings.Select(Deserialize).ToList();
            if (owner == null || added.Any(r => r["Parent"] is string parent && !Where(i => Key(i) == KeyOfPath(parent)).Any())
                              || added.Any(r => (string)r["ResourceSubType"] == "Microsoft:Hyper-V:Virtual Hard Disk" && !File.Exists(((string[])r["HostResource"])?.FirstOrDefault() ?? "")))
            {
                return (Failed, null, Enumerable.Empty<CimInstance>());
            }
            foreach (var setting in added)
            {
                setting["InstanceID"] = $"{Key(owner)}\\{Guid.NewGuid()}";
                lock (_instances) _instances.Add(setting);
            }
            // The settings are added synchronously, with Completed and no job, and the copies
            // returned carry the InstanceIDs assigned above.
            return (Completed, null, added.Select(a => new CimInstance(a)).ToList());
        }

        /// <summary>
        /// A VM can't have more processors than this machine.
        /// </summary>
        internal (uint, CimInstance, IEnumerable<CimInstance>) ModifySettings(string[] settings)
        {
            var changes = settings.Select(Deserialize).ToList();
            var targets = changes.Select(Find).ToList();
            // Example of the processor limit: on an 8-processor machine, a processor setting with
            // VirtualQuantity 9 fails the whole call with 32768, and none of the changes are
            // applied.
            if (targets.Any(t => t == null) || changes.Any(c => ClassOf(c) == "Msvm_ProcessorSettingData" && (ulong)c["VirtualQuantity"] > (ulong)Environment.ProcessorCount))
            {
                return (Failed, null, Enumerable.Empty<CimInstance>());
            }
            for (var n = 0; n < changes.Count; n++)
            {
                foreach (var property in changes[n].CimInstanceProperties)
                {
                    targets[n][property.Name] = property.Value;
                }
            }
            return (Completed, null, targets.Select(t => new CimInstance(t)).ToList());
        }

        internal (uint, CimInstance) RemoveResourceSettings(IEnumerable<CimInstance> settings)
        {
            var keys = settings.Select(Key).ToList();
            lock (_instances) _instances.RemoveAll(i => keys.Contains(Key(i)) || (i["Parent"] is string parent && keys.Contains(KeyOfPath(parent))));
            return (Completed, null);
        }

        private static JObject ReadVhdx(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            var disk = JObject.Parse(File.ReadAllText(path));
            return (string)disk["Signature"] == VhdxSignature ? disk : null;
        }

        internal (uint, CimInstance) CreateVirtualHardDisk(string settingData)
        {
            var settings = Deserialize(settingData);
            var path = (string)settings["Path"];
            if (File.Exists(path))
            {
                return (Failed, null);
            }
            // No disk image is written, only a JSON record of the requested settings;
            // MaxInternalSize is stored as a number and the file does not grow with it.
            File.WriteAllText(path, new JObject
            {
                ["Signature"] = VhdxSignature, ["Format"] = (ushort)settings["Format"], ["Type"] = (ushort)settings["Type"],
                ["BlockSize"] = (uint)settings["BlockSize"], ["MaxInternalSize"] = (ulong)settings["MaxInternalSize"]
            }.ToString());
            return Job();
        }

        internal (uint, string) GetVirtualHardDiskSettingData(string path)
        {
            var disk = ReadVhdx(path);
            if (disk == null)
            {
                return (Failed, null);
            }
            var settings = new CimInstance(new CimSession(this).GetClass(V2, "Msvm_VirtualHardDiskSettingData"));
            settings["Path"] = path;
            settings["ElementName"] = Path.GetFileNameWithoutExtension(path);
            settings["Format"] = (ushort)disk["Format"];
            settings["Type"] = (ushort)disk["Type"];
            settings["BlockSize"] = (uint)disk["BlockSize"];
            settings["MaxInternalSize"] = (ulong)disk["MaxInternalSize"];
            using (var serializer = CimSerializer.Create("MI_XML", 0))
            {
                return (Completed, Encoding.Unicode.GetString(serializer.Serialize(settings, InstanceSerializationOptions.None)));
            }
        }

        internal (uint, CimInstance) ResizeVirtualHardDisk(string path, ulong maxInternalSize)
        {
            return ChangeVhdx(path, disk => disk["MaxInternalSize"] = maxInternalSize);
        }

        internal (uint, CimInstance) CompactVirtualHardDisk(string path, ushort mode)
        {
            // Compacting only records the mode in the JSON record, under Compacted; no space is
            // reclaimed from the file.
            return ChangeVhdx(path, disk => disk["Compacted"] = mode);
        }

        private (uint, CimInstance) ChangeVhdx(string path, Action<JObject> change)
        {
            var disk = ReadVhdx(path);
            if (disk == null)
            {
                return (Failed, null);
            }
            change(disk);
            File.WriteAllText(path, disk.ToString());
            return Job();
        }

        /// <summary>
        /// A virtual switch with its host adapter and that adapter's address, as Hyper-V Manager
        /// makes an internal switch.
        /// </summary>
        public void CreateSwitch(string name, string address)
        {
            var port = Guid.NewGuid().ToString().ToUpperInvariant();
            // Interface indexes are the current adapter count plus 10, so the first switch gets 10
            // and the second 11. After a switch is destroyed and its adapter removed, the next
            // switch can reuse an index still in use by another adapter.
            var index = (uint)Where(i => ClassOf(i) == "MSFT_NetAdapter").Count() + 10;
            Add(V2, "Msvm_VirtualEthernetSwitch", ("Name", Guid.NewGuid().ToString().ToUpperInvariant()), ("ElementName", name));
            Add(V2, "Msvm_InternalEthernetPort", ("Name", port), ("ElementName", name), ("DeviceID", $"Microsoft:{port}"));
            Add(StandardCimV2, "MSFT_NetAdapter", ("InstanceID", $"{{{port}}}"), ("DeviceID", $"{{{port}}}"), ("InterfaceIndex", index));
            Add(StandardCimV2, "MSFT_NetIPInterface", ("InstanceID", $"ipv4;{index}"), ("InterfaceIndex", index));
            Add(StandardCimV2, "MSFT_NetIPAddress", ("InstanceID", $"{address};{index}"), ("InterfaceIndex", index), ("IPAddress", address));
        }
    }
}
