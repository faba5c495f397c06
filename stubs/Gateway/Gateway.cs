// A plain stand-in for the ValriNo payment gateway, so that the plug-in's sends can be tried on this
// machine. It charges nothing: as a billing stand-in it answers every transaction as declined.
// Usage: mono Gateway.exe [port]   (listens on http://127.0.0.1:PORT/, 8080 when no port is given)
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Web;

namespace ValriNo.Stubs
{
	public class Gateway
	{
		public static void Main(string[] args)
		{
			string szPrefix = "http://127.0.0.1:" + (args.Length > 0 ? args[0] : "8080") + "/";
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(szPrefix);
			listener.Start();
			Console.WriteLine("Gateway stand-in listening on " + szPrefix);
			int iOrderNumber = 0;

			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				string szMethod = context.Request.HttpMethod;
				NameValueCollection form = HttpUtility.ParseQueryString(szMethod == "POST"
					? new StreamReader(context.Request.InputStream).ReadToEnd()
					: context.Request.Url.Query);

				Console.WriteLine(szMethod + " " + context.Request.RawUrl);
				foreach (string szKey in form)
					Console.WriteLine("  " + szKey + "=" + form[szKey]);

				DateTime now = DateTime.Now;
				iOrderNumber++;
				string szReply = "<ResponseData><status>D</status><description>Declined</description>"
					+ "<order_number>" + iOrderNumber + "</order_number>"
					+ "<tran_amount>" + SecurityElement.Escape(form["x_amount"]) + "</tran_amount>"
					+ "<invoice_id>" + SecurityElement.Escape(form["x_invoice_id"]) + "</invoice_id>"
					+ "<tran_date>" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "</tran_date>"
					+ "<tran_time>" + now.ToString("HHmmss", CultureInfo.InvariantCulture) + "</tran_time>"
					+ "</ResponseData>";

				byte[] bytes = Encoding.UTF8.GetBytes(szReply);
				context.Response.ContentType = "text/xml";
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}
	}
}
