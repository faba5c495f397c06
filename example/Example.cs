// Does a COM host's part: creates the plug-in, sets its properties by name through IValriNoPlugin
// as a late-bound host does, sends, and prints the request and the results.
// Usage: mono Example.exe Name=Value ...
using System;
using System.Globalization;
using System.Reflection;

namespace ValriNo
{
	public class Example
	{
		public static int Main(string[] args)
		{
			IValriNoPlugin plugin = new ValriNoPlugin();

			foreach (string szArg in args)
			{
				string szName = szArg.Split('=')[0];
				PropertyInfo property = typeof(IValriNoPlugin).GetProperty(szName);
				if (property == null)
				{
					Console.WriteLine("Unknown property: " + szName);
					return 1;
				}
				try
				{
					property.SetValue(plugin, Convert.ChangeType(szArg.Substring(szName.Length + 1),
						property.PropertyType, CultureInfo.InvariantCulture));
				}
				catch (Exception e)
				{
					Console.WriteLine((e.InnerException ?? e).Message);
					return 1;
				}
			}

			Console.WriteLine(plugin.GetDataString());
			bool bSent = plugin.SendData();
			Console.WriteLine("SendData: " + bSent);
			foreach (PropertyInfo property in typeof(IValriNoPlugin).GetProperties())
				if (!property.CanWrite)
					Console.WriteLine(property.Name + ": "
						+ Convert.ToString(property.GetValue(plugin), CultureInfo.InvariantCulture));
			Console.WriteLine(plugin.GetReturnXml());
			return bSent ? 0 : 1;
		}
	}
}
