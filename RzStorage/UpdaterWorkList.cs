using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Ixtelin.Emily.Common;
using Ixtelin.Storage.QueryDevice;

namespace Ixtelin.Storage
{
	/// <summary>
	/// The modules to install or update, kept on disk in the folder of the storage project, where
	/// a later run and the update manager read it: Current is the work to do, Previous holds the
	/// installed versions.
	/// </summary>
	public class UpdaterWorkList
	{
		private const string CurrentFileName = "CurrentWorkList.xml";
		private const string PreviousFileName = "PreviousWorkList.xml";

		public List<UpdaterWorkItem> WorkList { get; set; } = new List<UpdaterWorkItem>();
		public int UpdatesRequired { get; set; }
		public int UpdatesCompleted { get; set; }
		public UpdaterOverallResult UpdateResult { get; set; }
		public string CallerToReload { get; set; }
		public List<string> CallerToReloadArguments { get; set; } = new List<string>();
		public DateTime LastServerCheckTime { get; set; }
		public string LastServerCheckIPAddress { get; set; }

		/// <summary>
		/// The list in the storage project's folder; null when there is none.
		/// </summary>
		public static UpdaterWorkList Current
		{
			get { return Load(CurrentFileName); }
			set { Save(CurrentFileName, value); }
		}

		public static UpdaterWorkList Previous
		{
			get { return Load(PreviousFileName); }
			set { Save(PreviousFileName, value); }
		}

		public void Add(string name, string version)
		{
			this.WorkList.Add(new UpdaterWorkItem { UpdateItem = new IxtelinUpdate { Name = name, DisplayName = name, Version = version } });
		}

		public UpdaterWorkItem FindItem(string name)
		{
			return this.WorkList.Find(p => String.Equals(p.UpdateItem.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		public UpdaterWorkItem FindItem(IxtelinUpdate update)
		{
			return this.FindItem(update.Name);
		}

		public static void UpdateServerInfo(DateTime time, string ipAddress)
		{
			var workList = Current ?? new UpdaterWorkList();
			workList.LastServerCheckTime = time;
			workList.LastServerCheckIPAddress = ipAddress;
			Current = workList;
		}

		/// <summary>
		/// Marks each update as Install when no version of its module is installed, as Update when an
		/// older one is, counts the pending items and saves the current list.
		/// </summary>
		/// <returns>Whether any of the updates is pending</returns>
		public static bool IsUpdatePending(List<IxtelinUpdate> updates)
		{
			var pending = false;
			var workList = Current ?? new UpdaterWorkList();
			var previous = Previous ?? new UpdaterWorkList();

			foreach (var update in updates)
			{
				var installed = previous.FindItem(update);
				var action = UpdaterWorkAction.None;
				if (null == installed)
				{
					action = UpdaterWorkAction.Install;
				}
				else if (ParseVersion(installed.UpdateItem.Version) < ParseVersion(update.Version))
				{
					action = UpdaterWorkAction.Update;
				}

				if (UpdaterWorkAction.None != action)
				{
					workList.WorkList.Remove(workList.FindItem(update));
					workList.WorkList.Add(new UpdaterWorkItem { UpdateItem = update, UpdateAction = action, UpdateResult = UpdaterWorkResult.NotStarted });
					pending = true;
				}
			}

			workList.UpdatesRequired = workList.WorkList.Count(p => (p.UpdateAction == UpdaterWorkAction.Install) || (p.UpdateAction == UpdaterWorkAction.Update));
			Current = workList;
			return pending;
		}

		/// <summary>
		/// As IsUpdatePending, with the device's firmware version as the installed version of each module.
		/// </summary>
		public static bool IsUpdatePendingWithFWVersion(List<IxtelinUpdate> updates, uint pid, string firmwareVersion)
		{
			if (!String.IsNullOrEmpty(firmwareVersion))
			{
				var previous = Previous ?? new UpdaterWorkList();
				foreach (var update in updates)
				{
					if (null == previous.FindItem(update))
					{
						previous.Add(update.Name, firmwareVersion);
					}

					var item = previous.FindItem(update);
					item.UpdateItem.Version = firmwareVersion;
					item.UpdateResult = UpdaterWorkResult.Succeeded;
				}

				Previous = previous;
			}

			return IsUpdatePending(updates);
		}

		/// <summary>
		/// Reads the firmware version of the attached device; false when there is no such device.
		/// </summary>
		public static bool GetFirmwareVersion(uint vid, uint pid, ref string version)
		{
			var firmwareVersion = DeviceInfoUtil.GetFirmwareVersion(vid, pid);
			if (null == firmwareVersion)
			{
				return false;
			}

			version = firmwareVersion;
			return true;
		}

		private static Version ParseVersion(string version)
		{
			Version result;
			return Version.TryParse(version, out result) ? result : new Version(0, 0);
		}

		private static string PathOf(string fileName)
		{
			var storageSpec = new StorageSpecification
			{
				UserPreference = Storage_UserPreference.ProgramDataFolder,
				ProjectFolder = Singleton<MainStorage>.Instance.Project,
			};
			return Path.Combine(storageSpec.FolderName, fileName);
		}

		private static UpdaterWorkList Load(string fileName)
		{
			var path = PathOf(fileName);
			if (!File.Exists(path))
			{
				return null;
			}

			using (var stream = File.OpenRead(path))
			{
				return (UpdaterWorkList)new XmlSerializer(typeof(UpdaterWorkList)).Deserialize(stream);
			}
		}

		private static void Save(string fileName, UpdaterWorkList workList)
		{
			var path = PathOf(fileName);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (var stream = File.Create(path))
			{
				new XmlSerializer(typeof(UpdaterWorkList)).Serialize(stream, workList);
			}
		}
	}
}
