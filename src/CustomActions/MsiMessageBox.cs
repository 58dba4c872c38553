using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;

namespace BelveTia.CustomActions
{
	/// <summary>
	/// Shows a message through the installer's own user interface, so it follows the UI level
	/// of the installation and goes to its log.
	/// </summary>
	internal static class MsiMessageBox
	{
		public static MessageResult Show(Session session, string text)
		{
			using (Record record = new Record(0))
			{
				record.FormatString = text;
				return session.Message(InstallMessage.Error | (InstallMessage)MessageBoxButtons.OK | (InstallMessage)MessageBoxIcon.Error, record);
			}
		}
	}
}
