// Stand-in for the attached USB devices, which can't be had here. It reads them from the text
// file that the setting IXTELIN_DEVICES names, one device a line, in hex as USB tools write them:
//   vid pid firmware [real pid of a device in bootloader mode]
// With no such file, no device is attached.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Ixtelin.Storage.QueryDevice
{
	public static class DeviceInfoUtil
	{
		/// <summary>
		/// Asks the attached device in bootloader mode for its real pid.
		/// </summary>
		public static uint GetBootloaderDeviceInfo(uint vid, uint pid)
		{
			var device = Find(vid, pid);
			if ((null == device) || (device.Length < 4))
			{
				throw new InvalidOperationException(String.Format("No device {0:X4}:{1:X4} in bootloader mode is attached", vid, pid));
			}

			return UInt32.Parse(device[3], NumberStyles.HexNumber);
		}

		/// <summary>
		/// The firmware version of the attached device, or null when there is none.
		/// </summary>
		public static string GetFirmwareVersion(uint vid, uint pid)
		{
			var device = Find(vid, pid);
			return (null == device) ? null : device[2];
		}

		private static string[] Find(uint vid, uint pid)
		{
			var path = Environment.GetEnvironmentVariable("IXTELIN_DEVICES");
			if (String.IsNullOrEmpty(path) || !File.Exists(path))
			{
				return null;
			}

			return File.ReadAllLines(path)
				.Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
				.FirstOrDefault(p => (p.Length >= 3) && IsHex(p[0], vid) && IsHex(p[1], pid));
		}

		private static bool IsHex(string text, uint value)
		{
			uint parsed;
			return UInt32.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed) && (parsed == value);
		}
	}
}
