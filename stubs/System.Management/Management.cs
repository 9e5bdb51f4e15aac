// Stand-in for System.Management (Windows' WMI), which this machine lacks: only the members src/ calls.
// The machine's Plug and Play entities are the list ManagementObjectSearcher.Entities, each a set of named
// property values, its WMI class under "__CLASS", filled by a test or example. As WMI does, Get throws
// ManagementException unless the scope is a namespace path (root\cimv2) and the query names a class after
// FROM, and answers with the entities of that class. A condition after WHERE is not applied: the scans
// filter for themselves. A property an entity lacks reads as null.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        public static readonly List<Dictionary<string, object>> Entities = new List<Dictionary<string, object>>();

        private readonly string scope;
        private readonly string[] query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = scope;
            query = queryString.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        public ManagementObjectCollection Get()
        {
            int from = Array.FindIndex(query, word => word.Equals("FROM", StringComparison.OrdinalIgnoreCase));
            if (!(scope.StartsWith("root", StringComparison.OrdinalIgnoreCase) || scope.StartsWith(@"\\")) || from < 0 || from + 1 == query.Length)
                throw new ManagementException();
            lock (Entities)
                return new ManagementObjectCollection(Entities.FindAll(e => e.TryGetValue("__CLASS", out var c) && query[from + 1].Equals(c as string, StringComparison.OrdinalIgnoreCase))
                    .ConvertAll(e => new ManagementObject(e)));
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
