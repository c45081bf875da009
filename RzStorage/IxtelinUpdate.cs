/*
 * Turns module manifests into IxtelinUpdate records. AddModules appends one record per Module
 * element found at any depth, so calling it on several manifests gathers them into one list;
 * ParseModuleList does the same for a single document.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace Ixtelin.Storage
{
	/// <summary>
	/// One module update, as a module manifest describes it.
	/// </summary>
	public class IxtelinUpdate
	{
		public string Name { get; set; }
		public string DisplayName { get; set; }
		public string Version { get; set; }
		public string Description { get; set; }
		public string ReleaseNotes { get; set; }
		public bool RebootRequired { get; set; }
		public ulong FileSize { get; set; }
		public string FileName { get; set; }
		public string OriginalFileName { get; set; }
		public string DownloadURL { get; set; }

		/// <summary>
		/// A document with no Module elements gives an empty list, not null.
		/// </summary>
		public static List<IxtelinUpdate> ParseModuleList(XDocument doc)
		{
			var updateList = new List<IxtelinUpdate>();
			AddModules(updateList, doc);
			return updateList;
		}

		/// <summary>
		/// Adds one update per Module element of a module manifest.
		/// </summary>
		public static void AddModules(List<IxtelinUpdate> updateList, XDocument doc)
		{
			// A missing element reads as null, as false for RebootRequired or as 0 for FileSize,
			// and DisplayName falls back to Name. A FileSize or RebootRequired that is present but
			// won't parse throws FormatException.
			foreach (var module in doc.Descendants("Module"))
			{
				updateList.Add(new IxtelinUpdate
				{
					Name = (string)module.Element("Name"),
					DisplayName = (string)module.Element("DisplayName") ?? (string)module.Element("Name"),
					Version = (string)module.Element("Version"),
					Description = (string)module.Element("Description"),
					ReleaseNotes = (string)module.Element("ReleaseNotes"),
					RebootRequired = (bool?)module.Element("RebootRequired") ?? false,
					FileSize = (ulong?)module.Element("FileSize") ?? 0,
					FileName = (string)module.Element("FileName"),
					OriginalFileName = (string)module.Element("OriginalFileName"),
					DownloadURL = (string)module.Element("DownloadURL"),
				});
			}
		}
	}
}
