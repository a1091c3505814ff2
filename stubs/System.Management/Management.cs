// Stand-in for Windows' WMI: only the System.Management members that ITA Monitor calls.
// Instances of a class come from <class>.xml (DataSet-style XML, one element per instance)
// in the folder that the environment variable WMI_DIR names.
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal Dictionary<string, object> Properties = new Dictionary<string, object>();

        /// <summary>
        /// An unknown property name throws KeyNotFoundException here; real WMI throws a
        /// ManagementException.
        /// </summary>
        public object this[string propertyName] => Properties[propertyName];

        // Every instance of a class, in file order.
        internal static List<ManagementBaseObject> Read(string className)
        {
            var ds = new DataSet();
            ds.ReadXml(Path.Combine(Environment.GetEnvironmentVariable("WMI_DIR") ?? ".", className + ".xml"));
            var list = new List<ManagementBaseObject>();
            foreach (DataRow row in ds.Tables[className].Rows)
            {
                var o = new ManagementObject();
                foreach (DataColumn c in row.Table.Columns)
                    o.Properties[c.ColumnName] = row[c] as string;
                list.Add(o);
            }
            return list;
        }
    }

    public class ManagementObject : ManagementBaseObject { }

    public class ManagementObjectCollection : IEnumerable
    {
        internal List<ManagementBaseObject> Objects;

        public IEnumerator GetEnumerator() => Objects.GetEnumerator();
    }

    public class ManagementScope { }

    public class ObjectQuery
    {
        internal string QueryString;

        public ObjectQuery(string query) { QueryString = query; }
    }

    public class ManagementObjectSearcher
    {
        private ObjectQuery query;

        /// <summary>
        /// The scope is ignored, and only one simple where clause with an equality test is
        /// understood.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { this.query = query; }

        // select * from <class> [where <property>='<value>']
        public ManagementObjectCollection Get()
        {
            var m = Regex.Match(query.QueryString, @"from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*'([^']*)')?", RegexOptions.IgnoreCase);
            var all = ManagementBaseObject.Read(m.Groups[1].Value);
            return new ManagementObjectCollection { Objects = all.Where(o => !m.Groups[2].Success || o[m.Groups[2].Value] as string == m.Groups[3].Value).ToList() };
        }
    }

    public class WqlEventQuery
    {
        public string EventClassName;
        public TimeSpan WithinInterval;
        public string Condition;

        public WqlEventQuery(string eventClassName, TimeSpan withinInterval, string condition)
        {
            EventClassName = eventClassName;
            WithinInterval = withinInterval;
            Condition = condition;
        }
    }

    public class ManagementEventWatcher
    {
        public WqlEventQuery Query { get; set; }

        // The instances as the last poll saw them; null until the first wait subscribes.
        private List<ManagementBaseObject> seen;

        // Polls the class's file and returns an __InstanceModificationEvent for the first instance that changed.
        public ManagementBaseObject WaitForNextEvent()
        {
            string className = Regex.Match(Query.Condition, "isa\\s+\"(\\w+)\"").Groups[1].Value;
            if (seen == null)
                seen = ManagementBaseObject.Read(className);
            while (true)
            {
                List<ManagementBaseObject> now;
                try { now = ManagementBaseObject.Read(className); }
                catch (Exception ex) when (ex is IOException || ex is Xml.XmlException) { now = seen; } // file being written
                for (int i = 0; i < now.Count && i < seen.Count; i++)
                {
                    var before = seen[i];
                    if (!before.Properties.OrderBy(p => p.Key).SequenceEqual(now[i].Properties.OrderBy(p => p.Key)))
                    {
                        seen[i] = now[i];
                        var ev = new ManagementBaseObject();
                        ev.Properties["__CLASS"] = Query.EventClassName;
                        ev.Properties["TargetInstance"] = now[i];
                        ev.Properties["PreviousInstance"] = before;
                        return ev;
                    }
                }
                seen = now.Count == seen.Count ? seen : now;
                Thread.Sleep(Query.WithinInterval);
            }
        }

        /// <summary>
        /// Stop only forgets the snapshot; it does not end a wait that is already running on
        /// another thread.
        /// </summary>
        public void Stop() { seen = null; }
    }
}
