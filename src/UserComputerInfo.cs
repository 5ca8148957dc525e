/*
 * Gathers machine, network and OS details for the report payload. Every property is recomputed on
 * each get, through Environment, WMI queries or the registry. Each one catches its own failure and
 * returns a fallback such as "Unknow", "unknow" or "Unknown". ToString reads all of them, which
 * means two separate scans of network adapters.
 */
using Microsoft.Win32;
using System;
using System.Management;

namespace Octopus.Setup
{
    /// <summary>
    /// 计算机、系统及用户信息
    /// </summary>
    public class UserComputerInfo
    {
        //操作系统
        public string OS
        {
            get
            {
                // The fallback is kept when Environment.OSVersion throws.
                string os = "Unknow";
                try
                {
                    os = Environment.OSVersion.ToString();
                }
                catch { }
                return os;
            }
        }

        //计算机名称
        public string ComputerName
        {
            get
            {
                string computerName = "Unknow";
                try
                {
                    computerName = Environment.MachineName;
                }
                catch { }
                return computerName;
            }
        }

        //IP地址
        public string IpAddress
        {
            get
            {
                try
                {
                    string ip = "";

                    // Only the first IP-enabled adapter is used. If no adapter is enabled, an
                    // empty string is returned.
                    ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                    ManagementObjectCollection moc = mc.GetInstances();

                    foreach (ManagementObject mo in moc)
                    {
                        if ((bool)mo["IPEnabled"])
                        {
                            // IpAddress is an array per adapter, and only its first entry is
                            // taken. A null array throws and yields "unknow".
                            ip = ((Array)(mo.Properties["IpAddress"].Value)).GetValue(0).ToString();
                            break;
                        }
                    }

                    return ip;
                }
                catch { return "unknow"; }
            }
        }

        //mac地址
        public string MacAddress
        {
            get
            {
                try
                {
                    // Uses the same adapter scan as IpAddress, so both values come from the first
                    // IP-enabled adapter found.
                    string mac = "";

                    ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                    ManagementObjectCollection moc = mc.GetInstances();

                    foreach (ManagementObject mo in moc)
                    {
                        if ((bool)mo["IPEnabled"])
                        {
                            mac = mo["MacAddress"].ToString();
                            break;
                        }
                    }

                    return mac;
                }
                catch { return "unknow"; }
            }
        }

        //cpu个数
        public int CpuCount
        {
            get
            {
                // Starts at 1 so a failed lookup still reports a positive count.
                int cpuCount = 1;
                try
                {
                    cpuCount = Environment.ProcessorCount;
                }
                catch { }

                return cpuCount;
            }
        }

        //物理内存大小
        public string MemSize
        {
            get
            {
                try
                {
                    string memSize = "";

                    // TotalPhysicalMemory is a byte count, returned as its string form. If there
                    // are several instances, the last one wins. If there are none, the result is
                    // an empty string.
                    ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
                    ManagementObjectCollection moc = mc.GetInstances();
                    foreach (ManagementObject mo in moc)
                    {
                        memSize = mo["TotalPhysicalMemory"].ToString();
                    }

                    return memSize;
                }
                catch { return "unknow"; }
            }
        }

        //操作系统版本
        public string OSName
        {
            get
            {
                try
                {
                    // GetValue returns the "" default when the value is absent, and null when the
                    // key is absent. In the null case, ToString throws and "Unknown" is returned.
                    return Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", "").ToString();
                }
                catch
                {
                    return "Unknown";
                }
            }
        }

        public string AppVersion { get; set; }

        public override string ToString()
        {
            // Values are wrapped in single quotes inside braces, for example
            // {cname:'PC1',...,cpu:'4',...,ver:'7.2.10'}. A null AppVersion formats as ''.
            string content = "cname:'{0}',mid:'{1}',ip:'{2}',os:'{3}',cpu:'{4}',mem:'{5}',osname:'{6}',ver:'{7}'";

            return "{" + string.Format(content, this.ComputerName, this.MacAddress, this.IpAddress, this.OS, this.CpuCount, this.MemSize, this.OSName, this.AppVersion) + "}";
        }
    }
}
