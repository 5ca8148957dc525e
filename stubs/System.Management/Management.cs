// Stands in for WMI (System.Management) on a machine that has none: it answers the
// two classes the setup helper asks for from the real machine, through
// System.Net.NetworkInformation and /proc/meminfo.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.Management
{
    public class ManagementClass
    {
        private readonly string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            var instances = new List<ManagementObject>();
            if (string.Equals(path, "Win32_NetworkAdapterConfiguration", StringComparison.OrdinalIgnoreCase))
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }
                    var addresses = adapter.GetIPProperties().UnicastAddresses.Select(a => a.Address)
                        .OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).ToArray();
                    byte[] mac = adapter.GetPhysicalAddress().GetAddressBytes();
                    var adapterConfiguration = new ManagementObject();
                    adapterConfiguration.Properties.Set("IPEnabled", adapter.OperationalStatus == OperationalStatus.Up
                        && addresses.Any(a => a.AddressFamily == AddressFamily.InterNetwork));
                    adapterConfiguration.Properties.Set("IPAddress", addresses.Select(a => a.ToString()).ToArray());
                    adapterConfiguration.Properties.Set("MACAddress", mac.Length == 0 ? null : string.Join(":", mac.Select(b => b.ToString("X2"))));
                    instances.Add(adapterConfiguration);
                }
            }
            else if (string.Equals(path, "Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase))
            {
                string memTotal = File.ReadLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:"));
                var computerSystem = new ManagementObject();
                computerSystem.Properties.Set("TotalPhysicalMemory", ulong.Parse(memTotal.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024);
                instances.Add(computerSystem);
            }
            else
            {
                // Only Win32_NetworkAdapterConfiguration and Win32_ComputerSystem are served by
                // this stub, and any other class name throws NotSupportedException, whereas the
                // real ManagementClass queries WMI for whatever class it names.
                throw new NotSupportedException("WMI class not served: " + path);
            }
            return new ManagementObjectCollection(instances);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> instances;

        internal ManagementObjectCollection(List<ManagementObject> instances)
        {
            this.instances = instances;
        }

        public IEnumerator GetEnumerator()
        {
            return instances.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        public PropertyData this[string propertyName]
        {
            // An unknown property name throws KeyNotFoundException in this stub, where
            // System.Management throws a ManagementException instead.
            get { return properties[propertyName]; }
        }

        internal void Set(string propertyName, object value)
        {
            properties[propertyName] = new PropertyData { Value = value };
        }
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }
}
