using System;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Ixtelin.Emily.Common;

namespace Ixtelin.Storage.COPProtocol
{
	/// <summary>
	/// One request to the update server, posted as XML; the server answers in XML with a RequestStatus.
	/// </summary>
	public class COPRequest
	{
		private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private readonly string url;
		private readonly XElement request;

		internal COPRequest(string url, XElement request)
		{
			this.url = url;
			this.request = request;
		}

		/// <summary>
		/// Whether the server answered with a good status.
		/// </summary>
		public bool Success { get; private set; }

		public StatusResponse StatusResponse { get; private set; }

		/// <summary>
		/// Posts the request and returns the server's answer; null when the server can't be reached.
		/// </summary>
		public XDocument Execute()
		{
			XDocument answer = null;
			this.Success = false;

			try
			{
				_logger.Debug("{0}: posting to [{1}]: {2}", MethodBase.GetCurrentMethod().Name, this.url, this.request);
				using (var client = new HttpClient())
				using (var message = new HttpRequestMessage(HttpMethod.Post, this.url) { Content = new StringContent(this.request.ToString(), Encoding.UTF8, "text/xml") })
				using (var response = client.Send(message))
				{
					response.EnsureSuccessStatusCode();
					answer = XDocument.Load(response.Content.ReadAsStream());
				}

				this.StatusResponse = new StatusResponse(answer);
				this.Success = "OK" == this.StatusResponse.RequestStatus.Code;
			}
			catch (Exception e)
			{
				_logger.Debug(e, "COP request failed");
			}

			return answer;
		}
	}
}
