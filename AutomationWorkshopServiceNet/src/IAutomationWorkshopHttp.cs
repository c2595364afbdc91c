/*
 * Declares the COM-visible HTTP contract for posting data and fetching page content. Each method
 * returns Int32 and reports its outcome through ref result, ref errorText and extra ref outputs.
 */
using System;
using System.Runtime.InteropServices;

namespace AutomationWorkshopServiceNet
{
    //Interface for registration DLL

    [Guid("1834BC83-A89E-4B5A-9D3F-8F7951962DCD")]
    [ComVisible(true)]
    public interface IHttp
    {
        Int32 Post(ref int result, ref string errorText, 
            string url, string data);

        Int32 UseWebContent(ref int result, ref string errorText,
            string url, bool retrieveAsPlain, bool includeMetadata,
            ref string outWebPageData, ref int outResponseCode);

        /// <summary>
        /// Unlike Post, this takes a timeout and returns the response body through responseText.
        /// </summary>
        Int32 PostFormUrlencoded(ref int result, ref string errorText, ref string responseText,
            string url, string data, int timeout);
    }
}
