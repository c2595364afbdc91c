/*
 * Passes a page view to the shared tracker for COM callers, reports success or the exception's
 * message through result and errorText, and returns 777 in every case.
 */
using System;
using System.Runtime.InteropServices;

namespace AutomationWorkshopServiceNet.Analytics
{
	[Guid("3E9B5C2A-6F14-4D8B-9A27-5C0E8F1D7B43")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class CAutomationWorkshopAnalytics : IAutomationWorkshopAnalytics
	{
		public int TrackPageView(ref int result, ref string errorText, string pageTitle, string pageUrl, string registrationStatus)
		{
			result = Globals.intSuccess;
			try
			{
				Manager.Analytics.Tracker.TrackPageView(pageTitle, pageUrl, registrationStatus);
			}
			catch (Exception ex)
			{
				result = Globals.intError;
				errorText = ex.Message;
			}
			return 777;
		}
	}
}
