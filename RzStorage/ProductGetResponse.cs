using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Ixtelin.Storage
{
	/// <summary>
	/// The update server's answer to a product request: the download URL of each module manifest.
	/// </summary>
	public class ProductGetResponse
	{
		public ProductGetResponse(XDocument answer)
		{
			this.DownloadURLs = answer.Descendants("Module").Select(p => (string)p.Element("DownloadURL")).ToList();
		}

		public List<string> DownloadURLs { get; private set; }
	}

	public class ProductFile
	{
		public string DownloadURL { get; set; }
	}
}
