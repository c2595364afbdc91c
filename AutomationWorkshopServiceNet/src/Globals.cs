/*
 * Status codes written to result parameters: 0 error, 1 success.
 */
using System.Runtime.InteropServices;

namespace AutomationWorkshopServiceNet
{
	[ComVisible(false)]
	public class Globals
	{
		public const int intError = 0;
		public const int intSuccess = 1;
	}
}
