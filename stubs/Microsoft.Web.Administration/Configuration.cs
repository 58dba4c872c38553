// Stand-in for IIS's Microsoft.Web.Administration configuration system: sections by path and by
// location path, section groups and definitions, element collections, child elements and typed
// attributes, over one configuration file. A web.config section that leaves an attribute unset
// reads it from applicationHost.config at the application's location path, then from the
// parent paths, then from the schema's default.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class Configuration
    {
        internal readonly XmlDocument Document = new XmlDocument();
        readonly string _File;
        readonly Configuration _Parent;
        readonly string _ParentLocation;

        internal Configuration(string file, Configuration parent, string parentLocation)
        {
            _File = file;
            _Parent = parent;
            _ParentLocation = parentLocation;
            if (File.Exists(file))
                Document.Load(file);
            else
                Document.AppendChild(Document.CreateElement("configuration"));
        }

        internal void Save() { Document.Save(_File); }

        /// <summary>The element at a '/'-separated path under root, made when create is set.</summary>
        internal static XmlElement Element(XmlElement root, string path, bool create)
        {
            XmlElement e = root;
            foreach (string name in path.Split('/'))
            {
                XmlElement child = e[name];
                if (child == null && !create)
                    return null;
                e = child ?? (XmlElement)e.AppendChild(e.OwnerDocument.CreateElement(name));
            }
            return e;
        }

        XmlElement Location(string locationPath, bool create)
        {
            foreach (XmlElement l in Document.DocumentElement.SelectNodes("location"))
                if (string.Compare(l.GetAttribute("path").Trim('/'), locationPath.Trim('/'), StringComparison.OrdinalIgnoreCase) == 0)
                    return l;
            if (!create)
                return null;
            XmlElement location = Document.CreateElement("location");
            location.SetAttribute("path", locationPath);
            return (XmlElement)Document.DocumentElement.AppendChild(location);
        }

        /// <summary>
        /// This stub makes any section path on request, even one with no declaration, while the
        /// real GetSection throws for a section the schema doesn't declare.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath) { return GetSection(sectionPath, null); }

        public ConfigurationSection GetSection(string sectionPath, string locationPath) { return Section(sectionPath, locationPath, true); }

        /// <summary>The section at a path, made when create is set, else as it stands.</summary>
        ConfigurationSection Section(string sectionPath, string locationPath, bool create)
        {
            XmlElement root = string.IsNullOrEmpty(locationPath) ? Document.DocumentElement : Location(locationPath, create);
            XmlElement e = root == null ? null : Element(root, sectionPath, create);
            return new ConfigurationSection(e ?? Document.CreateElement("unset"), sectionPath, InheritedSection(sectionPath, locationPath));
        }

        /// <summary>The section that the one at locationPath inherits from.</summary>
        ConfigurationElement InheritedSection(string sectionPath, string locationPath)
        {
            if (_Parent != null)
                return _Parent.Section(sectionPath, _ParentLocation, false);
            if (string.IsNullOrEmpty(locationPath))
                return null;
            string trimmed = locationPath.Trim('/');
            int slash = trimmed.LastIndexOf('/');
            return Section(sectionPath, slash < 0 ? null : trimmed.Substring(0, slash), false);
        }

        public void RemoveLocationPath(string locationPath)
        {
            XmlElement location;
            while ((location = Location(locationPath, false)) != null)
                location.ParentNode.RemoveChild(location);
        }

        public SectionGroup RootSectionGroup { get { return new SectionGroup(Element(Document.DocumentElement, "configSections", true)); } }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XmlElement e, string sectionPath, ConfigurationElement inherited) : base(e, sectionPath, inherited) { }
    }

    public class ConfigurationAttribute
    {
        readonly XmlElement _Element;
        readonly string _Name;
        internal ConfigurationAttribute(XmlElement e, string name) { _Element = e; _Name = name; }
        public void Delete() { _Element.RemoveAttribute(_Name); }
    }

    public class ConfigurationElement
    {
        internal readonly XmlElement Xml;
        internal readonly string _SectionPath;
        readonly ConfigurationElement _Inherited;

        internal ConfigurationElement(XmlElement e, string sectionPath, ConfigurationElement inherited)
        {
            Xml = e;
            _SectionPath = sectionPath;
            _Inherited = inherited;
        }

        public object this[string name]
        {
            get { return GetAttributeValue(name); }
            set { SetAttributeValue(name, value); }
        }

        /// <summary>
        /// In this stub, an attribute name the schema doesn't list reads as an empty string, while
        /// the real class throws for an unrecognized attribute.
        /// </summary>
        public object GetAttributeValue(string name)
        {
            if (Xml.HasAttribute(name))
                return Schema.Typed(_SectionPath, name, Xml.GetAttribute(name));
            if (_Inherited != null)
                return _Inherited.GetAttributeValue(name);
            return Schema.Default(_SectionPath, name);
        }

        /// <summary>
        /// This stub writes any name and value as given, with no check against the schema, while
        /// the real class throws for an unknown attribute or a value of the wrong type.
        /// </summary>
        public void SetAttributeValue(string name, object value)
        {
            string text;
            if (value is bool)
                text = (bool)value ? "true" : "false";
            else if (value is TimeSpan && Schema.InMinutes(_SectionPath))
                text = ((int)((TimeSpan)value).TotalMinutes).ToString();
            else
                text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            Xml.SetAttribute(name, text);
        }

        public ConfigurationAttribute GetAttribute(string name) { return new ConfigurationAttribute(Xml, name); }

        /// <summary>Always true here: collections hold the elements of their own file.</summary>
        public bool IsLocallyStored { get { return true; } }

        internal XmlElement ChildXml(string name) { return Configuration.Element(Xml, name, true); }

        public ConfigurationElement GetChildElement(string name) { return new ConfigurationElement(ChildXml(name), _SectionPath + "/" + name, InheritedChild(name)); }

        /// <summary>The child element of that name in the inherited element, as it stands.</summary>
        ConfigurationElement InheritedChild(string name)
        {
            if (_Inherited == null)
                return null;
            return new ConfigurationElement(_Inherited.Xml[name] ?? _Inherited.Xml.OwnerDocument.CreateElement(name), _SectionPath + "/" + name, _Inherited.InheritedChild(name));
        }

        public ConfigurationChildElementCollection ChildElements { get { return new ConfigurationChildElementCollection(this); } }

        public ConfigurationElementCollection GetCollection() { return new ConfigurationElementCollection(Xml, _SectionPath); }

        public ConfigurationElementCollection GetCollection(string name) { return new ConfigurationElementCollection(ChildXml(name), _SectionPath + "/" + name); }
    }

    public class ConfigurationChildElementCollection
    {
        readonly ConfigurationElement _Owner;
        internal ConfigurationChildElementCollection(ConfigurationElement owner) { _Owner = owner; }
        public ConfigurationElement this[string name] { get { return _Owner.GetChildElement(name); } }
    }

    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XmlElement e, string path) : base(e, path, null) { }

        /// <summary>
        /// The items here are just the child elements not named clear, so remove elements count as
        /// items and nothing comes from parent files, while the real collection applies clear and
        /// remove and includes inherited entries.
        /// </summary>
        List<XmlElement> Items()
        {
            List<XmlElement> list = new List<XmlElement>();
            foreach (XmlNode n in Xml.ChildNodes)
                if (n is XmlElement && n.Name != "clear")
                    list.Add((XmlElement)n);
            return list;
        }

        public int Count { get { return Items().Count; } }

        public ConfigurationElement this[int index] { get { return new ConfigurationElement(Items()[index], _SectionPath, null); } }

        public ConfigurationElement CreateElement(string elementName) { return new ConfigurationElement(Xml.OwnerDocument.CreateElement(elementName), _SectionPath, null); }

        public void Add(ConfigurationElement element) { Xml.AppendChild(element.Xml); }

        public void RemoveAt(int index) { Xml.RemoveChild(Items()[index]); }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            foreach (XmlElement e in Items())
                yield return new ConfigurationElement(e, _SectionPath, null);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SectionGroup
    {
        readonly XmlElement _Xml;
        internal SectionGroup(XmlElement e) { _Xml = e; }
        public SectionGroupCollection SectionGroups { get { return new SectionGroupCollection(_Xml); } }
        public SectionDefinitionCollection Sections { get { return new SectionDefinitionCollection(_Xml); } }
    }

    public class SectionDefinition
    {
        readonly XmlElement _Xml;
        internal SectionDefinition(XmlElement e) { _Xml = e; }

        public string OverrideModeDefault
        {
            get { return _Xml.HasAttribute("overrideModeDefault") ? _Xml.GetAttribute("overrideModeDefault") : "Allow"; }
            set { _Xml.SetAttribute("overrideModeDefault", value); }
        }
    }

    public class SectionGroupCollection
    {
        readonly XmlElement _Xml;
        internal SectionGroupCollection(XmlElement e) { _Xml = e; }
        public SectionGroup this[string name] { get { XmlElement e = Schema.Named(_Xml, "sectionGroup", name, false); return e == null ? null : new SectionGroup(e); } }
        public SectionGroup Add(string name) { return new SectionGroup(Schema.Named(_Xml, "sectionGroup", name, true)); }
    }

    public class SectionDefinitionCollection
    {
        readonly XmlElement _Xml;
        internal SectionDefinitionCollection(XmlElement e) { _Xml = e; }
        public SectionDefinition this[string name] { get { XmlElement e = Schema.Named(_Xml, "section", name, false); return e == null ? null : new SectionDefinition(e); } }
        public SectionDefinition Add(string name) { return new SectionDefinition(Schema.Named(_Xml, "section", name, true)); }
    }

    /// <summary>The types and defaults of IIS's schema for the attributes that callers cast.</summary>
    static class Schema
    {
        static readonly string[] AuthenticationModes = { "None", "Windows", "Passport", "Forms" };

        internal static object Typed(string sectionPath, string name, string text)
        {
            switch (Kind(sectionPath, name))
            {
                case "bool": return bool.Parse(text);
                case "timeSpan": return InMinutes(sectionPath) ? TimeSpan.FromMinutes(int.Parse(text)) : TimeSpan.Parse(text);
                case "int": return int.Parse(text);
                case "uint": return uint.Parse(text);
                case "authenticationMode":
                    for (int i = 0; i < AuthenticationModes.Length; i++)
                        if (string.Compare(AuthenticationModes[i], text, StringComparison.OrdinalIgnoreCase) == 0)
                            return i;
                    throw new FormatException(string.Format("Invalid authentication mode: {0}", text));
                default: return text;
            }
        }

        /// <summary>ASP.NET's own sections keep a time span as a count of minutes.</summary>
        internal static bool InMinutes(string sectionPath) { return sectionPath != null && sectionPath.StartsWith("system.web/"); }

        internal static object Default(string sectionPath, string name)
        {
            switch (name)
            {
                case "applyToWebDAV":
                case "autoStart": return true;
                case "timeout": return TimeSpan.FromMinutes(20);
                case "subStatusCode": return -1;
                case "statusCode": return 0u;
            }
            switch (Kind(sectionPath, name))
            {
                case "bool": return false;
                case "authenticationMode": return 1;
                default: return string.Empty;
            }
        }

        static string Kind(string sectionPath, string name)
        {
            switch (name)
            {
                case "enabled": case "allowed": case "applyToWebDAV": case "autoStart": case "enable32BitAppOnWin64": return "bool";
                case "timeout": return "timeSpan";
                case "subStatusCode": return "int";
                case "statusCode": return "uint";
                case "mode": return sectionPath == "system.web/authentication" ? "authenticationMode" : "string";
                default: return "string";
            }
        }

        internal static XmlElement Named(XmlElement parent, string elementName, string name, bool create)
        {
            foreach (XmlElement e in parent.SelectNodes(elementName))
                if (e.GetAttribute("name") == name)
                    return e;
            if (!create)
                return null;
            XmlElement added = parent.OwnerDocument.CreateElement(elementName);
            added.SetAttribute("name", name);
            return (XmlElement)parent.AppendChild(added);
        }
    }
}
