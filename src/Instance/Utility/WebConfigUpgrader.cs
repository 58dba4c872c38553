using System;
using System.IO;
using System.Xml;

namespace BelveTia.Instance.Utility
{
    /// <summary>
    /// Brings an installed web.config up to the version being installed.
    /// </summary>
    public class WebConfigUpgrader
    {
        /// <summary>
        /// Sets the ApplicationVersion of the web.config in TargetDir and writes the session
        /// timeout (minutes) and authentication mode into its system.web section. Returns false
        /// with the reason when the file can't be upgraded.
        /// </summary>
        public bool UpgradeWebConfig(Version TargetVersion, string WebsiteId, bool RootDir, string VDirName, string TargetDir,
            int SessionTimeout, string AuthenticationMode, out string ErrorDetails)
        {
            try
            {
                new AppSettings(TargetDir).Write("ApplicationVersion", TargetVersion.ToString());

                string fileName = Path.Combine(TargetDir, "web.config");
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(fileName);
                XmlElement systemWeb = ChildElement(doc.DocumentElement, "system.web");
                ChildElement(systemWeb, "sessionState").SetAttribute("timeout", SessionTimeout.ToString());
                ChildElement(systemWeb, "authentication").SetAttribute("mode", AuthenticationMode);
                doc.Save(fileName);
            }
            catch (Exception ex)
            {
                ErrorDetails = string.Format("Upgrading web.config in {0} failed: {1}", TargetDir, ex.Message);
                return false;
            }
            ErrorDetails = string.Empty;
            return true;
        }

        private static XmlElement ChildElement(XmlElement Parent, string Name)
        {
            XmlElement child = Parent[Name];
            if (child == null)
                child = (XmlElement)Parent.AppendChild(Parent.OwnerDocument.CreateElement(Name));
            return child;
        }
    }
}
