/*
 * Wraps the Platforms value that each update server request names.
 */
namespace Ixtelin.Storage
{
	public class IxtelinPlatform
	{
		public IxtelinPlatform(Platforms platform)
		{
			this.Platform = platform;
		}

		public Platforms Platform { get; private set; }
	}
}
