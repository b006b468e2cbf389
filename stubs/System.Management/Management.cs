// Stand-in for WMI (System.Management), which Mono leaves unimplemented: only what ZetafaxExchangeInstaller calls.
// The Windows server's state is kept in files in the folder STUB_HOME names (read at each call; unset, the current
// directory): "shares" (Win32_Share.Create appends name<TAB>path<TAB>description) and "domain" (Win32_ComputerSystem).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // A property that was never set reads as null in this stub, unlike WMI, where an
            // unknown property name throws a ManagementException.
            get { object value; values.TryGetValue(propertyName, out value); return value; }
            set { values[propertyName] = value; }
        }

        public PropertyDataCollection Properties { get { return new PropertyDataCollection(this); } }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class PropertyDataCollection
    {
        readonly ManagementBaseObject owner;

        internal PropertyDataCollection(ManagementBaseObject owner) { this.owner = owner; }

        public PropertyData this[string propertyName] { get { return new PropertyData { Value = owner[propertyName] }; } }
    }

    public class PropertyData
    {
        public object Value { get; set; }
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementObjectCollection : Collection<ManagementBaseObject>
    {
    }

    public class ManagementClass : ManagementObject
    {
        readonly string path;

        public ManagementClass(string path) { this.path = path; }

        /// <summary>
        /// The in-parameters object starts empty and takes any name, where WMI returns one that
        /// holds only the method's declared parameters.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (!string.Equals(path, "Win32_Share", StringComparison.OrdinalIgnoreCase) || !string.Equals(methodName, "Create", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid method " + path + "." + methodName);
            ManagementBaseObject result = new ManagementBaseObject();
            result["ReturnValue"] = CreateShare((string)inParameters["Name"], (string)inParameters["Path"], (string)inParameters["Description"]);
            return result;
        }

        // Win32_Share.Create's return codes: 0 success, 22 duplicate share, 24 unknown device or directory.
        static uint CreateShare(string name, string path, string description)
        {
            string shares = StubHome.Combine("shares");
            if (File.Exists(shares) && File.ReadLines(shares).Any(line => string.Equals(line.Split('\t')[0], name, StringComparison.OrdinalIgnoreCase)))
                return 22;
            if (!Directory.Exists(path))
                return 24;
            File.AppendAllText(shares, name + "\t" + path + "\t" + description + "\n");
            return 0;
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string className) { ClassName = className; }

        public string ClassName { get; private set; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly SelectQuery query;

        public ManagementObjectSearcher(SelectQuery query) { this.query = query; }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection found = new ManagementObjectCollection();
            if (string.Equals(query.ClassName, "Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase))
            {
                string file = StubHome.Combine("domain");
                string domain = File.Exists(file) ? File.ReadAllText(file).Trim() : string.Empty;
                ManagementObject computerSystem = new ManagementObject();
                computerSystem["PartOfDomain"] = domain.Length > 0;
                // Outside a domain, Domain is fixed to WORKGROUP here, where WMI gives the name of
                // the workgroup the machine belongs to.
                computerSystem["Domain"] = domain.Length > 0 ? domain : "WORKGROUP";
                found.Add(computerSystem);
            }
            return found;
        }

        public void Dispose()
        {
        }
    }

    static class StubHome
    {
        public static string Combine(string name)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("STUB_HOME") ?? ".", name);
        }
    }
}
