// Stand-in for WMI (System.Management), which these machines lack. It answers
// "SELECT * FROM <Class>" from <Class>.tsv in the folder that WMI_DATA names: a first line of
// property names, then one line an instance, fields split by tabs, an empty field a null value.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : ComponentModel.Component
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            string[] words = queryString.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Only the word after FROM is used, so a WHERE clause or property list is ignored,
            // unlike WMI, which filters and selects by them.
            int from = Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase));
            string[] lines = File.ReadAllLines(Path.Combine(Environment.GetEnvironmentVariable("WMI_DATA") ?? "", words[from + 1] + ".tsv"));
            string[] names = lines[0].Split('\t');
            var objects = new List<ManagementBaseObject>();
            foreach (string line in lines.Skip(1).Where(l => l.Length > 0))
            {
                string[] fields = line.Split('\t');
                var properties = new PropertyDataCollection();
                for (int i = 0; i < names.Length; i++)
                    properties.Add(names[i], new PropertyData(i < fields.Length && fields[i].Length > 0 ? fields[i] : null));
                objects.Add(new ManagementObject(properties));
            }
            return new ManagementObjectCollection(objects);
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementBaseObject> objects;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> objects)
            {
                this.objects = objects;
            }

            public ManagementBaseObject Current
            {
                get { return objects[index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return ++index < objects.Count;
            }

            public void Reset()
            {
                index = -1;
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementBaseObject
    {
        internal ManagementBaseObject(PropertyDataCollection properties)
        {
            Properties = properties;
        }

        public PropertyDataCollection Properties { get; private set; }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(PropertyDataCollection properties) : base(properties)
        {
        }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        internal void Add(string name, PropertyData property)
        {
            properties[name] = property;
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData property;
                // An unknown property name gives null here, unlike System.Management, which throws
                // a ManagementException.
                return properties.TryGetValue(propertyName, out property) ? property : null;
            }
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
