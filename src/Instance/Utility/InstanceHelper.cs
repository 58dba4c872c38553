using System;
using System.Collections.Generic;
using System.IO;
using log4net;

namespace BelveTia.Instance.Utility
{
    /// <summary>
    /// Rules for the BelveTia instances found in a web server's physical folders.
    /// </summary>
    public static class InstanceHelper
    {
        /// <summary>
        /// An instance of the classic ASP generation holds DbConnection.udl and no web.config.
        /// </summary>
        public static bool IsInstance3(string InstallPath)
        {
            return !string.IsNullOrEmpty(InstallPath)
                && File.Exists(Path.Combine(InstallPath, "DbConnection.udl"))
                && !File.Exists(Path.Combine(InstallPath, "web.config"));
        }

        /// <summary>
        /// An instance of the ASP.NET generation holds both DbConnection.udl and web.config.
        /// </summary>
        public static bool IsInstance4(string InstallPath)
        {
            return !string.IsNullOrEmpty(InstallPath)
                && File.Exists(Path.Combine(InstallPath, "DbConnection.udl"))
                && File.Exists(Path.Combine(InstallPath, "web.config"));
        }

        /// <summary>
        /// The ApplicationVersion setting of the instance's web.config.
        /// </summary>
        public static string GetInstanceVersion(string InstallPath)
        {
            return new AppSettings(InstallPath).Read("ApplicationVersion");
        }

        /// <summary>
        /// True when the instance is older than the primary instance. A version that is missing
        /// or unreadable counts as 0.0.
        /// </summary>
        public static bool UpgradeRequired(string PrimaryInstancePath, string InstallPath)
        {
            return ParseVersion(GetInstanceVersion(InstallPath)) < ParseVersion(GetInstanceVersion(PrimaryInstancePath));
        }

        private static Version ParseVersion(string Text)
        {
            Version version;
            return Version.TryParse(Text, out version) ? version : new Version(0, 0);
        }

        public static void LogInstanceDetails(string Message, InstanceDetails Instance)
        {
            ILog log = LogManager.GetLogger(typeof(InstanceHelper));
            log.InfoFormat("{0}: {1}, type: {2}, path: {3}, version: {4}, upgrade required: {5}",
                Message, Instance.GetDescription(), Instance.InstanceType, Instance.InstallPath, Instance.InstanceVersion, Instance.UpgradeRequired);
        }

        /// <summary>
        /// Leaves exactly one primary instance in a list that is not empty: the first one marked
        /// primary, else the first instance.
        /// </summary>
        public static void EnsurePrimaryInstance(List<InstanceDetails> Instances)
        {
            InstanceDetails primary = Instances.Find(i => i.InstanceType == InstanceTypes.PrimaryInstance);
            if (primary == null && Instances.Count != 0)
                primary = Instances[0];
            foreach (InstanceDetails instance in Instances)
                instance.InstanceType = instance == primary ? InstanceTypes.PrimaryInstance : InstanceTypes.Secondary;
        }
    }
}
