// Stand-in for System.Management (Windows' WMI), which this machine lacks: only the members src/ calls.
// The machine's Plug and Play entities are the list ManagementObjectSearcher.Entities, each a set of named
// property values, filled by a test or example. Every query answers with all of them, whatever its scope,
// class or condition: the scans filter for themselves. A property an entity lacks reads as null.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        public static readonly List<Dictionary<string, object>> Entities = new List<Dictionary<string, object>>();

        public ManagementObjectSearcher(string scopeOrQuery, string query)
        {
        }

        public ManagementObjectCollection Get()
        {
            lock (Entities)
                return new ManagementObjectCollection(Entities.ConvertAll(e => new ManagementObject(e)));
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator() => objects.GetEnumerator();
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties)
        {
        }
    }

    public class ManagementException : Exception
    {
    }
}
