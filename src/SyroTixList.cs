using System.Collections.Generic;

namespace Ixtelin.UpdateClient
{
	/// <summary>
	/// A list of updates becomes part of the UpdateReportEventArgs,
	/// indicating the list of changes made to the product.
	/// </summary>
	public sealed class SyroTixList : List<SyroTixItem>
	{
		/// <summary>
		/// Empty list; callers add one item per changed module.
		/// </summary>
		public SyroTixList()
		{
		}
	}
}
