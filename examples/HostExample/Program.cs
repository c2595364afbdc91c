using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using AutomationWorkshopServiceNet;

namespace HostExample
{
	// Does the host program's part: creates the COM class named on the command line, then reads one call a line
	// from standard input (the interface method's name, then every parameter in order, "quoted" where needed),
	// calls it on the same object and prints the return value and each ref parameter.
	internal static class Program
	{
		/// <summary>
		/// Kept in static fields so the delegates stay reachable while the component holds the
		/// native pointers made from them.
		/// </summary>
		private static readonly CAutomationWorkshopFTP.CppCallbackFromWINSCP_OutputData outputData =
			(state, data, more) => Console.WriteLine("  [output] " + data + (more.Length > 0 ? " " + more : ""));
		private static readonly CAutomationWorkshopFTP.CppCallbackFromWINSCP_Progress progress = (state, filename, fileProgress, overallProgress, cps, more) =>
		{
			Console.WriteLine("  [progress] " + filename + " " + fileProgress / 100 + "% of file, " + overallProgress / 100 + "% in all, " + cps + " B/s");
			return 0;
		};
		private static readonly CAutomationWorkshopFTP.CppCallbackFromWINSCP_File file = (state, success, fileCallbackType, filename, error, destination, more) =>
			Console.WriteLine("  [file] success " + success + " type " + fileCallbackType + " " + filename + " -> " + destination + " " + error + more);

		/// <summary>
		/// COM components are created and called from this single-threaded apartment thread.
		/// </summary>
		[STAThread]
		private static int Main(string[] args)
		{
			Assembly[] libraries = { typeof(AutomationWorkshopInteractive.CAutomationWorkshopInteractive).Assembly, typeof(CAutomationWorkshopFTP).Assembly };
			// With no argument the lambda matches nothing, so the usage text is printed; otherwise
			// the first type with that short name in either assembly wins.
			Type type = libraries.SelectMany(a => a.GetTypes()).FirstOrDefault(t => args.Length > 0 && t.Name == args[0]);
			if (type == null)
			{
				Console.Error.WriteLine("usage: HostExample.exe CLASS < calls.txt");
				return 2;
			}
			object component = Activator.CreateInstance(type);
			if (component is CAutomationWorkshopFTP ftp)
			{
				// As the host program does: the three callbacks first (ConnectFtpAndCloud sends the fingerprint to the output one)
				ftp.SetCallbackOutputData(Marshal.GetFunctionPointerForDelegate(outputData), (IntPtr)1);
				ftp.SetCallbackProgress(Marshal.GetFunctionPointerForDelegate(progress), (IntPtr)1);
				ftp.SetCallbackFile(Marshal.GetFunctionPointerForDelegate(file), (IntPtr)1);
			}

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				// A quoted token is taken without its quotes, and "" gives an empty string; quotes
				// cannot be nested or escaped.
				string[] tokens = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
					.Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
				if (tokens.Length == 0)
				{
					continue;
				}
				// The method is looked up by name on the interfaces only; a name none of them has
				// makes First throw.
				MethodInfo method = type.GetInterfaces().Select(i => i.GetMethod(tokens[0])).First(m => m != null);
				ParameterInfo[] parameters = method.GetParameters();
				// Every parameter needs a token; a ref parameter is converted to its element type,
				// and Invoke writes its new value back into values.
				object[] values = parameters.Select((p, i) => Convert.ChangeType(tokens[i + 1],
					p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
				object returned = method.Invoke(component, values);
				Console.WriteLine(tokens[0] + " returned " + (returned ?? "(void)"));
				for (int i = 0; i < parameters.Length; i++)
				{
					if (parameters[i].ParameterType.IsByRef)
					{
						Console.WriteLine("  " + parameters[i].Name + " = " + values[i]);
					}
				}
			}
			if (component is AutomationWorkshopServiceNet.Analytics.CAutomationWorkshopAnalytics)
			{
				// the beacon goes out in the background; the host program keeps running, so wait for it here
				System.Threading.Thread.Sleep(3000);
			}
			return 0;
		}
	}
}
