using System;
using System.Reflection;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;

namespace Ixtelin.UpdateClient
{
	/// <summary>
	/// An update to one module.
	/// </summary>
	public sealed class SyroTixItem
	{
		/// <summary>
		/// Logger for SyroTixItem class (only)
		/// </summary>
		private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Module name
		/// </summary>
		public string moduleName;
		/// <summary>
		/// Old module version
		/// </summary>
		public string oldVersion;
		/// <summary>
		/// New module version
		/// </summary>
		public string newVersion;
		/// <summary>
		/// What action to take update the module
		/// </summary>
		public UpdaterWorkAction action;
		/// <summary>
		/// Description of changes
		/// </summary>
		public string description;
		/// <summary>
		/// Release notes for module
		/// </summary>
		public string releaseNotes;
		/// <summary>
		/// This update has changes that affect the service, so restart is required.
		/// </summary>
		public bool restartRequired;
		/// <summary>
		/// The file size of the zip file for the package
		/// </summary>
		public ulong fileSize;

		/// <summary>
		/// Initialize an updatelist item.
		/// </summary>
		/// <param name="n">Module name</param>
		/// <param name="ov">Old version</param>
		/// <param name="nv">New version</param>
		/// <param name="a">Update action</param>
		public SyroTixItem(string n, string ov, string nv, UpdaterWorkAction a)
		{
			// Short form leaves description and release notes empty strings, no restart and size
			// zero.
			Initialize(n, ov, nv, a, "", "", false, 0);
		}

		/// <summary>
		/// Initialize an updatelist item.
		/// </summary>
		/// <param name="n">Module name</param>
		/// <param name="ov">Old version</param>
		/// <param name="nv">New version</param>
		/// <param name="a">Update action</param>
		/// <param name="desc">Description</param>
		/// <param name="rn">Release notes</param>
		/// <param name="r">Restart required</param>
		/// <param name="fs">File size (in bytes)</param>
		public SyroTixItem(string n, string ov, string nv, UpdaterWorkAction a, string desc, string rn, bool r, ulong fs)
		{
			Initialize(n, ov, nv, a, desc, rn, r, fs);
		}

		/// <summary>
		/// Generic initialization.
		/// </summary>
		/// <param name="n">Module name</param>
		/// <param name="ov">Old version</param>
		/// <param name="nv">New version</param>
		/// <param name="a">Work action</param>
		/// <param name="desc">Description</param>
		/// <param name="rn">Release notes</param>
		/// <param name="restart">Restart required</param>
		/// <param name="fs">File size (in bytes)</param>
		private void Initialize(string n, string ov, string nv, UpdaterWorkAction a, string desc, string rn, bool restart, ulong fs)
		{
			moduleName = n;
			oldVersion = ov;
			newVersion = nv;
			action = a;
			description = desc;
			releaseNotes = rn;
			restartRequired = restart;
			fileSize = fs;
		}

		/// <summary>
		/// Return the file length (as specified by app).  Allow both incase some app still using SI.
		/// </summary>
		public static string humanReadableByteCount(ulong bytes, bool si)
		{
			// SI uses base 1000 with a lowercase "k"; otherwise base 1024 with binary "i" suffixes
			// such as "MiB".
			ulong unit = si ? 1000UL : 1024UL;
			// Values below one unit print as whole bytes, which also keeps zero away from
			// Math.Log.
			if (bytes < unit)
				return bytes + " B";

			// The exponent picks the prefix; for 1536 bytes with base 1024, log ratio is about
			// 1.06, so exp is 1, giving "Ki" and "1.50 KiB".
			int exp = (int)(Math.Log(bytes) / Math.Log(unit));
			// Index exp - 1 maps exp 1 to the first letter; ulong never exceeds about 1.8e19, so
			// exp stays within six prefixes.
			String pre = (si ? "kMGTPE" : "KMGTPE")[exp - 1] + (si ? "" : "i");

			// Dividing by unit^exp in double gives two decimals, e.g. 1500000 with SI prints "1.50
			// MB".
			return String.Format("{0:F2} {1}B", bytes / Math.Pow(unit, exp), pre);
		}
	}
}
