/*
 * Reads, adds, updates and removes key/value entries in the appSettings section of the web.config
 * file in an install directory. Every public call loads the file from disk afresh, so nothing is
 * cached between calls, and Write and Remove save the whole document back to the same path.
 * FindSetting is the one lookup they all share, so all three agree on which add element a key
 * refers to.
 */
using System;
using System.IO;
using System.Xml;

// DO NOT CHANGE NAMESPACE WITHOUT CHANGING TEST STUFF
namespace BelveTia.Instance.Utility
{
    public class AppSettings
    {
        private string _InstallDir;
        public AppSettings(string InstallDir)
        {
            _InstallDir = InstallDir;
        }

        /// <summary>
        /// Throws when the config has no appSettings section, but returns an empty string for a key
        /// that is absent, and also for a matching add element that has no value attribute.
        /// </summary>
        public string Read(string SettingName)
        {
            XmlNode AppSettingsNode = LoadConfigFile().SelectSingleNode("//appSettings");
            if (AppSettingsNode == null)
            {
                throw new InvalidOperationException("appSettings section not found in config file.");
            }

            XmlElement SettingNode = FindSetting(AppSettingsNode, SettingName);
            if (SettingNode != null)
            {
                return SettingNode.GetAttribute("value");
            }

            return string.Empty;
        }

        /// <summary>
        /// Changes the value of the first add element whose key matches, or appends a new add
        /// element at the end of the section, then saves the file.
        /// </summary>
        public void Write(string SettingName, string SettingValue)
        {
            XmlDocument ConfigDoc = LoadConfigFile();

            XmlNode AppSettingsNode = ConfigDoc.SelectSingleNode("//appSettings");
            if (AppSettingsNode == null)
            {
                throw new InvalidOperationException("appSettings section not found in config file.");
            }

            XmlElement SettingNode = FindSetting(AppSettingsNode, SettingName);
            if (SettingNode != null)
            {
                SettingNode.SetAttribute("value", SettingValue);
            }
            else
            {
                SettingNode = ConfigDoc.CreateElement("add");
                SettingNode.SetAttribute("key", SettingName);
                SettingNode.SetAttribute("value", SettingValue);
                AppSettingsNode.AppendChild(SettingNode);
            }
            ConfigDoc.Save(GetConfigFilename());
        }

        private static XmlElement FindSetting(XmlNode AppSettingsNode, string SettingName)
        {
            // A null name is treated as the empty key, so it can match an add element written with
            // key="".
            string Key = SettingName ?? string.Empty;
            // Only the add elements of this appSettings node are searched. The first element
            // with a matching key wins, and the key match is case-sensitive.
            foreach (XmlNode Node in AppSettingsNode.SelectNodes("add"))
            {
                XmlElement Element = Node as XmlElement;
                if (Element != null && Element.HasAttribute("key") && Element.GetAttribute("key") == Key)
                {
                    return Element;
                }
            }
            return null;
        }

        private bool Exists(XmlNode AppSettingsNode, string SettingName)
        {
            if (FindSetting(AppSettingsNode, SettingName) != null)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only the first matching entry is removed, and the file is saved only when an entry was
        /// found.
        /// </summary>
        public void Remove(string SettingName)
        {
            XmlDocument ConfigDoc = LoadConfigFile();

            XmlNode AppSettingsNode = ConfigDoc.SelectSingleNode("//appSettings");
            if (AppSettingsNode == null)
            {
                throw new InvalidOperationException("appSettings section not found in config file.");
            }
            if (Exists(AppSettingsNode, SettingName))
            {
                // FindSetting runs a second time here to get the node to remove.
                AppSettingsNode.RemoveChild(FindSetting(AppSettingsNode, SettingName));
				ConfigDoc.Save(GetConfigFilename());
			}
		}

		private XmlDocument LoadConfigFile()
		{
			XmlDocument ConfigDoc = new XmlDocument();
			// With no resolver, any external resources the file refers to, such as a DTD, are not
			// fetched during Load.
			ConfigDoc.XmlResolver = null;
			try
			{
				ConfigDoc.Load(GetConfigFilename());
				return ConfigDoc;
			}
			catch (FileNotFoundException ex)
			{
				// Only a missing file is wrapped here; other load errors, such as malformed XML,
				// reach the caller unchanged.
				throw new Exception("No configuration file found.", ex);
			}
		}

		private string GetConfigFilename()
		{
			return Path.Combine(_InstallDir, "web.config");
		}
	}
}
