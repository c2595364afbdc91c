/*
 * Makes HTTP requests for COM callers. Each public method sends through Send, which hands back the
 * response even for an error status; CheckStatus then turns any status outside 2xx into an error
 * result. Failures with no response, such as timeouts, arrive as exceptions and are reported
 * through result and errorText. UseWebContent can turn the page into plain text by walking the
 * HtmlAgilityPack tree, and every public method returns 777.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace AutomationWorkshopServiceNet
{
	[Guid("9C4E2B71-0D3A-4F6E-8B15-7A2D6E9F3C08")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class CAutomationWorkshopHttp : IHttp
	{
		static readonly string[] SkippedElements = { "script", "style", "noscript", "head" };
		static readonly string[] BlockElements = { "p", "div", "br", "li", "tr", "h1", "h2", "h3", "h4", "h5", "h6", "ul", "ol", "table",
			"dl", "dt", "dd", "pre", "blockquote", "hr", "form", "section", "article", "header", "footer", "nav", "aside", "main", "figure", "figcaption", "address" };

		public CAutomationWorkshopHttp()
		{
			// ORs in TLS 1.2 and, where supported, TLS 1.3 while keeping the protocols already
			// enabled; the setting holds for the whole process.
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			if (Manager.Globals.IsTls13Supported())
			{
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13;
			}
		}

		public int Post(ref int result, ref string errorText, string url, string data)
		{
			result = Globals.intSuccess;
			try
			{
				using (HttpWebResponse response = Send(url, "POST", "application/json", data, 100000))
				{
					CheckStatus(response, ref result, ref errorText);
				}
			}
			catch (Exception ex)
			{
				result = Globals.intError;
				errorText = ex.Message;
			}
			return 777;
		}

		public int UseWebContent(ref int result, ref string errorText, string url, bool retrieveAsPlain, bool includeMetadata, ref string outWebPageData, ref int outResponseCode)
		{
			result = Globals.intSuccess;
			outResponseCode = 0;
			try
			{
				using (HttpWebResponse response = Send(url, "GET", null, null, 100000))
				{
					// Set even for error statuses, since Send returns those responses instead of
					// throwing.
					outResponseCode = (int)response.StatusCode;
					outWebPageData = ReadBody(response);
					if (retrieveAsPlain)
					{
						outWebPageData = HtmlToPlainText(outWebPageData, includeMetadata);
					}
					// Checked after reading, so an error page's body still reaches the caller
					// alongside the error result.
					CheckStatus(response, ref result, ref errorText);
				}
			}
			catch (Exception ex)
			{
				result = Globals.intError;
				errorText = ex.Message;
			}
			return 777;
		}

		public int PostFormUrlencoded(ref int result, ref string errorText, ref string responseText, string url, string data, int timeout)
		{
			result = Globals.intSuccess;
			try
			{
				// The timeout, in milliseconds, bounds both the wait for the response and each
				// stream read or write.
				using (HttpWebResponse response = Send(url, "POST", "application/x-www-form-urlencoded", data, timeout))
				{
					responseText = ReadBody(response);
					CheckStatus(response, ref result, ref errorText);
				}
			}
			catch (Exception ex)
			{
				result = Globals.intError;
				errorText = ex.Message;
			}
			return 777;
		}

		// The answer, also for an error status; throws where nothing answered
		private static HttpWebResponse Send(string url, string method, string contentType, string data, int timeout)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = method;
			request.Timeout = timeout;
			request.ReadWriteTimeout = timeout;
			// Null data sends no body and no content type; an empty string still sends
			// Content-Length 0.
			if (data != null)
			{
				byte[] bytes = Encoding.UTF8.GetBytes(data);
				request.ContentType = contentType + "; charset=utf-8";
				request.ContentLength = bytes.Length;
				using (Stream stream = request.GetRequestStream())
				{
					stream.Write(bytes, 0, bytes.Length);
				}
			}
			try
			{
				return (HttpWebResponse)request.GetResponse();
			}
			catch (WebException ex) when (ex.Response is HttpWebResponse)
			{
				return (HttpWebResponse)ex.Response;
			}
		}

		private static void CheckStatus(HttpWebResponse response, ref int result, ref string errorText)
		{
			// Integer division gives the status class: 204 / 100 = 2 passes, while 404 / 100 = 4
			// fails.
			if ((int)response.StatusCode / 100 != 2)
			{
				result = Globals.intError;
				errorText = "HTTP " + (int)response.StatusCode + " " + response.StatusDescription;
			}
		}

		private static string ReadBody(HttpWebResponse response)
		{
			// Finds the charset whether quoted or not: "text/html; charset="ISO-8859-1"" yields
			// ISO-8859-1; with no charset, or a name GetEncoding rejects, the body is decoded as
			// UTF-8.
			Match charset = Regex.Match(response.ContentType ?? "", @"charset\s*=\s*""?([^"";\s]+)", RegexOptions.IgnoreCase);
			Encoding encoding = Encoding.UTF8;
			if (charset.Success)
			{
				try
				{
					encoding = Encoding.GetEncoding(charset.Groups[1].Value);
				}
				catch (ArgumentException)
				{
				}
			}
			using (StreamReader reader = new StreamReader(response.GetResponseStream(), encoding))
			{
				return reader.ReadToEnd();
			}
		}

		// The page's text: a line for each block, white space collapsed, no empty lines; with includeMetadata the title and meta tags first
		private static string HtmlToPlainText(string html, bool includeMetadata)
		{
			HtmlDocument document = new HtmlDocument();
			document.LoadHtml(html);
			List<string> lines = new List<string>();
			if (includeMetadata)
			{
				HtmlNode title = document.DocumentNode.SelectSingleNode("//title");
				if (title != null)
				{
					lines.Add("title: " + HtmlEntity.DeEntitize(title.InnerText));
				}
				foreach (HtmlNode meta in document.DocumentNode.Descendants("meta"))
				{
					// name is preferred over property; a meta tag lacking both, or lacking
					// content, is left out.
					string name = meta.GetAttributeValue("name", null) ?? meta.GetAttributeValue("property", null);
					string content = meta.GetAttributeValue("content", null);
					if (name != null && content != null)
					{
						lines.Add(name + ": " + HtmlEntity.DeEntitize(content));
					}
				}
			}
			StringBuilder text = new StringBuilder();
			AppendText(document.DocumentNode, text);
			lines.AddRange(text.ToString().Split('\n'));
			// Each line goes through Manager.Globals.CleanupWhitespaces and Trim, and empty lines
			// are dropped: "<p>a</p><p>b</p>" builds "\na\n\nb\n", which ends up as "a" and "b" on
			// two lines.
			return string.Join(Environment.NewLine, lines.Select(l => Manager.Globals.CleanupWhitespaces(l).Trim()).Where(l => l.Length > 0));
		}

		private static void AppendText(HtmlNode node, StringBuilder text)
		{
			foreach (HtmlNode child in node.ChildNodes)
			{
				// Comment nodes match neither branch and add nothing; a skipped element drops its
				// whole subtree.
				if (child.NodeType == HtmlNodeType.Text)
				{
					// Newlines inside text become spaces, so only block boundaries break lines.
					text.Append(HtmlEntity.DeEntitize(child.InnerText).Replace('\n', ' '));
				}
				else if (child.NodeType == HtmlNodeType.Element && !SkippedElements.Contains(child.Name))
				{
					bool block = BlockElements.Contains(child.Name);
					text.Append(block ? "\n" : "");
					AppendText(child, text);
					text.Append(block ? "\n" : "");
				}
			}
		}
	}
}
