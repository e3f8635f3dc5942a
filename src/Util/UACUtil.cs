using System.Security.Principal;

namespace ObnoRo.Util
{
	public class UACUtil
	{
		/// <summary>
		/// True when the process runs elevated, in the Windows administrator role.
		/// </summary>
		public static bool RunningAsAdmin()
		{
			using (var identity = WindowsIdentity.GetCurrent())
			{
				return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
			}
		}
	}
}
