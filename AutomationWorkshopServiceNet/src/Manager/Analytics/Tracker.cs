/*
 * Sends fire-and-forget page-view beacons over HTTP. TrackPageView packs its three strings into a
 * list and queues TrackPageViewThread on the thread pool; that method unpacks them and calls
 * TrackPageViewInternal. TrackPageViewInternal builds query parameters from the static settings,
 * AnalyticsSession's session id and cookie, and a utme string with version, bitness, registration
 * status and a registration-code digest. RequestUrlAsync then issues an asynchronous GET, and
 * FinishWebRequest closes the response. Exceptions in the worker and in the callback are caught
 * and dropped, so callers get no result.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Threading;

namespace Manager.Analytics
{
    internal static class Tracker
    {
        /// <summary>
        /// RequestUrlAsync appends "?" and the encoded query string to this base.
        /// </summary>
        private const string BeaconUrlAdditional = "https://g.bririlix.com/g/";

        private const string AnalyticsVersion = "4.3";
        public static string Hostname = "aw.app.bririlix.net";
        public static string Language = "en-US";
        public static string UserAgent;
        public static string CharacterSet = "UTF-8";
        public static string TrackingAccount = "UA-XXXXXXXX-X";
        public static string TrackingDomain = "bririlix.com";

        static Tracker()
        {
            // Produces platform name and OS version run together, then "/", the product version,
            // and "-x86" or "-x64". Language set below replaces the "en-US" initializer, because
            // field initializers run before this body.
            UserAgent = string.Format("{0}/{1}", Environment.OSVersion.Platform + Environment.OSVersion.Version.ToString(), Globals.constProductVersion + (Globals.IsWindowsX32() ? "-x86" : "-x64"));
            Language = System.Globalization.CultureInfo.CurrentUICulture.Name;
        }

        private static string GenerateUtmn()
        {
            // The seed keeps only the low 32 bits of the tick count, so two calls within the same
            // tick return the same number.
            return new Random((int)DateTime.UtcNow.Ticks).Next(100000000, 999999999).ToString(CultureInfo.InvariantCulture);
        }

        internal static void TrackPageView(string pageTitle, string pageUrl, string registrationStatus)
        {
            var list = new List<string>();

            list.Add(pageTitle);
            list.Add(pageUrl);
            list.Add(registrationStatus);

            // WaitCallback takes a single object, so the three strings travel in a list whose
            // order must match the indexes read in TrackPageViewThread.
            ThreadPool.QueueUserWorkItem(new WaitCallback(TrackPageViewThread), list);
        }

        private static void TrackPageViewThread(Object obj_p)
        {
            var list = (List<string>)obj_p;

            TrackPageViewInternal(list[0], list[1], list[2]);
        }

        static string GetHexHash(string str)
        {
            // SHA-1 over the UTF-8 bytes; with the dashes removed, BitConverter's output is 40
            // uppercase hex characters.
            var sha1 = new SHA1Managed().ComputeHash(Encoding.UTF8.GetBytes(str));
            string hex = BitConverter.ToString(sha1).Replace("-", "");
            return hex;
        }

        private static string GetRegcodeForAnalytics()
        {
            string result = "none3428934783";
            // With fewer than 12 characters the result is "less12-" plus the raw code, so a
            // missing code gives "less12-". Otherwise it is the first 12 characters plus the
            // 40-character hash, 52 characters in all.
            string regcode = MyRegistry.ReadOptionGlobal("RegCode", "");
            if (regcode.Length < 12)
                result = "less12-" + regcode;
            else
            {
                result = regcode.Substring(0, 12);
                result += GetHexHash(regcode);
            }
            return result;
        }

        private static void TrackPageViewInternal(string pageTitle, string pageUrl, string registrationStatus)
        {
            try
            {
                // This is the first use of AnalyticsSession on this path, so its static
                // constructor, with its registry reads and writes, runs here on the pool thread.
                var analyticParameters = new Dictionary<string, string>
                                            {
                                                { "AnalyticsVersion", AnalyticsVersion },
                                                { "utmn", GenerateUtmn() },
                                                { "utmhn", Hostname },
                                                { "utmcs", CharacterSet },
                                                { "utmul", Language },
                                                { "utmdt", pageTitle },
                                                { "utmhid", AnalyticsSession.GenerateSessionId() },
                                                { "utmp", pageUrl },
                                                { "utmac", TrackingAccount },
                                                { "utmcc", AnalyticsSession.GenerateCookieValue() }
                                            };

                // header: Value1.Value2.Value3.Value4.Value5
                // value: 1!ver*2!bit*3!reg*4!cod)
                string utme = string.Format("8(1!ver*2!bit*3!reg*4!cod)9(1!{0}*2!{1}*3!{2}*4!{3})11(1!1*2!1*3!1*4!1)",
                    "v" + Globals.constProductVersion, (Globals.IsWindowsX32() ? "32-bit" : "64-bit"), 
                    registrationStatus, GetRegcodeForAnalytics());
                // The three parenthesised groups each hold four slots: names, then values
                // (version, bitness, registration status, code digest), then a 1 in every slot.
                analyticParameters.Add("utme", utme);
                
                // Returns at once; the response is handled in FinishWebRequest.
                RequestUrlAsync(BeaconUrlAdditional, analyticParameters, UserAgent);
            }
            catch (Exception ex)
            {
                // The exception is dropped; GetType only touches the variable.
                ex.GetType();
            }
        }

        private static void RequestUrlAsync(string url, Dictionary<string, string> parameters, string userAgent)
        {
            var sb = new StringBuilder();

            foreach (var item in parameters)
            {
                // Only values are escaped with Uri.EscapeDataString; keys are written as given.
                sb.Append(string.Format("{0}={1}&", item.Key, Uri.EscapeDataString(item.Value)));
            }

            // Drops the trailing "&" left by the loop. The only caller always passes entries, so
            // the builder is not empty here.
            if (sb[sb.Length - 1] == '&')
                sb.Remove(sb.Length - 1, 1);

            var request = (HttpWebRequest)WebRequest.Create(new Uri(string.Format("{0}?{1}", url, sb)));

            // Every beacon carries this fixed loopback referer.
            request.Referer = "https://127.0.0.1/";
            request.UserAgent = userAgent;
            // The request travels as the async state, so FinishWebRequest can reach it to end the
            // call.
            request.BeginGetResponse(FinishWebRequest, request);
        }

        /// <summary>
        /// Ends the request and closes the response to release the connection; any error, including
        /// a failed request, is ignored.
        /// </summary>
        private static void FinishWebRequest(IAsyncResult result)
        {
            try
            {
                (result.AsyncState as HttpWebRequest).EndGetResponse(result).Close();
            }
            catch (Exception ex)
            {
                ex.GetType();
            }
        }

        public static string GetLocalIPAddress()
        {
            try
            {
                foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        return ip.ToString();
            }
            catch (Exception ex)
            {
                ex.GetType();
            }
            return "999.999.999.999";
        }
    }
}
