/*
 * Stand-in for WMI's System.Management, used off Windows only: Mono's own Get() throws
 * NotImplementedException. It holds just the members that Form1_Load calls, and answers the
 * Win32_Printer query from the simulated printers: one object for each folder under
 * $PRINTERS_DIR, with Name the folder's name and DriverName the trimmed text of its `driver` file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public enum AuthenticationLevel { Default }

    public enum ImpersonationLevel { Impersonate }

    public class ConnectionOptions
    {
        public AuthenticationLevel Authentication { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
    }

    public class ManagementScope
    {
        /// <summary>
        /// The path and the options are ignored: nothing connects, unlike WMI, where the scope
        /// names the namespace that is queried.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementObjectSearcher
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            var found = new List<ManagementObject>();
            // Only the word after the last space is read as the class, so "SELECT * FROM
            // Win32_Printer" gives Win32_Printer, and any WHERE clause is not evaluated. Each
            // folder must contain a driver file, or File.ReadAllText throws.
            string className = query.QueryString.Substring(query.QueryString.LastIndexOf(' ') + 1);
            string root = Environment.GetEnvironmentVariable("PRINTERS_DIR");
            if (className.Equals("Win32_Printer", StringComparison.OrdinalIgnoreCase) && Directory.Exists(root))
            {
                foreach (string folder in Directory.GetDirectories(root))
                {
                    var printer = new ManagementObject();
                    printer.Properties["Name"] = new PropertyData(Path.GetFileName(folder));
                    printer.Properties["DriverName"] = new PropertyData(File.ReadAllText(Path.Combine(folder, "driver")).Trim());
                    found.Add(printer);
                }
            }
            return new ManagementObjectCollection(found);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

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
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> properties = new Dictionary<string, PropertyData>();

        public PropertyData this[string propertyName]
        {
            get { return properties[propertyName]; }
            internal set { properties[propertyName] = value; }
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }
}
