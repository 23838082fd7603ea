// Stand-in for IIS's WMI provider (System.Management, namespace \\host\root\MicrosoftIISV2): the
// classes and methods the installer calls, acting on the metabase of the System.DirectoryServices stand-in.
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace System.Management
{
    public class ConnectionOptions { }

    public class ObjectGetOptions { }

    public class EnumerationOptions { }

    public class InvokeMethodOptions { }

    public class ManagementScope
    {
        /// <summary>
        /// Path and options are ignored and Connect only sets the flag, where the real class binds
        /// to the WMI namespace and throws if it cannot.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options) { }

        public bool IsConnected { get; private set; }

        // The host in \\host names this machine.
        public void Connect()
        {
            IsConnected = true;
        }
    }

    public class ManagementPath
    {
        internal readonly string Path;

        public ManagementPath(string path)
        {
            Path = path;
        }
    }

    public class ObjectQuery
    {
        internal readonly string QueryString;

        public ObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class PropertyData
    {
        public object Value { get; set; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> values = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        public PropertyData this[string propertyName]
        {
            get
            {
                if (!values.ContainsKey(propertyName)) values[propertyName] = new PropertyData();
                return values[propertyName];
            }
        }
    }

    public class ManagementBaseObject
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
            set { Properties[propertyName].Value = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly string path;

        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            this.path = path.Path;
        }

        // The metabase key of a path such as IIsWebServer='W3SVC/1'.
        private DirectoryEntry Key => new DirectoryEntry("IIS://localhost/" + path.Split('\'')[1]);

        /// <summary>
        /// The real class builds the in-parameters from the method's WMI definition; this returns
        /// an empty object for any name.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        // IIsWebService.CreateNewSite: the site key with its comment and IP:Port:Hostname bindings, and its Root.
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            // methodName is ignored: any name runs the CreateNewSite steps.
            DirectoryEntry site = Key.Children.Add((string)inParameters["ServerId"], "IIsWebServer");
            site.Properties["ServerComment"][0] = inParameters["ServerComment"];
            foreach (ManagementBaseObject binding in (ManagementBaseObject[])inParameters["ServerBindings"])
            {
                site.Properties["ServerBindings"].Values.Add(binding["IP"] + ":" + binding["Port"] + ":" + binding["Hostname"]);
            }
            site.CommitChanges();
            DirectoryEntry root = site.Children.Add("Root", "IIsWebVirtualDir");
            root.Properties["Path"][0] = inParameters["PathOfRootVirtualDir"];
            root.CommitChanges();
            ManagementBaseObject outParameters = new ManagementBaseObject();
            outParameters["ReturnValue"] = "IIsWebServer='W3SVC/" + inParameters["ServerId"] + "'";
            return outParameters;
        }

        // IIsWebServer.Start: the site's ServerState becomes 2, started.
        public object InvokeMethod(string methodName, object[] args)
        {
            // methodName and args are ignored, so every call starts the site.
            DirectoryEntry site = Key;
            site.Properties["ServerState"][0] = 2;
            site.CommitChanges();
            return null;
        }

        // A ServerBinding instance lives only inside the site's bindings, so there is nothing to store.
        public void Put() { }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path, options) { }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject(null, new ManagementPath(""), null);
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            this.query = query;
        }

        // SELECT * FROM <class>: each W3SVC key of that class, named as WMI names it.
        public ManagementObjectCollection Get()
        {
            // Only the query's last word is read, so a WHERE clause is not applied as WQL would
            // apply it.
            string className = query.QueryString.Substring(query.QueryString.LastIndexOf(' ') + 1);
            return new ManagementObjectCollection(new DirectoryEntry("IIS://localhost/W3SVC").Children.Cast<DirectoryEntry>()
                .Where(e => string.Equals(e.SchemaClassName, className, StringComparison.OrdinalIgnoreCase))
                .Select(e =>
                {
                    ManagementObject site = new ManagementObject(null, new ManagementPath(""), null);
                    site["Name"] = "W3SVC/" + e.Name;
                    return site;
                }).ToList());
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly IEnumerable<ManagementObject> objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }
}
