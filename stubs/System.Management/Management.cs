// Stand-in for WMI's System.Management, which Mono lacks: answers Win32_PnPSignedDriver from the
// stand-in device model, one object per device of $WINDIR/devices that has a driver.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Only this exact query, ignoring case and surrounding spaces, is answered; any other
            // throws NotSupportedException, where real WMI evaluates general WQL queries.
            if (!string.Equals(query.Trim(), "Select * from Win32_PnPSignedDriver", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Query not supported: " + query);
            string windir = Environment.GetEnvironmentVariable("WINDIR");
            var drivers = new List<ManagementObject>();
            foreach (string line in File.ReadAllLines(Path.Combine(windir, "devices")))
            {
                // Hardware IDs, name, manufacturer and published INF, separated by tabs.
                string[] fields = line.Split('\t');
                if (fields.Length < 4 || fields[3] == "") continue;
                string driverVer = File.ReadAllLines(Path.Combine(windir, "INF", fields[3]))
                    .Select(l => l.Trim())
                    .FirstOrDefault(l => l.StartsWith("DriverVer", StringComparison.OrdinalIgnoreCase));
                var obj = new ManagementObject();
                obj.properties["DeviceName"] = fields[1];
                obj.properties["Manufacturer"] = fields[2];
                // DriverVer = mm/dd/yyyy,version
                obj.properties["DriverVersion"] = driverVer == null ? null : driverVer.Split(',').Last().Trim();
                drivers.Add(obj);
            }
            return new ManagementObjectCollection(drivers);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        internal Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            // A property name that is not set throws KeyNotFoundException here, where the real
            // class throws ManagementException.
            get { return properties[propertyName]; }
        }
    }
}
