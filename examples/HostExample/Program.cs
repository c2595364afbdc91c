using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace HostExample
{
	// Does the host program's part: creates the COM class named on the command line, then reads one call a line
	// from standard input (the interface method's name, then every parameter in order, "quoted" where needed),
	// calls it on the same object and prints the return value and each ref parameter.
	internal static class Program
	{
		[STAThread]
		private static int Main(string[] args)
		{
			Assembly[] libraries = { typeof(AutomationWorkshopInteractive.CAutomationWorkshopInteractive).Assembly };
			Type type = libraries.SelectMany(a => a.GetTypes()).FirstOrDefault(t => args.Length > 0 && t.Name == args[0]);
			if (type == null)
			{
				Console.Error.WriteLine("usage: HostExample.exe CLASS < calls.txt");
				return 2;
			}
			object component = Activator.CreateInstance(type);

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string[] tokens = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
					.Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
				if (tokens.Length == 0)
				{
					continue;
				}
				MethodInfo method = type.GetInterfaces().Select(i => i.GetMethod(tokens[0])).First(m => m != null);
				ParameterInfo[] parameters = method.GetParameters();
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
			return 0;
		}
	}
}
