using System.Reflection;

namespace Ixtelin.Storage
{
	/// <summary>
	/// Reached through Singleton&lt;MainStorage&gt;.Instance.
	/// </summary>
	public class MainStorage
	{
		private MainStorage()
		{
			this.Project = Assembly.GetEntryAssembly()?.GetName().Name;
		}

		/// <summary>
		/// The name of the storage project, whose folder holds the work lists; the host program sets it.
		/// </summary>
		public string Project { get; set; }
	}
}
