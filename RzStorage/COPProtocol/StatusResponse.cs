using System.Xml.Linq;

namespace Ixtelin.Storage.COPProtocol
{
	/// <summary>
	/// The status that heads each answer of the update server.
	/// </summary>
	public class StatusResponse
	{
		public StatusResponse(XDocument answer)
		{
			var status = answer.Root.Element("RequestStatus");
			this.RequestStatus = new RequestStatus
			{
				Code = (string)status.Element("Code"),
				ServerIP = (string)status.Element("ServerIP"),
			};
		}

		public RequestStatus RequestStatus { get; private set; }
	}

	public class RequestStatus
	{
		public string Code { get; set; }

		/// <summary>
		/// The address that the server answered on.
		/// </summary>
		public string ServerIP { get; set; }
	}
}
