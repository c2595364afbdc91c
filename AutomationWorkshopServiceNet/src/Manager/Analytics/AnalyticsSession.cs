/*
 * Holds per-machine visit data used by Tracker's cookie. On first use, the static constructor
 * loads the visitor id, session count and visit times from the LocalMachine Settings key, falling
 * back to fresh values. It then writes back the incremented count and the current time. The
 * session id and cookie are built once and then reused.
 */
using System;
using System.Globalization;

namespace Manager.Analytics
{
    static class AnalyticsSession
    {
        internal static string uniqueUserId { get; set; }
        internal static int firstVisit = -1;
        internal static int previousVisit = -1;
        internal static int currentVisit = -1;
        internal static string sessionId { get; set; }
        static readonly DateTime Epoch = new DateTime(1970, 1, 1);
        internal static string cookie { get; set; }
        internal static int sessionCount { get; set; }

        static AnalyticsSession()
        {
            // The default GetUniqueVisitorId() is evaluated even when a stored id exists; it is
            // simply discarded then.
            uniqueUserId = MyRegistry.ReadOptionGlobal("TCud", GetUniqueVisitorId());
            sessionCount = MyRegistry.ReadOptionGlobal("TCcs", 1);
            firstVisit = MyRegistry.ReadOptionGlobal("TCfv", GetVisitTime());
            // TCpv holds the previous run's currentVisit, written below, so each run's previous
            // visit is the last run's start time.
            previousVisit = MyRegistry.ReadOptionGlobal("TCpv", GetVisitTime());
            currentVisit = GetVisitTime();

            bool oldIgnoreErrors = MyRegistry.temporarilyDisableErrors;
            // The flag's old value is restored in finally, so it comes back even if a write
            // throws.
            try // avoid timeouts in case they can't write to the registry
            {
                MyRegistry.temporarilyDisableErrors = true;

                MyRegistry.WriteOptionGlobal("TCfv", firstVisit);
                // The += both bumps the field and writes the new value: a stored 4 becomes 5 in
                // memory and in the registry.
                MyRegistry.WriteOptionGlobal("TCcs", sessionCount += 1);
                MyRegistry.WriteOptionGlobal("TCpv", currentVisit);
                MyRegistry.WriteOptionGlobal("TCud", uniqueUserId);
            }
            finally
            {
                MyRegistry.temporarilyDisableErrors = oldIgnoreErrors;
            }

            // Next's upper bound is exclusive, so the id is a nine-digit number from 100000000 to
            // 999999998.
            sessionId = new Random().Next(100000000, 999999999).ToString(CultureInfo.InvariantCulture);
        }

        internal static string GetUniqueVisitorId()
        {
            var random = new Random();
            // Builds a nine-digit random prefix followed directly by the current UTC tick count in
            // digits.
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}", random.Next(100000000, 999999999), DateTime.UtcNow.Ticks.ToString());
        }

        public static int ToUnixTime(DateTime current)
        {
            // Whole seconds since 1970-01-01, truncated by the int cast.
            return (int)(current.Subtract(Epoch).TotalSeconds);
        }

        internal static int GetVisitTime()
        {
            return ToUnixTime(DateTime.UtcNow);
        }

        internal static int GetSessionCount()
        {
            return sessionCount;
        }

        /// <summary>
        /// The cookie is built only on the first call and cached. For example, id 42, first 100,
        /// previous 200, current 300 and count 5 give
        /// "__utma=1.42.100.200.300.5;+__utmz=1.300.1.1.…". Later changes to these fields do not
        /// show up.
        /// </summary>
        public static string GenerateCookieValue()
        {
            if (cookie == null)
            {
                cookie = string.Format(
                    CultureInfo.InvariantCulture,
                    "__utma=1.{0}.{1}.{2}.{3}.{4};" +
                    "+__utmz=1.{3}.1.1.utmcsr=(direct)|utmccn=(direct)|utmcmd=(none);",
                    uniqueUserId, firstVisit, previousVisit, currentVisit, GetSessionCount());
            }

            return cookie;
        }

        public static string GenerateSessionId()
        {
            return sessionId;
        }
    }
}
