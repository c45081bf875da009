using System;
using System.Xml.Linq;

namespace Ixtelin.Storage.COPProtocol
{
	/// <summary>
	/// Makes the requests to the update server, reached through Singleton&lt;COPManager&gt;.Instance.
	/// The server's address is the setting IXTELIN_COP_URL, by default this machine's.
	/// </summary>
	public class COPManager
	{
		private const string DefaultServerUrl = "http://127.0.0.1:8642/";

		private COPManager()
		{
		}

		public COPRequest GetProductRequest(IxtelinPlatform platform, string productName)
		{
			return new COPRequest(ServerUrl, new XElement("COPRequest",
				new XElement("Platform", platform.Platform),
				new XElement("ProductGet", new XElement("Name", productName))));
		}

		public COPRequest GetSyncRequest(IxtelinPlatform platform, IxtelinDevice device)
		{
			return new COPRequest(ServerUrl, new XElement("COPRequest",
				new XElement("Platform", platform.Platform),
				new XElement("Sync", new XElement("Device", new XElement("VID", device.VID), new XElement("PID", device.PID)))));
		}

		private static string ServerUrl
		{
			get { return Environment.GetEnvironmentVariable("IXTELIN_COP_URL") ?? DefaultServerUrl; }
		}
	}
}
