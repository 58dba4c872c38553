using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelveTia.CustomActions.Tests
{
    /// <summary>
    /// A new stand-in machine folder made from the seed in stubs/machine, named by the
    /// BELVETIA_MACHINE setting while a test runs.
    /// </summary>
    public sealed class Machine : IDisposable
    {
        public static readonly string Repository = FindRepository();
        /// <summary>
        /// One folder for the whole test process: Mono keeps the registry's folder, and each
        /// key it has read, for the life of the process.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "belvetia-machine-" + System.Diagnostics.Process.GetCurrentProcess().Id);

        public Machine()
        {
            Copy(Path.Combine(Repository, "stubs", "machine"), Folder);
            Environment.SetEnvironmentVariable("BELVETIA_MACHINE", Folder);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
        }

        /// <summary>A path in the machine folder.</summary>
        public string this[string relative] { get { return Path.Combine(Folder, relative); } }

        /// <summary>The machine's applicationHost.config as it stands now.</summary>
        public System.Xml.XmlDocument AppHost()
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.Load(this["applicationHost.config"]);
            return doc;
        }

        static string FindRepository()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "machine")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
