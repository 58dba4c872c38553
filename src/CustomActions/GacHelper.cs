using System.Collections.Generic;
using System.EnterpriseServices.Internal;

namespace BelveTia.CustomActions
{
	/// <summary>
	/// Puts assemblies into the global assembly cache and takes them out again.
	/// </summary>
	internal static class GacHelper
	{
		public static void AddFilesToGac(IEnumerable<string> files)
		{
			Publish publish = new Publish();
			foreach (string file in files)
				publish.GacInstall(file);
		}

		public static void RemoveFilesFromGac(IEnumerable<string> files)
		{
			Publish publish = new Publish();
			foreach (string file in files)
				publish.GacRemove(file);
		}
	}
}
