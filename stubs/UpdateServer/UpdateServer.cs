// Stand-in for the update server, which can't be had here: a small HTTP server on loopback that
// answers the requests of Ixtelin.Storage.COPProtocol.COPRequest from a catalog folder of module
// manifests, catalog/products/<product>/*.xml and catalog/devices/<VID>_<PID>/*.xml (hex), and
// serves those manifests. It listens on the address of the setting IXTELIN_COP_URL (or --url),
// by default the client's: http://127.0.0.1:8642/
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace Ixtelin.Stubs
{
	public static class UpdateServer
	{
		public static void Main(string[] args)
		{
			var url = ((args.Length > 1) && ("--url" == args[0])) ? args[1] : Environment.GetEnvironmentVariable("IXTELIN_COP_URL") ?? "http://127.0.0.1:8642/";
			Start(url, Path.Combine(AppContext.BaseDirectory, "catalog"));
			Console.WriteLine("Update server stand-in listening on {0}", url);
			Thread.Sleep(Timeout.Infinite);
		}

		public static HttpListener Start(string url, string catalog)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add(url);
			listener.Start();
			new Thread(() => Serve(listener, new Uri(url), catalog)) { IsBackground = true }.Start();
			return listener;
		}

		private static void Serve(HttpListener listener, Uri baseUrl, string catalog)
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}

				try
				{
					Answer(context, baseUrl, catalog);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e.Message);
					context.Response.StatusCode = 500;
				}
				finally
				{
					context.Response.Close();
				}
			}
		}

		private static void Answer(HttpListenerContext context, Uri baseUrl, string catalog)
		{
			byte[] body;
			if ("GET" == context.Request.HttpMethod)
			{
				// A module manifest, at its path below the catalog
				body = File.ReadAllBytes(Path.Combine(catalog, Uri.UnescapeDataString(baseUrl.MakeRelativeUri(context.Request.Url).ToString())));
			}
			else
			{
				var request = XDocument.Load(context.Request.InputStream).Root;
				var product = request.Element("ProductGet");
				XElement answer;
				if (null != product)
				{
					answer = ModuleList(baseUrl, catalog, "products/" + (string)product.Element("Name"));
				}
				else
				{
					var device = request.Element("Sync").Element("Device");
					var pid = (uint)device.Element("PID");
					var folder = String.Format("devices/{0:X4}_{1:X4}", (uint)device.Element("VID"), pid);
					answer = new XElement("DeviceList", new XElement("Device", new XElement("PID", pid), ModuleList(baseUrl, catalog, folder)));
				}

				var status = new XElement("RequestStatus", new XElement("Code", "OK"), new XElement("ServerIP", context.Request.LocalEndPoint.Address));
				body = System.Text.Encoding.UTF8.GetBytes(new XElement("COPResponse", status, answer).ToString());
				context.Response.ContentType = "text/xml";
			}

			context.Response.OutputStream.Write(body, 0, body.Length);
		}

		/// <summary>
		/// One Module a manifest in the folder, with the manifest's DownloadURL; an unknown folder lists none.
		/// </summary>
		private static XElement ModuleList(Uri baseUrl, string catalog, string folder)
		{
			var path = Path.Combine(catalog, folder);
			var files = Directory.Exists(path) ? Directory.GetFiles(path, "*.xml").OrderBy(p => p) : Enumerable.Empty<string>();
			return new XElement("ModuleList", files.Select(file =>
				new XElement("Module", new XElement("DownloadURL", new Uri(baseUrl, folder + "/" + Path.GetFileName(file))))));
		}
	}
}
