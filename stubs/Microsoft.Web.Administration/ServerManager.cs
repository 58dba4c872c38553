// Stand-in for IIS's Microsoft.Web.Administration (not served as a package): the members that
// IisWmiHelper calls, doing IIS's configuration work over the applicationHost.config file of the
// stand-in machine folder (the BELVETIA_MACHINE setting). Web configuration is the web.config
// under the application's physical folder. CommitChanges saves every file that was opened.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Microsoft.Web.Administration
{
    public enum ProcessModelIdentityType { LocalSystem = 0, LocalService = 1, NetworkService = 2, SpecificUser = 3, ApplicationPoolIdentity = 4 }

    public class ServerManager : IDisposable
    {
        readonly Configuration _AppHost;
        readonly Dictionary<string, Configuration> _WebConfigs = new Dictionary<string, Configuration>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// This stub throws when BELVETIA_MACHINE is unset, while the real constructor needs no
        /// such setting and opens the local server's IIS configuration.
        /// </summary>
        public ServerManager()
        {
            string machine = Environment.GetEnvironmentVariable("BELVETIA_MACHINE");
            if (string.IsNullOrEmpty(machine))
                throw new InvalidOperationException("BELVETIA_MACHINE names no machine folder");
            _AppHost = new Configuration(Path.Combine(machine, "applicationHost.config"), null, null);
        }

        XmlElement HostElement(string name)
        {
            return Configuration.Element(_AppHost.Document.DocumentElement, "system.applicationHost/" + name, true);
        }

        public IEnumerable<Site> Sites
        {
            get
            {
                List<Site> sites = new List<Site>();
                foreach (XmlElement e in HostElement("sites").SelectNodes("site"))
                    sites.Add(new Site(e));
                return sites;
            }
        }

        public ApplicationPoolCollection ApplicationPools { get { return new ApplicationPoolCollection(HostElement("applicationPools")); } }

        public Configuration GetApplicationHostConfiguration() { return _AppHost; }

        public Configuration GetWebConfiguration(string siteName) { return GetWebConfiguration(siteName, "/"); }

        /// <summary>
        /// This stub resolves only a path that is itself an application's path, and any deeper
        /// path, such as a folder inside an application, throws FileNotFoundException, while the
        /// real method accepts such virtual paths.
        /// </summary>
        public Configuration GetWebConfiguration(string siteName, string virtualPath)
        {
            string appPath = "/" + (virtualPath ?? string.Empty).TrimStart('/');
            foreach (Site site in Sites)
            {
                if (string.Compare(site.Name, siteName, StringComparison.OrdinalIgnoreCase) != 0)
                    continue;
                Application app = site.Applications[appPath];
                if (app == null)
                    break;
                string file = Path.Combine(Environment.ExpandEnvironmentVariables(app.VirtualDirectories["/"].PhysicalPath), "web.config");
                Configuration config;
                if (!_WebConfigs.TryGetValue(file, out config))
                {
                    config = new Configuration(file, _AppHost, appPath == "/" ? site.Name : site.Name + appPath);
                    _WebConfigs.Add(file, config);
                }
                return config;
            }
            throw new FileNotFoundException(string.Format("No application {0} in site {1}", appPath, siteName));
        }

        public void CommitChanges()
        {
            _AppHost.Save();
            foreach (Configuration config in _WebConfigs.Values)
                config.Save();
        }

        /// <summary>
        /// Dispose does nothing in this stub, while the real ServerManager releases the
        /// configuration objects it holds.
        /// </summary>
        public void Dispose() { }
    }

    public class Site : ConfigurationElement
    {
        internal Site(XmlElement e) : base(e, null, null) { }
        public long Id { get { return long.Parse(Xml.GetAttribute("id")); } }
        public string Name { get { return Xml.GetAttribute("name"); } }
        public ApplicationCollection Applications { get { return new ApplicationCollection(Xml); } }

        public IEnumerable<Binding> Bindings
        {
            get
            {
                List<Binding> list = new List<Binding>();
                foreach (XmlElement b in Xml.SelectNodes("bindings/binding"))
                    list.Add(new Binding(b));
                return list;
            }
        }
    }

    public class Binding : ConfigurationElement
    {
        internal Binding(XmlElement e) : base(e, null, null) { }
        public string Protocol { get { return Xml.GetAttribute("protocol"); } }
        public string BindingInformation { get { return Xml.GetAttribute("bindingInformation"); } }
    }

    public class Application : ConfigurationElement
    {
        internal Application(XmlElement e) : base(e, null, null) { }
        public string Path { get { return Xml.GetAttribute("path"); } }

        public string ApplicationPoolName
        {
            get
            {
                if (Xml.HasAttribute("applicationPool"))
                    return Xml.GetAttribute("applicationPool");
                XmlElement defaults = (XmlElement)Xml.ParentNode.ParentNode.SelectSingleNode("applicationDefaults");
                return defaults == null ? string.Empty : defaults.GetAttribute("applicationPool");
            }
            set { Xml.SetAttribute("applicationPool", value); }
        }

        public VirtualDirectoryCollection VirtualDirectories { get { return new VirtualDirectoryCollection(Xml); } }
    }

    public class VirtualDirectory : ConfigurationElement
    {
        internal VirtualDirectory(XmlElement e) : base(e, null, null) { }
        public string Path { get { return Xml.GetAttribute("path"); } }
        public string PhysicalPath { get { return Xml.GetAttribute("physicalPath"); } }
    }

    /// <summary>The child elements of one name under an element, found by one key attribute.</summary>
    public abstract class NamedCollection<T> : IEnumerable<T>
    {
        protected readonly XmlElement Parent;
        readonly string _ElementName, _Key;

        protected NamedCollection(XmlElement parent, string elementName, string key)
        {
            Parent = parent;
            _ElementName = elementName;
            _Key = key;
        }

        protected abstract T Wrap(XmlElement e);

        List<XmlElement> Elements()
        {
            List<XmlElement> list = new List<XmlElement>();
            foreach (XmlElement e in Parent.SelectNodes(_ElementName))
                list.Add(e);
            return list;
        }

        public int Count { get { return Elements().Count; } }

        public T this[string key]
        {
            get
            {
                foreach (XmlElement e in Elements())
                    if (string.Compare(e.GetAttribute(_Key), key, StringComparison.OrdinalIgnoreCase) == 0)
                        return Wrap(e);
                return default(T);
            }
        }

        protected XmlElement AddElement(string key)
        {
            if (this[key] != null)
                throw new ArgumentException(string.Format("Cannot add duplicate collection entry with {0} '{1}'", _Key, key));
            XmlElement e = Parent.OwnerDocument.CreateElement(_ElementName);
            e.SetAttribute(_Key, key);
            Parent.AppendChild(e);
            return e;
        }

        public void RemoveAt(int index) { Parent.RemoveChild(Elements()[index]); }

        public void Remove(T item) { Parent.RemoveChild(((ConfigurationElement)(object)item).Xml); }

        public IEnumerator<T> GetEnumerator()
        {
            foreach (XmlElement e in Elements())
                yield return Wrap(e);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ApplicationCollection : NamedCollection<Application>
    {
        internal ApplicationCollection(XmlElement site) : base(site, "application", "path") { }
        protected override Application Wrap(XmlElement e) { return new Application(e); }

        public Application Add(string path, string physicalPath)
        {
            XmlElement app = AddElement(path);
            XmlElement vdir = app.OwnerDocument.CreateElement("virtualDirectory");
            vdir.SetAttribute("path", "/");
            vdir.SetAttribute("physicalPath", physicalPath);
            app.AppendChild(vdir);
            return new Application(app);
        }
    }

    public class VirtualDirectoryCollection : NamedCollection<VirtualDirectory>
    {
        internal VirtualDirectoryCollection(XmlElement app) : base(app, "virtualDirectory", "path") { }
        protected override VirtualDirectory Wrap(XmlElement e) { return new VirtualDirectory(e); }
    }

    public class ApplicationPoolCollection : NamedCollection<ApplicationPool>
    {
        internal ApplicationPoolCollection(XmlElement pools) : base(pools, "add", "name") { }
        protected override ApplicationPool Wrap(XmlElement e) { return new ApplicationPool(e); }
        public ApplicationPool Add(string name) { return new ApplicationPool(AddElement(name)); }
    }

    public class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XmlElement e) : base(e, null, null) { }
        public string Name { get { return Xml.GetAttribute("name"); } }
        public string ManagedRuntimeVersion { get { return Xml.GetAttribute("managedRuntimeVersion"); } set { Xml.SetAttribute("managedRuntimeVersion", value); } }
        public bool Enable32BitAppOnWin64 { get { return (bool)this["enable32BitAppOnWin64"]; } set { this["enable32BitAppOnWin64"] = value; } }
        public bool AutoStart { get { return (bool)this["autoStart"]; } set { this["autoStart"] = value; } }
        public ApplicationPoolProcessModel ProcessModel { get { return new ApplicationPoolProcessModel(ChildXml("processModel")); } }
    }

    public class ApplicationPoolProcessModel : ConfigurationElement
    {
        internal ApplicationPoolProcessModel(XmlElement e) : base(e, null, null) { }

        public ProcessModelIdentityType IdentityType
        {
            get { return Xml.HasAttribute("identityType") ? (ProcessModelIdentityType)Enum.Parse(typeof(ProcessModelIdentityType), Xml.GetAttribute("identityType")) : ProcessModelIdentityType.ApplicationPoolIdentity; }
            set { Xml.SetAttribute("identityType", value.ToString()); }
        }

        public string UserName { get { return Xml.GetAttribute("userName"); } set { SetOrDelete("userName", value); } }
        public string Password { get { return Xml.GetAttribute("password"); } set { SetOrDelete("password", value); } }

        void SetOrDelete(string name, string value)
        {
            if (value == null)
                Xml.RemoveAttribute(name);
            else
                Xml.SetAttribute(name, value);
        }
    }
}
