/*
 * Pairs one update with its planned action and its outcome.
 */
namespace Ixtelin.Storage
{
	public class UpdaterWorkItem
	{
		public IxtelinUpdate UpdateItem { get; set; }
		public UpdaterWorkAction UpdateAction { get; set; }
		public UpdaterWorkResult UpdateResult { get; set; }
	}
}
