// Stand-in for System.EnterpriseServices.Internal.Publish (Mono's own throws): GacInstall and
// GacRemove hand on to Mono's gacutil, with the GAC in the gac folder of the stand-in machine
// folder (the BELVETIA_MACHINE setting). Like the real ones, they report a failure on the error
// output and do not throw.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace System.EnterpriseServices.Internal
{
    public class Publish
    {
        public void GacInstall(string AssemblyPath) { Gacutil("-i \"" + AssemblyPath + "\""); }

        public void GacRemove(string AssemblyPath)
        {
            try { Gacutil("-u \"" + AssemblyName.GetAssemblyName(AssemblyPath).FullName + "\""); }
            catch (Exception ex) { Console.Error.WriteLine("GacRemove {0}: {1}", AssemblyPath, ex.Message); }
        }

        static void Gacutil(string arguments)
        {
            string root = Path.Combine(Environment.GetEnvironmentVariable("BELVETIA_MACHINE") ?? ".", "gac");
            Directory.CreateDirectory(root);
            ProcessStartInfo info = new ProcessStartInfo("gacutil", arguments + " -root \"" + root + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    Console.Error.WriteLine("gacutil {0}: {1}", arguments, output.Trim());
            }
        }
    }
}
