namespace Ixtelin.Storage
{
	public enum UpdaterWorkAction
	{
		None,
		Install,
		Update,
	}

	public enum UpdaterWorkResult
	{
		/// <summary>
		/// The item is not installed yet.
		/// </summary>
		NotStarted,
		Succeeded,
		SucceededRebootRequired,
	}

	public enum UpdaterOverallResult
	{
		Failed,
	}

	public enum Platforms
	{
		Windows,
	}

	public enum Storage_UserPreference
	{
		ProgramDataFolder,
	}
}
