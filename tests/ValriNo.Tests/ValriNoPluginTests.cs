/*
 * xUnit tests drive ValriNoPlugin by setting its properties, checking the form string it composes,
 * and sending to an in-process HttpListener gateway that records the request and answers a fixed
 * reply. The tests then read back the parsed result properties. Cases cover setter validation, the
 * debug switch, POST and GET sends, a send to a port with no listener, a reply that is not XML,
 * and a non-English host culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace ValriNo.Tests
{
	public class ValriNoPluginTests
	{
		/// <summary>
		/// Holds every result element the tests read back; tran_date and tran_time together make up
		/// the TranDate value, while tran_time also comes back alone as TranTime.
		/// </summary>
		const string Reply = "<ResponseData><status>A</status><order_number>1042</order_number>"
			+ "<term_code>T1</term_code><tran_amount>12.50</tran_amount><tran_date>20261205</tran_date>"
			+ "<tran_time>143015</tran_time><invoice_id>INV-1</invoice_id><auth_code>AC9</auth_code>"
			+ "<description>Approved</description><avs>Y</avs><cvv>M</cvv><phard_code>P0</phard_code>"
			+ "<payment_token_id>tok-7</payment_token_id></ResponseData>";

		/// <summary>
		/// A gateway on a free 127.0.0.1 port: records the last request and answers the given reply.
		/// </summary>
		sealed class Gateway : IDisposable
		{
			readonly HttpListener listener = new HttpListener();
			public readonly string Url;
			/// <summary>
			/// Written by the listener thread and read by the test after SendData returns; only the
			/// last request is kept.
			/// </summary>
			public string Method, Body, Query;

			public Gateway(string reply)
			{
				string prefix = "http://127.0.0.1:" + FreePort() + "/";
				Url = prefix + "transact.php";
				listener.Prefixes.Add(prefix);
				listener.Start();
				// A background thread cannot keep the test process alive; Dispose closes the
				// listener, GetContext then throws, and the empty catch ends the loop.
				new Thread(() =>
				{
					try
					{
						while (true)
						{
							HttpListenerContext c = listener.GetContext();
							Method = c.Request.HttpMethod;
							// Keeps everything after the first '?'; with no '?', IndexOf gives -1,
							// so the start is 0 and the whole RawUrl is kept.
							Query = c.Request.RawUrl.Substring(c.Request.RawUrl.IndexOf('?') + 1);
							// Read for GET as well, where it comes back empty.
							Body = new StreamReader(c.Request.InputStream).ReadToEnd();
							byte[] bytes = Encoding.UTF8.GetBytes(reply);
							c.Response.ContentType = "text/xml";
							c.Response.OutputStream.Write(bytes, 0, bytes.Length);
							c.Response.Close();
						}
					}
					catch {}
				}) { IsBackground = true }.Start();
			}

			/// <summary>
			/// Binding port 0 makes the OS pick an unused port, which is read and released so
			/// HttpListener can bind it; the failed-send test uses such a port with nothing
			/// listening.
			/// </summary>
			public static int FreePort()
			{
				TcpListener l = new TcpListener(IPAddress.Loopback, 0);
				l.Start();
				int port = ((IPEndPoint)l.LocalEndpoint).Port;
				l.Stop();
				return port;
			}

			public void Dispose() { listener.Close(); }
		}

		[Fact]
		public void ComposesTheRequest()
		{
			ValriNoPlugin p = new ValriNoPlugin();
			p.MerchantId = 1001;
			p.MerchantPin = "pin&1";
			p.FirstName = "Ann Lee";
			p.Zip = "12345-6789";
			p.Phone = "(555) 123-4567";
			p.CcNumber = "4111 1111 1111 1111";
			p.CcExp = "12/28";
			p.InvoiceId = "INV-1";
			p.Amount = 12.5f;
			p.SetDebug(true);

			// 'pin&1' becomes pin%261 and the space a '+'. Zip, phone, card and expiry are
			// stripped to digits, and 12.5 is written with two decimals. x_module_description
			// appears although it was never set.
			Assert.Equal("merchant_id=1001&merchant_pin=pin%261&x_debug=1&x_first_name=Ann+Lee"
				+ "&x_zip=123456789&x_phone=5551234567&x_invoice_id=INV-1&x_amount=12.50"
				+ "&x_module_description=ValriNo+COM+Plugin&x_cc_number=4111111111111111&x_cc_exp=1228",
				p.GetDataString());
		}

		[Fact]
		public void SettersRefuseBadValuesAndKeepTheOld()
		{
			ValriNoPlugin p = new ValriNoPlugin();
			p.State = "TX";
			p.CustomField = 3;
			p.CcExp = "12/28";

			// Each rejected value throws ApplicationException, and the asserts after show the
			// earlier values are kept; "12/28" was stored as "1228".
			Assert.Equal("The State can be a maximum of 2 alpha characters.",
				Assert.Throws<ApplicationException>(() => p.State = "TEX").Message);
			Assert.Equal("The Custom Field is limited to a single digit numeric value.",
				Assert.Throws<ApplicationException>(() => p.CustomField = 10).Message);
			Assert.Equal("The CC Expiration can be a maximum of 4 digits.",
				Assert.Throws<ApplicationException>(() => p.CcExp = "12/2028").Message);
			Assert.Equal("TX", p.State);
			Assert.Equal(3, p.CustomField);
			Assert.Equal("1228", p.CcExp);
		}

		[Fact]
		public void DebugSwitchSetsXDebug()
		{
			ValriNoPlugin p = new ValriNoPlugin();
			p.SetDebug(false);
			Assert.StartsWith("x_debug=0&", p.GetDataString());
			// Setting DebugFlag to 1 has the same effect as SetDebug(true); with no merchant
			// fields set, x_debug leads the string.
			p.DebugFlag = 1;
			Assert.StartsWith("x_debug=1&", p.GetDataString());
		}

		[Fact]
		public void SendsByPostAndReadsTheReply()
		{
			using (Gateway g = new Gateway(Reply))
			{
				ValriNoPlugin p = new ValriNoPlugin();
				p.Gateway = g.Url;
				p.InvoiceId = "INV-1";
				p.Amount = 12.5f;

				Assert.True(p.SendData());
				Assert.Equal("POST", g.Method);
				// The POST body is exactly the composed data string.
				Assert.Equal(p.GetDataString(), g.Body);
				Assert.Equal("A", p.Status);
				Assert.Equal("1042", p.OrderNumber);
				Assert.Equal("T1", p.TermCode);
				Assert.Equal(12.5f, p.TranAmount);
				Assert.Equal(new DateTime(2026, 12, 5, 14, 30, 15), p.TranDate);
				Assert.Equal("143015", p.TranTime);
				Assert.Equal("INV-1", p.RetInvoiceId);
				Assert.Equal("AC9", p.AuthCode);
				Assert.Equal("Approved", p.Description);
				Assert.Equal("Y", p.AVS);
				Assert.Equal("M", p.CVV);
				Assert.Equal("P0", p.PhardCode);
				Assert.Equal("tok-7", p.PaymentTokenId);
				Assert.Equal(Reply, p.GetReturnXml());
			}
		}

		[Fact]
		public void SendsByGetAndReadsTheReply()
		{
			using (Gateway g = new Gateway(Reply))
			{
				ValriNoPlugin p = new ValriNoPlugin();
				p.Gateway = g.Url;
				p.Method = "get";
				p.FirstName = "Ann Lee";

				Assert.True(p.SendData());
				Assert.Equal("GET", g.Method);
				// For GET the same string travels as the query after '?'.
				Assert.Equal(p.GetDataString(), g.Query);
				Assert.Equal("1042", p.OrderNumber);
				Assert.Equal("tok-7", p.PaymentTokenId);
			}
		}

		[Fact]
		public void FailedSendClearsResultsAndReportsStatusZ()
		{
			ValriNoPlugin p = new ValriNoPlugin();
			using (Gateway g = new Gateway(Reply))
			{
				p.Gateway = g.Url;
				Assert.True(p.SendData());
			}
			// The first send filled the results, so the asserts below show that a failed send
			// clears them.
			p.Gateway = "http://127.0.0.1:" + Gateway.FreePort() + "/transact.php";

			Assert.False(p.SendData());
			Assert.Equal("", p.Status);
			Assert.Equal("", p.OrderNumber);
			Assert.Equal(0f, p.TranAmount);
			Assert.Equal(DateTime.MinValue, p.TranDate);
			Assert.Equal("", p.PaymentTokenId);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(p.GetReturnXml());
			// The return XML still reports status Z, although the Status property is empty.
			Assert.Equal("Z", doc.SelectSingleNode("//status").InnerText);
		}

		[Fact]
		public void ReplyThatIsNotXmlLeavesResultsEmpty()
		{
			using (Gateway g = new Gateway("<html>Service unavailable"))
			{
				ValriNoPlugin p = new ValriNoPlugin();
				p.Gateway = g.Url;

				// A reply that is not XML still counts as sent; results stay empty and the raw
				// text is kept.
				Assert.True(p.SendData());
				Assert.Equal("", p.Status);
				Assert.Equal("", p.OrderNumber);
				Assert.Equal("<html>Service unavailable", p.GetReturnXml());
			}
		}

		[Fact]
		public void AmountAndReplyIgnoreTheHostCulture()
		{
			CultureInfo old = CultureInfo.CurrentCulture;
			try
			{
				using (Gateway g = new Gateway(Reply))
				{
					ValriNoPlugin p = new ValriNoPlugin();
					p.Gateway = g.Url;
					p.Amount = 1234.5f;

					// de-DE writes a comma as the decimal separator, yet the amount is still sent
					// as 1234.50 and the reply's 12.50 is read as 12.5.
					CultureInfo.CurrentCulture = new CultureInfo("de-DE");
					Assert.Contains("x_amount=1234.50&", p.GetDataString());
					Assert.True(p.SendData());
					Assert.Equal(12.5f, p.TranAmount);

					CultureInfo.CurrentCulture = new CultureInfo("en-GB");
					Assert.True(p.SendData());
					Assert.Equal(new DateTime(2026, 12, 5, 14, 30, 15), p.TranDate);
				}
			}
			finally
			{
				// Restores the culture so later tests on this thread see the original one.
				CultureInfo.CurrentCulture = old;
			}
		}
	}
}
