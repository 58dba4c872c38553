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
            BelveTia.Stubs.Program.Copy(Path.Combine(Repository, "stubs", "machine"), Folder);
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

        /// <summary>
        /// Runs one custom action through the msiexec stand-in on a package of the given
        /// PROPERTY=value lines, and returns what it printed.
        /// </summary>
        public string Run(string action, params string[] package)
        {
            string packageFile = this["package.txt"];
            File.WriteAllLines(packageFile, package);
            var info = new System.Diagnostics.ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\"", Runner, action, packageFile));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["BELVETIA_MACHINE"] = Folder;
            using (var process = System.Diagnostics.Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public static readonly string Runner = Path.Combine(AppDomain.CurrentDomain.BaseDirectory
            .Replace(Path.Combine("tests", "BelveTia.CustomActions.Tests"), Path.Combine("stubs", "MsiExec")), "msiexec.exe");

        /// <summary>A property's value as the run printed it when the session closed, or null.</summary>
        public static string Property(string output, string name)
        {
            string properties = output.Substring(output.LastIndexOf("Properties:"));
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(properties, "^  " + name + "=(.*)$", System.Text.RegularExpressions.RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value : null;
        }

        static string FindRepository()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "machine")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
