/*
 * Provides static helpers for encoding strings to bytes, splitting and joining delimited lists,
 * clamped integer and enum parsing, number, ordinal and relative-time formatting, timestamp
 * round-trips, recursive tree and menu enumeration, delayed actions, Base64 text and bounded
 * byte-pattern search. Many helpers catch parse or conversion exceptions and return a fallback
 * instead: an empty string, a clamped minimum, or the sentinel date 1966-01-01. DateTimeToString
 * and StringToDateTime form a pair, as do ToBase64 and FromBase64 and ListToCommaString and
 * CommaStringToList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Manager
{
	public static class Globals
	{
		// The product version, the same as the assemblies' version in the csproj files
		public const string constProductVersion = "9.0.0";

		public static bool IsWindowsX32()
		{
			// Reports the operating system's bitness, not the current process's.
			return !Environment.Is64BitOperatingSystem;
		}

		//
		// General purpose conversion functions
		//
		public static byte[] StringToByteArrayUTF16(string str)
		{
			var enc = new UnicodeEncoding();
			return enc.GetBytes(str);
		}

		public static byte[] StringToByteArray(string str)
		{
			// ASCII encoding turns every non-ASCII character into '?'.
			var enc = new ASCIIEncoding();
			return enc.GetBytes(str);
		}

		public static string ByteArrayToString(byte[] dBytes)
		{
			var enc = new ASCIIEncoding();
			return enc.GetString(dBytes);
		}
		public static string ByteArrayToString(byte[] dBytes, int index, int count)
		{
			var enc = new ASCIIEncoding();
			return enc.GetString(dBytes, index, count);
		}

		public static string ByteArrayToStringUTF16(byte[] dBytes)
		{
			var enc = new UnicodeEncoding();
			return enc.GetString(dBytes);
		}

		public static string ByteArrayToByteString(byte[] dBytes)
		{
			var sb = new StringBuilder();

			for (int i = 0; i < dBytes.Length; i++)
			{
				// Maps each byte to the char with the same code, so bytes above 127 keep their
				// value instead of becoming '?' as ASCII decoding would.
				sb.Append((char)dBytes[i]);
			}

			return sb.ToString();
		}






		// Convert a list of integers to a string with comma separators
		public static string ListToCommaString(List<int> list)
		{
			StringBuilder sb = new StringBuilder();

			foreach(var item in list)
			{
				// Writes a separator only after the first item, so the output has no leading or
				// trailing comma; an empty list gives "".
				if (sb.Length > 0)
				{
					sb.Append(",");
				}
				sb.Append(item.ToString());
			}
			return sb.ToString();
		}

		public static List<int> CommaStringToList(string s)
		{
			List<int> list = new List<int>();

			if (s.Length == 0)
			{
				return list;
			}

			string[] sa = s.Split(new char[] { ',' });
			foreach (string word in sa)
			{
				int i = -1;
				try
				{
					i = Convert.ToInt32(word);
				}
				catch
				{
				}
				// The round-trip check keeps only words written exactly as the number prints, so
				// "1,02,x, 3,4" yields [1,4]; a failed parse leaves -1, which cannot match a
				// non-numeric word.
				if (i.ToString() == word)
				{
					list.Add(i);
				}
			}

			return list;
		}

		public static List<string> PipeStringToList(string s)
		{
			List<string> list = new List<string>();
			// Split on an empty string would return one empty element, so an empty input gives an
			// empty list instead.
			if (s.Length == 0)
			{
				return list;
			}

			return s.Split(new char[] { '|' }).ToList();
		}

		public static List<string> StringToList(string str, char separator)
		{
			List<string> list = new List<string>();
			if (str.Length == 0)
			{
				return list;
			}

			return str.Split(new char[] { separator }).ToList();
		}






		// string s to (ref) int i. returns true with None exceptions - and vice versa 
		public static bool MyTryToConvertStringToInt32(ref int i, string s)
		{
			int j = 0;
			try
			{
				j = Convert.ToInt32(s);
			}
			catch
			{
				return false;
			}
			// The caller's value is assigned only after a successful parse and is left untouched
			// on failure.
			i = j;
			return true;
		}

		public static int StringToInt32(string s, int minValue, int maxValue)
		{
			// An unparsable string keeps minValue, and the result is then clamped to the range,
			// e.g. "abc" with 0..10 gives 0 and "50" gives 10.
			int j = minValue;
			try
			{
				j = Convert.ToInt32(s);
			}
			catch
			{
			}
			if (j < minValue)
			{
				j = minValue;
			}
			if (j > maxValue)
			{
				j = maxValue;
			}
			return j;
		}
		public static T StringToIntEnum<T>(string s)
		{
			// Bounds come from the lowest and highest defined members, so an undefined number
			// between them still passes through.
			var max = Enum.GetValues(typeof(T)).Cast<T>().Max();
			var min = Enum.GetValues(typeof(T)).Cast<T>().Min();
			return (T)(object)StringToInt32(s, Convert.ToInt32(min), Convert.ToInt32(max));
		}
		public static string EnumToString(Enum en)
		{
			// Produces the numeric value, not the member name.
			return Convert.ToInt32(en).ToString(CultureInfo.InvariantCulture);
		}
		public static string DecimalToString(decimal d)
		{
			return d.ToString(CultureInfo.InvariantCulture);
		}





		//
		// 999 to "999th", 222 to "222nd", etc
		//
		public static string GetOrdinal(int num, bool italic = false)
		{
			// Returns only the suffix; the non-italic form starts with a thin space (U+2009), and
			// the italic form uses mathematical italic letters.
			if (num <= 0) return "";

			// The teens are checked first, so 112 gives "th" while 122 falls through to the last
			// digit and gives "nd".
			switch (num % 100)
			{
				case 11:
				case 12:
				case 13:
					if (!italic) return "\u2009th";
					return "𝘵𝘩";
			}

			switch (num % 10)
			{
				case 1:
					if (!italic) return "\u2009st";
					return "𝘴𝘵";

				case 2:
					if (!italic) return "\u2009nd";
					return "𝘯𝘥";

				case 3:
					if (!italic) return "\u2009rd";
					return "𝘳𝘥";

				default:
					if (!italic) return "\u2009th";
					return "𝘵𝘩";
			}
		}
		public static string ZeroToZero(string s)
		{
			if (s == "0")
			{
				return "Zero";
			}
			return s;
		}
		public static string ThousandFormattedZero(long i)
		{
			if (i == 0)
			{
				return "Zero";
			}
			return ThousandFormatted(i);
		}
		public static string ThousandFormatted(long i)
		{
			// Invariant culture groups with commas, e.g. 1234567 becomes "1,234,567".
			return string.Format(CultureInfo.InvariantCulture, "{0:n0}", i);
		}
		public static string LimitText(string s, int limit)
		{
			if (s.Length > limit)
			{
				// Keeps limit - 1 characters plus the ellipsis, so "abcdefg" with limit 5 becomes
				// "abcd…", five characters long.
				return s.Substring(0, limit - 1).Trim() + "…";
			}
			return s;
		}
		public static string CapitalizeFirstLetter(string input)
		{
			switch (input)
			{
				case null:
					throw new ArgumentNullException(nameof(input));
				case "":
					return "";
				default:
					return input.First().ToString().ToUpper() + input.Substring(1);
			}
		}

		public static IEnumerable<TreeNode> Collect(TreeNodeCollection nodes)
		{
			// Enumerates lazily and depth-first, yielding each node before its descendants.
			foreach (TreeNode node in nodes)
			{
				yield return node;

				foreach (TreeNode child in Collect(node.Nodes))
				{
					yield return child;
				}
			}
		}

		public static IEnumerable<ToolStripMenuItem> Collect(ToolStripItemCollection nodes)
		{
			foreach (ToolStripItem item in nodes)
			{
				// Items that are not menu items, such as separators, are skipped along with
				// anything under them.
				if (item is ToolStripMenuItem menuItem)
				{
					yield return menuItem;

					foreach (ToolStripMenuItem child in Collect(menuItem.DropDownItems))
						yield return child;
				}  
			}
		}

		/// <summary>
		/// Converts DateTime to a standardized string format
		/// </summary>
		public static string DateTimeToString(DateTime dt)
		{
			// The fixed order and '-' separators let StringToDateTime split the text back into
			// exactly seven parts.
			return dt.ToString(StandardFormatBririlix);
		}
		private const string StandardFormatBririlix = "yyyy-MM-dd-HH-mm-ss-fff";

		/// <summary>
		/// Convert standardized string format to DateTime
		/// </summary>
		public static DateTime StringToDateTime(string dateTimeStr)
		{
			try
			{
				// A string with fewer than seven parts throws on indexing and falls to the catch,
				// returning the 1966-01-01 sentinel.
				string[] a = dateTimeStr.Split(StringToDateTimeSeparator);
				return StringsToDateTime(a[0], a[1], a[2], a[3], a[4], a[5], a[6]);
			}
			catch (Exception)
			{
				return new DateTime(1966, 1, 1);
			}
		}
		private static char[] StringToDateTimeSeparator = { '-' };

		/// <summary>
		/// Convert string year+month+day+hour+minute+second+millisecond to DateTime
		/// </summary>
		public static DateTime StringsToDateTime(string y, string m, string d, string ho, string mi, string se, string ms)
		{
			DateTime dt = new DateTime(1966, 1, 1);
			try
			{
				// Leading zeros are stripped and an all-zero field such as "000" becomes "0", so
				// "007" is read as 7.
				y = y.TrimStart(zeroTrimArray);
				m = m.TrimStart(zeroTrimArray);
				d = d.TrimStart(zeroTrimArray);
				ho = ho.TrimStart(zeroTrimArray);
				mi = mi.TrimStart(zeroTrimArray);
				se = se.TrimStart(zeroTrimArray);
				ms = ms.TrimStart(zeroTrimArray);
				if (y.Length == 0) y = "0";
				if (m.Length == 0) m = "0";
				if (d.Length == 0) d = "0";
				if (ho.Length == 0) ho = "0";
				if (mi.Length == 0) mi = "0";
				if (se.Length == 0) se = "0";
				if (ms.Length == 0) ms = "0";
				// An out-of-range component such as month 13 throws here and the method returns
				// the 1966-01-01 sentinel.
				dt = new DateTime(Convert.ToInt32(y), Convert.ToInt32(m), Convert.ToInt32(d),
					Convert.ToInt32(ho), Convert.ToInt32(mi), Convert.ToInt32(se), Convert.ToInt32(ms));
			}
			catch (Exception)
			{
			}
			return dt;
		}
		private static char[] zeroTrimArray = { '0' };

		/// <summary>
		/// Convert string year+month+day+hour+minute+second to DateTime
		/// </summary>
		public static DateTime StringsToDateTime(string y, string m, string d, string ho, string mi, string se)
		{
			DateTime dt = new DateTime(1966, 1, 1);
			try
			{
				dt = new DateTime(Convert.ToInt32(y), Convert.ToInt32(m), Convert.ToInt32(d),
					Convert.ToInt32(ho), Convert.ToInt32(mi), Convert.ToInt32(se));
			}
			catch (Exception)
			{
			}
			return dt;
		}

		//
		// NOTE!!! BEWARE OF THE CLOSURES - YOU MUST FIRST COPY THE DATA TO LOCAL VARIABLE !!!!
		//
		public static void SetTimeout(Action action, int delay)
		{
			// The action runs on a thread-pool thread, not the UI thread, and the discarded task
			// leaves any exception it throws unobserved.
			_ = Task.Run(() =>
			{
				Thread.Sleep(delay);
				action();
			});
		}

		/// <summary>
		/// Convert a plain text s to a base64 string;
		/// </summary>
		public static string ToBase64(string plainText)
		{
			try
			{
				// Encodes as UTF-16 bytes, so only FromBase64, which decodes the same way,
				// restores the text.
				return Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(plainText));
			}
			catch
			{
			}
			return "";
		}

		/// <summary>
		/// Convert a base64 string to a plain text string;
		/// </summary>
		/// <returns>The string, or empty string in case of a failure</returns>
		public static string FromBase64(string base64EncodedText)
		{
			try
			{
				var base64EncodedBytes = Convert.FromBase64String(base64EncodedText);
				return System.Text.Encoding.Unicode.GetString(base64EncodedBytes);
			}
			catch
			{
			}
			return "";
		}

		public static string GetAgoFromTimespan(TimeSpan diff)
		{
			// A negative span also lands here and reads as "just now".
			if (diff.TotalMilliseconds < 1000)
			{
				return GetAgoFromTimespan_justNow;
			}
			else
			if (diff.TotalSeconds < 60)
			{
				// Each unit is truncated, e.g. 90 seconds fails this test and becomes "1m ago".
				return ((long)diff.TotalSeconds).ToString() + "s ago";
			}
			else
			if (diff.TotalMinutes < 60)
			{
				return ((long)diff.TotalMinutes).ToString() + "m ago";
			}
			else
			if (diff.TotalHours < 24)
			{
				return ((long)diff.TotalHours).ToString() + "h ago";
			}
			else
			{
				return Globals.ThousandFormatted((long)diff.TotalDays) + "d ago";
			}
		}
		public static string GetAgoFromTimespan_justNow = "just now"; // this can then be localized/translated

		public static string FormatDateTimeWithTodayYesterday(DateTime dt)
		{
			// Only calendar dates are compared, so a future date falls to the last branch.
			if (DateTime.Today - dt.Date == new TimeSpan(1, 0, 0, 0))
			{
				return "yesterday at " + dt.ToString("T");
			}
			else
			if (DateTime.Today - dt.Date == new TimeSpan(0, 0, 0, 0))
			{
				return "today at " + dt.ToString("T");
			}
			else
			{
				return "on " + dt.ToString("G");
			}
		}

		public static string CleanupWhitespaces(string str)
		{
			// Every run of whitespace, including line breaks, becomes one space, and ends are not
			// trimmed.
			return Regex.Replace(str, @"\s+", " ");
		}

		public static string RemoveEndText(string input, string endText)
		{
			// Removes at most one trailing occurrence.
			if (input.EndsWith(endText))
			{
				return input.Substring(0, input.Length - endText.Length);
			}
			return input;
		}

		public static bool IsTls13Supported()
		{
			// Reports whether Tls13 appears among the values of SecurityProtocolType.
			foreach (SecurityProtocolType item in Enum.GetValues(typeof(SecurityProtocolType)))
			{
				if (item == SecurityProtocolType.Tls13)
					return true;
			}
			return false;
		}

		public static int[] LocateByteArray(this byte[] selfParam, byte[] candidate, int maxLen)
		{
			byte[] maxBytes = new byte[maxLen];
			// Only the first maxLen bytes are searched; maxLen must not exceed the array's length,
			// since Array.Copy throws otherwise.
			Array.Copy(selfParam, maxBytes, maxLen);

			if (LocateByteArrayIsEmptyLocate(maxBytes, candidate))
				return EmptyIntArray;

			List<int> list = new List<int>();

			for (int i = 0; i < maxBytes.Length; i++)
			{
				// Advances one byte at a time, so overlapping matches count, e.g. {1,1} in {1,1,1}
				// gives [0,1].
				if (LocateByteArrayIsMatch(maxBytes, i, candidate))
				{
					list.Add(i);
					if (list.Count == 2) // we don't need to locate all occurances, since our replacement is either short and therefore non-representative upon failure, or long and therefor it still is replaced
						break;
				}
			}

			return list.Count == 0 ? EmptyIntArray : list.ToArray();
		}

		private static bool LocateByteArrayIsMatch(byte[] array, int position, byte[] candidate)
		{
			// Rejects a start too near the end, so the loop below never reads past the array.
			if (candidate.Length > (array.Length - position))
				return false;

			for (int i = 0; i < candidate.Length; i++)
				if (array[position + i] != candidate[i])
					return false;

			return true;
		}

		private static bool LocateByteArrayIsEmptyLocate(byte[] array, byte[] candidate)
		{
			// A null or empty input, or a candidate longer than the searched bytes, makes the
			// caller return an empty array.
			return array == null || candidate == null || array.Length == 0 || candidate.Length == 0 || candidate.Length > array.Length;
		}

		private static readonly int[] EmptyIntArray = new int[0];



	}
}
