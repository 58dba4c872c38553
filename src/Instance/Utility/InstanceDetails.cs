namespace BelveTia.Instance.Utility
{
    /// <summary>
    /// Plain data holder shared by uninstall and upgrade actions; no property is validated, so
    /// callers must fill the fields they rely on.
    /// </summary>
    public class InstanceDetails
    {
        // initially supported; instance uninstall, instance upgrade

        private InstanceTypes _InstanceType;
        private string _WebsiteId;
        private string _WebsiteName;
        /// <summary>
        /// True means the copy sits at the website root, which decides the shape of
        /// GetDescription's text.
        /// </summary>
        private bool _RootDirectory;
        private string _VirtualDirectoryName;
        private string _InstallPath;
        private bool _UpgradeRequired;
        private string _InstanceVersion;
        private string _MetabaseKey;

        public InstanceTypes InstanceType
        {
            get { return _InstanceType; }
            set {_InstanceType=value;}
        }

        public string WebsiteId
        {
            get { return _WebsiteId; }
            set {_WebsiteId=value;}
        }

        public string WebsiteName
        {
            get { return _WebsiteName; }
            set {_WebsiteName=value;}
        }

        public bool RootDirectory
        {
            get { return _RootDirectory; }
            set {_RootDirectory=value;}
        }

        public string VirtualDirectoryName
        {
            get { return _VirtualDirectoryName; }
            set {_VirtualDirectoryName=value;}
        }

        public string InstallPath
        {
            get { return _InstallPath; }
            set {_InstallPath=value;}
        }

        public bool UpgradeRequired
        {
            get { return _UpgradeRequired; }
            set {_UpgradeRequired=value;}
        }

        public string InstanceVersion
        {
            get { return _InstanceVersion; }
            set {_InstanceVersion=value;}
        }

        public string MetabaseKey
        {
            get { return _MetabaseKey; }
            set {_MetabaseKey=value;}
        }

        public string GetDescription()
        {
            // no point in checking the instance type since this method is not useful for ntserver instance type
            // which does not have web process related properties; recall that this class is used for both uninstall
            // and upgrade operations; in the upgrade operation case, ntserver instances are handled separately

            if (!_RootDirectory)
            {
                // When the copy is not hosted at the site root, the virtual directory name is
                // included; a null name or website name formats as an empty string.
                return string.Format("website: {0}, virtual directory: {1}", _WebsiteName, _VirtualDirectoryName);
            }

            // Root-directory copies omit the virtual directory name entirely, so
            // VirtualDirectoryName is ignored here even if set.
            return string.Format("website: {0} (root directory)", _WebsiteName);
        }
    }
}
