// Stand-in for IIS's ADSI provider (System.DirectoryServices, paths IIS://host/W3SVC/...): each metabase
// key is a folder under the one that IIS_METABASE names, its properties in the key's file "properties".
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    public class DirectoryEntry
    {
        private PropertyCollection properties;

        /// <summary>
        /// The path is kept unchecked, so a missing key just shows empty properties and no
        /// children, where the real ADSI provider throws a COMException on first use.
        /// </summary>
        public DirectoryEntry(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public string Name => System.IO.Path.GetFileName(Folder);

        // IIS names a key's class in its KeyType property.
        public string SchemaClassName => Properties["KeyType"].Values.FirstOrDefault() as string;

        public DirectoryEntry Parent => new DirectoryEntry(Path.Substring(0, Path.LastIndexOf('/')));

        public DirectoryEntries Children => new DirectoryEntries(this);

        public PropertyCollection Properties
        {
            get
            {
                if (properties == null)
                {
                    properties = new PropertyCollection();
                    string file = System.IO.Path.Combine(Folder, "properties");
                    foreach (string line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
                    {
                        int equals = line.IndexOf('=');
                        properties[line.Substring(0, equals)].Values.Add(line.Substring(equals + 1));
                    }
                }
                return properties;
            }
        }

        // The host in IIS://host names this machine; key names match without regard to case, as in IIS.
        internal string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("IIS_METABASE")
                                ?? throw new InvalidOperationException("IIS_METABASE names no metabase folder");
                foreach (string name in Path.Substring("IIS://".Length).Split('/').Skip(1))
                {
                    folder = (Directory.Exists(folder) ? Directory.GetDirectories(folder) : new string[0])
                        .FirstOrDefault(d => string.Equals(System.IO.Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase))
                        ?? System.IO.Path.Combine(folder, name);
                }
                return folder;
            }
        }

        public void CommitChanges()
        {
            if (properties == null) return;
            Directory.CreateDirectory(Folder);
            File.WriteAllLines(System.IO.Path.Combine(Folder, "properties"),
                properties.Values.SelectMany(p => p.Value.Values.Select(v => p.Key + "=" + v)));
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        private readonly DirectoryEntry container;

        internal DirectoryEntries(DirectoryEntry container)
        {
            this.container = container;
        }

        public IEnumerator GetEnumerator()
        {
            string folder = container.Folder;
            return (Directory.Exists(folder) ? Directory.GetDirectories(folder) : new string[0])
                .Select(d => new DirectoryEntry(container.Path + "/" + System.IO.Path.GetFileName(d))).GetEnumerator();
        }

        // The new key is written by its CommitChanges.
        public DirectoryEntry Add(string name, string schemaClassName)
        {
            DirectoryEntry entry = new DirectoryEntry(container.Path + "/" + name);
            entry.Properties["KeyType"][0] = schemaClassName;
            return entry;
        }

        public void Remove(DirectoryEntry entry)
        {
            string folder = entry.Folder;
            if (System.IO.Path.GetDirectoryName(folder) != container.Folder || !Directory.Exists(folder))
                throw new COMException("The system cannot find the path specified.", unchecked((int)0x80070003));
            Directory.Delete(folder, true);
        }
    }

    public class PropertyCollection
    {
        internal readonly Dictionary<string, PropertyValueCollection> Values =
            new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                if (!Values.ContainsKey(propertyName)) Values[propertyName] = new PropertyValueCollection();
                return Values[propertyName];
            }
        }
    }

    public class PropertyValueCollection
    {
        internal readonly List<object> Values = new List<object>();

        // A property not yet set takes the value written at index 0 as its one value.
        public object this[int index]
        {
            get { return Values[index]; }
            set { if (index == Values.Count) Values.Add(value); else Values[index] = value; }
        }
    }
}
