using System;
using System.IO;

namespace Ixtelin.Storage
{
	public class StorageSpecification
	{
		public Storage_UserPreference UserPreference { get; set; }
		public string ProjectFolder { get; set; }

		/// <summary>
		/// For ProgramDataFolder: the machine-wide application data folder, then Ixtelin, then ProjectFolder.
		/// </summary>
		public string FolderName
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixtelin", this.ProjectFolder); }
		}
	}
}
