/*
 * Declares the COM-visible contract for reporting a page view, with outcome through ref result and
 * errorText.
 */
using System;
using System.Runtime.InteropServices;

namespace AutomationWorkshopServiceNet.Analytics
{
    [Guid("F7477BD9-7DF0-4BAE-A4D9-F6F6822AF72D")]
    [ComVisible(true)]
    public interface IAutomationWorkshopAnalytics
    {
        Int32 TrackPageView(ref int result, ref string errorText, string pageTitle, string pageUrl, string registrationStatus);
    }
}
