// Stand-in for WMI on Linux (not the real System.Management): only the members that
// PopulatePartitions calls. It answers the three query forms it sends from $STUB_DISKS/wmi.txt,
// one disk a line: DeviceID|InterfaceType|Model|letters split by ','. The partitions of disk N
// are "Disk #N, Partition #k", one a letter, in order; each holds the logical disk of its letter.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
            internal set { properties[propertyName] = value; }
        }
    }

    public class ManagementObjectSearcher
    {
        readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public IEnumerable<ManagementObject> Get()
        {
            var found = new List<ManagementObject>();
            Match where = Regex.Match(query, @"^select .* where\s+(\w+)\s*=\s*'([^']*)'", RegexOptions.IgnoreCase);
            string associate = Regex.Match(query, @"\.DeviceID='([^']*)'").Groups[1].Value;
            foreach (string line in File.ReadAllLines(Path.Combine(Environment.GetEnvironmentVariable("STUB_DISKS"), "wmi.txt")))
            {
                string[] fields = line.Split('|');
                if (fields.Length < 4)
                    continue;
                var disk = new ManagementObject { ["DeviceID"] = fields[0], ["InterfaceType"] = fields[1], ["Model"] = fields[2] };
                if (where.Success && string.Equals(disk[where.Groups[1].Value].ToString(), where.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
                    found.Add(disk);

                string[] letters = fields[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int k = 0; k < letters.Length; k++)
                {
                    string partition = "Disk #" + Regex.Match(fields[0], @"\d+$").Value + ", Partition #" + k;
                    if (query.Contains("Win32_DiskDriveToDiskPartition") && associate == fields[0])
                        found.Add(new ManagementObject { ["DeviceID"] = partition });
                    if (query.Contains("Win32_LogicalDiskToPartition") && associate == partition)
                        found.Add(new ManagementObject { ["Name"] = letters[k].Trim() });
                }
            }
            return found;
        }
    }
}
