// Stand-in for msiexec, for one custom action: opens a session on the Windows Installer
// stand-in (libmsi.so) with a package through DTF's own API, calls the named [CustomAction]
// method of BelveTia.CustomActions.CustomActions and prints its result; the stand-in prints the
// log as it goes and every property when the session closes.
//   mono msiexec.exe <CustomAction> <package> [PROPERTY=value ...]
// A deferred or rollback action gets its CustomActionData from the property named after it, as
// msiexec hands it over: formatted, so [PROPERTY] and [%ENVIRONMENT] references take their
// values. The machine folder is BELVETIA_MACHINE (default: ./machine), made from the seed beside
// this program when it does not exist. The SQL Server stand-in runs on 127.0.0.1:1433 while the
// action runs.
using System;
using System.IO;
using System.Reflection;
using BelveTia.CustomActions;
using BelveTia.Stubs.SqlServer;
using Microsoft.Deployment.WindowsInstaller;

namespace BelveTia.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            MethodInfo action = args.Length < 2 ? null : typeof(CustomActions.CustomActions).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);
            if (action == null || !action.IsDefined(typeof(CustomActionAttribute), false))
            {
                Console.Error.WriteLine("usage: mono msiexec.exe <CustomAction> <package> [PROPERTY=value ...]");
                return 2;
            }

            string machine = Path.GetFullPath(Environment.GetEnvironmentVariable("BELVETIA_MACHINE") ?? "machine");
            if (!Directory.Exists(machine))
                Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed"), machine);
            Environment.SetEnvironmentVariable("BELVETIA_MACHINE", machine);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(machine, "registry"));

            TdsServer sqlServer = null;
            try
            {
                sqlServer = new TdsServer(new SqlState(machine));
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                Console.Error.WriteLine("The SQL Server stand-in did not start: {0}", ex.Message);
            }

            ActionResult result;
            using (sqlServer)
            using (Session session = Installer.OpenPackage(args[1], true))
            {
                for (int i = 2; i < args.Length; i++)
                {
                    int eq = args[i].IndexOf('=');
                    session[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
                }
                // A deferred action runs on a session of its own, in the package's run modes.
                Session actionSession = session;
                string data = session[args[0]];
                if (data.Length != 0)
                {
                    session["CustomActionData"] = session.Format(data);
                    actionSession = Session.FromHandle(session.Handle, false);
                }
                try
                {
                    result = (ActionResult)action.Invoke(null, new object[] { actionSession });
                }
                catch (TargetInvocationException ex)
                {
                    Console.WriteLine("Exception: {0}", ex.InnerException);
                    result = ActionResult.Failure;
                }
                Console.WriteLine("Result: {0}", result);
            }
            return result == ActionResult.Failure ? 1 : 0;
        }

        /// <summary>Copies a folder: the seed into a new machine folder.</summary>
        public static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
