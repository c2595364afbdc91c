/*
 * Checks that one page view is counted and sent. The test reads TCcs from the HKLM settings key,
 * taking 1 when the key or value is missing, and routes the default web proxy to a local listener.
 * It then requires 777, a result of 1, a CONNECT to the beacon's host on port 443 within 20
 * seconds, TCcs one higher and TCud set.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using AutomationWorkshopServiceNet.Analytics;
using Microsoft.Win32;
using Xunit;

namespace AutomationWorkshop.Tests
{
	public class AnalyticsTests
	{
		[Fact]
		public async Task TrackPageViewCountsTheVisitAndSendsTheBeaconThroughTheProxy()
		{
			const string settings = @"Software\bririlix software\Automation Workshop\Settings";
			int before;
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(settings))
			{
				before = key == null ? 1 : (int)key.GetValue("TCcs", 1);
			}

			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			IWebProxy proxy = WebRequest.DefaultWebProxy;
			// Port 0 lets the system pick a free port, and an HTTPS request through a proxy opens
			// with a CONNECT line. The finally block restores the old proxy so later tests are not
			// affected.
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
			try
			{
				Task<TcpClient> accepted = listener.AcceptTcpClientAsync();
				int result = 0;
				string errorText = "";
				Assert.Equal(777, new CAutomationWorkshopAnalytics().TrackPageView(ref result, ref errorText, "Title", "/page", "unregistered"));
				Assert.Equal(1, result);

				Assert.True(await Task.WhenAny(accepted, Task.Delay(20000)) == accepted, "no beacon");
				using (TcpClient client = await accepted)
				{
					string requestLine = await new StreamReader(client.GetStream()).ReadLineAsync();
					Assert.StartsWith("CONNECT g.bririlix.com:443", requestLine);
				}
			}
			finally
			{
				WebRequest.DefaultWebProxy = proxy;
				listener.Stop();
			}

			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(settings))
			{
				Assert.Equal(before + 1, (int)key.GetValue("TCcs"));
				Assert.NotNull(key.GetValue("TCud"));
			}
		}
	}
}
