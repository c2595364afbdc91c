/*
 * Tests the HTTP helper against a real HttpListener on a free loopback port. Each test first
 * queues one server reply with Answer on a background task, then makes the blocking client call,
 * then checks result, errorText and the outputs. Answer hands back what the server received, so a
 * test can assert on the request's content type and body. In these tests result is 1 on success
 * and 0 on failure, with errorText explaining why.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AutomationWorkshopServiceNet;
using Xunit;

namespace AutomationWorkshop.Tests
{
	public class HttpTests : IDisposable
	{
		private const string Page = "<html><head><title>The &amp; Title</title><meta name=\"description\" content=\"About it\">"
			+ "<meta property=\"og:type\" content=\"article\"><style>p { color: red }</style><script>var x = 1;</script></head>"
			+ "<body><h1>Caf\u00e9   news</h1><!-- hidden --><p>First\n   line &lt;b&gt; <b>bold</b></p><div></div><ul><li>one</li><li>two</li></ul>"
			+ "<noscript>enable it</noscript>tail<br>end</body></html>";
		private readonly HttpListener listener = new HttpListener();
		private readonly string url;
		private readonly IHttp http = new CAutomationWorkshopHttp();
		/// <summary>
		/// Passed by ref to every call and reused between calls, so each assertion reads the latest
		/// call's outcome.
		/// </summary>
		private int result;
		private string errorText = "";

		public HttpTests()
		{
			// Port 0 makes the OS pick a free port; the socket is stopped again so HttpListener
			// can claim that port for the prefix.
			var free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
			free.Stop();
			listener.Prefixes.Add(url);
			listener.Start();
		}

		public void Dispose()
		{
			listener.Close();
		}

		// Answers one request; gives back what was sent: content type and body
		private Task<string> Answer(int status, string contentType, byte[] body, int delay = 0)
		{
			return Task.Run(() =>
			{
				// GetContext blocks until a request arrives, so Answer must be started before the
				// client call and serves exactly one request.
				HttpListenerContext context = listener.GetContext();
				// The request body is read before any delay, so the returned text holds the
				// content type, a newline, then the body.
				string received = context.Request.ContentType + "\n" + new StreamReader(context.Request.InputStream).ReadToEnd();
				// A delay longer than the client's timeout makes the client give up before the
				// reply is written.
				Thread.Sleep(delay);
				context.Response.StatusCode = status;
				context.Response.ContentType = contentType;
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
				return received;
			});
		}

		[Fact]
		public async Task PostDeliversJson()
		{
			Task<string> received = Answer(200, "text/plain", new byte[0]);
			// The test expects Post to return 777 and to succeed on a 200 reply with an empty
			// body.
			Assert.Equal(777, http.Post(ref result, ref errorText, url, "{\"name\":\"J\u00fcrgen\"}"));
			Assert.True(result == 1, errorText);
			// The JSON must arrive as UTF-8 with its content type, and the ü must not be escaped.
			Assert.Equal("application/json; charset=utf-8\n{\"name\":\"J\u00fcrgen\"}", received.Result);

			received = Answer(500, "text/plain", new byte[0]);
			http.Post(ref result, ref errorText, url, "{}");
			Assert.Equal(0, result);
			// A 500 reply fails the call, and the status code appears in errorText.
			Assert.Contains("500", errorText);
		}

		[Fact]
		public void UseWebContentGivesHtmlDecodedWithItsCharset()
		{
			string page = "", expected = "<p>Caf\u00e9</p>";
			int code = 0;
			// The body is encoded as Latin-1, so é only comes back right if the helper decodes
			// with the charset from the header rather than as UTF-8.
			Answer(200, "text/html; charset=iso-8859-1", Encoding.GetEncoding("iso-8859-1").GetBytes(expected));
			http.UseWebContent(ref result, ref errorText, url, false, false, ref page, ref code);
			Assert.True(result == 1, errorText);
			Assert.Equal(200, code);
			Assert.Equal(expected, page);

			// A 404 fails the call, yet code still reports the HTTP status.
			Answer(404, "text/html", Encoding.UTF8.GetBytes("<p>missing</p>"));
			http.UseWebContent(ref result, ref errorText, url, false, false, ref page, ref code);
			Assert.Equal(0, result);
			Assert.Equal(404, code);
		}

		[Fact]
		public void UseWebContentGivesPlainTextWithAndWithoutMetadata()
		{
			string page = "";
			int code = 0;
			Answer(200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Page));
			http.UseWebContent(ref result, ref errorText, url, true, false, ref page, ref code);
			Assert.True(result == 1, errorText);
			// Expected plain text: head, script, style, noscript and comments are dropped, and
			// entities are decoded. Runs of whitespace become one space, inline tags like b merge
			// into their line, block elements and br start new lines, and the empty div adds no
			// line.
			string text = string.Join(Environment.NewLine, "Caf\u00e9 news", "First line <b> bold", "one", "two", "tail", "end");
			Assert.Equal(text, page);

			Answer(200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Page));
			http.UseWebContent(ref result, ref errorText, url, true, true, ref page, ref code);
			// With the second flag set, the title, description and og:type meta values come first
			// as "name: value" lines.
			Assert.Equal(string.Join(Environment.NewLine, "title: The & Title", "description: About it", "og:type: article", text), page);
		}

		[Fact]
		public void UseWebContentWithoutAnAnswerGivesCodeZero()
		{
			string page = "";
			int code = -1;
			// With the listener stopped no reply is possible, so code 0 means no HTTP status was
			// received.
			listener.Stop();
			http.UseWebContent(ref result, ref errorText, url, false, false, ref page, ref code);
			Assert.Equal(0, result);
			Assert.Equal(0, code);
		}

		[Fact]
		public async Task PostFormUrlencodedGivesTheAnswerAndTimesOut()
		{
			string answer = "";
			Task<string> received = Answer(200, "text/plain", Encoding.UTF8.GetBytes("thanks"));
			http.PostFormUrlencoded(ref result, ref errorText, ref answer, url, "a=1&b=two", 5000);
			Assert.True(result == 1, errorText);
			Assert.Equal("thanks", answer);
			Assert.Equal("application/x-www-form-urlencoded; charset=utf-8\na=1&b=two", await received);

			// The server waits 3000 ms against a 500 ms client timeout, so the call must fail with
			// a timeout message.
			Answer(200, "text/plain", Encoding.UTF8.GetBytes("late"), 3000);
			http.PostFormUrlencoded(ref result, ref errorText, ref answer, url, "a=1", 500);
			Assert.Equal(0, result);
			Assert.Contains("timed out", errorText, StringComparison.OrdinalIgnoreCase);
		}
	}
}
