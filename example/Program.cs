// The host program's part: sets the storage project, records the installed module versions,
// registers the products and device pids of the command line, checks for updates, prints them
// and, when asked, performs them.
//   example [--project NAME] [--installed MODULE=VERSION]... [--product NAME]... [--pid HEX]... [--perform]
using System;
using System.Linq;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Ixtelin.UpdateClient;

var values = (string option) => args.Where((arg, i) => (i > 0) && (option == args[i - 1]));

foreach (var project in values("--project"))
{
	Singleton<MainStorage>.Instance.Project = project;
}

var client = SyroTix.Instance;
client.PathToUpdateManager = AppContext.BaseDirectory;
client.Caption = "SyroTix example";

foreach (var installed in values("--installed"))
{
	var parts = installed.Split('=');
	client.AddInstalledModuleVersion(parts[0], parts[1]);
}

foreach (var product in values("--product"))
{
	client.RegisterForProductUpdates(product);
}

foreach (var pid in values("--pid"))
{
	client.RegisterForDeviceUpdatesByPid(Convert.ToInt32(pid, 16));
}

var updateList = new SyroTixList();
if (client.CheckForUpdates(ref updateList))
{
	foreach (var item in updateList)
	{
		Console.WriteLine("{0}: {1} {2} -> {3}, {4}{5}", item.moduleName, item.action, item.oldVersion, item.newVersion,
			SyroTixItem.humanReadableByteCount(item.fileSize, false), item.restartRequired ? ", restart required" : "");
		Console.WriteLine("  {0} {1}", item.description, item.releaseNotes);
	}
}
else
{
	Console.WriteLine("No update is available.");
}

Console.WriteLine("Last server check: {0} from [{1}]", client.LastServerCheckTime, client.LastServerCheckIPAddress);

if (args.Contains("--perform"))
{
	client.ShutdownCallback = () => Console.WriteLine("Shutting down: the update manager takes over.");
	if (!client.PerformUpdates(updateList))
	{
		Console.WriteLine("No update was performed.");
	}
}
