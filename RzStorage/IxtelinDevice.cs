/*
 * Holds a device's VID and PID, fixed once constructed; sync requests send both.
 */
namespace Ixtelin.Storage
{
	public class IxtelinDevice
	{
		public IxtelinDevice(uint vid, uint pid)
		{
			this.VID = vid;
			this.PID = pid;
		}

		public uint VID { get; private set; }
		public uint PID { get; private set; }
	}
}
