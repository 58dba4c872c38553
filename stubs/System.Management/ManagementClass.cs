// Stand-in for WMI's System.Management (Mono's own throws NotImplementedException): a class's
// instances are read from wmi/<class>.xml in the stand-in machine folder (the BELVETIA_MACHINE
// setting), one <instance> element each, its attributes the instance's properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace System.Management
{
    /// <summary>
    /// Unlike System.Management, which queries WMI, instances here come from an XML file, and a
    /// class without a file yields an empty collection.
    /// </summary>
    public class ManagementClass
    {
        readonly string _ClassName;

        public ManagementClass(string className) { _ClassName = className; }

        public ManagementObjectCollection GetInstances()
        {
            List<ManagementObject> instances = new List<ManagementObject>();
            string file = Path.Combine(Environment.GetEnvironmentVariable("BELVETIA_MACHINE") ?? ".", "wmi", _ClassName + ".xml");
            if (File.Exists(file))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlElement e in doc.DocumentElement.SelectNodes("instance"))
                    instances.Add(new ManagementObject(e));
            }
            return new ManagementObjectCollection(instances);
        }
    }

    public class ManagementObject
    {
        readonly XmlElement _Instance;
        internal ManagementObject(XmlElement instance) { _Instance = instance; }
        /// <summary>
        /// A property the instance lacks gives null here, unlike System.Management, which throws
        /// ManagementException. Present values are always strings, not typed values.
        /// </summary>
        public object this[string propertyName] { get { return _Instance.HasAttribute(propertyName) ? _Instance.GetAttribute(propertyName) : null; } }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> _Instances;
        internal ManagementObjectCollection(List<ManagementObject> instances) { _Instances = instances; }
        public int Count { get { return _Instances.Count; } }
        public IEnumerator GetEnumerator() { return _Instances.GetEnumerator(); }
    }
}
