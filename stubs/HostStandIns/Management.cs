// Stand-in for WMI (System.Management), which throws NotImplementedException under Mono on Linux.
// It evaluates "SELECT * | props FROM class [WHERE prop = value | 'value']" over the
// <instance> elements of the host data file (HostData.cs); each child element is a property,
// a string unless type="uint32". A child element named after a method holds its out values.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using HostStandIns;

namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private const string DefaultScope = @"root\cimv2";
        /// <summary>
        /// Everything between SELECT and FROM is skipped, so each object keeps every property of
        /// its instance. In WMI, a property left out of the select list is absent, and reading it
        /// throws ManagementException.
        /// </summary>
        private static readonly Regex QueryPattern = new Regex(@"^\s*select\s+.+?\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*(?:'([^']*)'|(\S+)))?\s*$", RegexOptions.IgnoreCase);
        private readonly string scope;
        private readonly string query;

        public ManagementObjectSearcher(string queryString) : this(DefaultScope, queryString)
        {
        }

        public ManagementObjectSearcher(ObjectQuery query) : this(DefaultScope, query.QueryString)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = NamespaceOf(scope);
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match match = QueryPattern.Match(query);
            if (!match.Success)
            {
                throw new ArgumentException("Invalid query: " + query);
            }
            string className = match.Groups[1].Value;
            string whereValue = match.Groups[3].Success ? match.Groups[3].Value : match.Groups[4].Value;

            List<ManagementBaseObject> instances = new List<ManagementBaseObject>();
            foreach (XElement instance in HostData.Load().Elements("instance"))
            {
                if (!string.Equals((string)instance.Attribute("class"), className, StringComparison.OrdinalIgnoreCase)
                    || NamespaceOf((string)instance.Attribute("namespace") ?? DefaultScope) != scope)
                {
                    continue;
                }
                ManagementObject managementObject = new ManagementObject(instance);
                if (match.Groups[2].Success
                    && !string.Equals(Convert.ToString(managementObject[match.Groups[2].Value], CultureInfo.InvariantCulture), whereValue, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                instances.Add(managementObject);
            }
            return new ManagementObjectCollection(instances);
        }

        public void Dispose()
        {
        }

        // root\cimv2, root\CIMV2 and \\localhost\root\cimv2 name one namespace
        private static string NamespaceOf(string path)
        {
            path = path.ToLowerInvariant();
            if (path.StartsWith(@"\\"))
            {
                path = path.Substring(path.IndexOf('\\', 2) + 1);
            }
            return path;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> instances;

        internal ManagementObjectCollection(List<ManagementBaseObject> instances)
        {
            this.instances = instances;
        }

        public int Count
        {
            get { return instances.Count; }
        }

        public void Dispose()
        {
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(instances);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public class ManagementObjectEnumerator : IEnumerator
        {
            private readonly List<ManagementBaseObject> instances;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> instances)
            {
                this.instances = instances;
            }

            public ManagementBaseObject Current
            {
                get { return instances[index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return ++index < instances.Count;
            }

            public void Reset()
            {
                index = -1;
            }
        }
    }

    public class ManagementBaseObject
    {
        protected readonly XElement instance;

        internal ManagementBaseObject(XElement instance)
        {
            this.instance = instance;
        }

        public object this[string propertyName]
        {
            get
            {
                // A property that the instance lacks gives null in this stub, unlike WMI, which
                // throws ManagementException.
                XElement property = instance.Element(propertyName);
                if (property == null)
                {
                    return null;
                }
                if ((string)property.Attribute("type") == "uint32")
                {
                    return uint.Parse(property.Value, CultureInfo.InvariantCulture);
                }
                return property.Value;
            }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(this); }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(XElement instance) : base(instance)
        {
        }

        /// <summary>
        /// Fills the out arguments from the method's element of the instance, in order
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            XElement method = instance.Element(methodName);
            if (method == null)
            {
                throw new ArgumentException("Method not found: " + methodName);
            }
            int i = 0;
            foreach (XElement outValue in method.Elements())
            {
                if (args != null && i < args.Length)
                {
                    args[i] = outValue.Value;
                }
                i++;
            }
            // Returns 0 for any method, and each out value is the element's text as a string. WMI
            // returns the method's own return value and typed out values.
            return 0u;
        }
    }

    public class ManagementClass
    {
        private readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            // The whole path is used as the class name, and the query always runs in root\cimv2. A
            // WMI path can name a namespace, but here that path fails the query pattern and throws
            // ArgumentException.
            return new ManagementObjectSearcher("SELECT * FROM " + className).Get();
        }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            this.owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(owner[propertyName]); }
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
