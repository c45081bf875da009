using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Ixtelin.Stubs;
using Xunit;

// The tests share the singleton, the settings and the storage folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixtelin.UpdateClient.Tests
{
	/// <summary>
	/// Each test starts with no work lists in the tests' storage project, nothing registered, the
	/// update server stand-in on a port of its own, a devices file and a temporary folder of the test's own.
	/// </summary>
	public abstract class SyroTixTest : IDisposable
	{
		protected const string Project = "SyroTixTests";
		protected static readonly string ServerUrl = StartServer();
		private static readonly string TempPath = Environment.GetEnvironmentVariable("TMPDIR");
		protected readonly string TempFolder = Directory.CreateTempSubdirectory("syrotix").FullName;
		protected readonly SyroTix Client = SyroTix.Instance;

		protected SyroTixTest()
		{
			Singleton<MainStorage>.Instance.Project = Project;
			DeleteStorage();
			var devices = Path.Combine(this.TempFolder, "devices.txt");
			File.WriteAllLines(devices, new[] { "1532 0043 1.02", "1532 1105 1.00 0043" });
			Environment.SetEnvironmentVariable("IXTELIN_DEVICES", devices);
			Environment.SetEnvironmentVariable("IXTELIN_COP_URL", ServerUrl);
			Environment.SetEnvironmentVariable("TMPDIR", this.TempFolder);
			this.Client.UnregisterAllUpdates();
			// No update manager here: a test that goes wrong fails rather than ending the test host
			this.Client.PathToUpdateManager = this.TempFolder;
		}

		public void Dispose()
		{
			DeleteStorage();
			Environment.SetEnvironmentVariable("TMPDIR", TempPath);
			Directory.Delete(this.TempFolder, true);
		}

		protected SyroTixList Check(bool expected)
		{
			var updateList = new SyroTixList();
			Assert.Equal(expected, this.Client.CheckForUpdates(ref updateList));
			return updateList;
		}

		protected static string FreeUrl()
		{
			var socket = new TcpListener(IPAddress.Loopback, 0);
			socket.Start();
			var port = ((IPEndPoint)socket.LocalEndpoint).Port;
			socket.Stop();
			return String.Format("http://127.0.0.1:{0}/", port);
		}

		private static string StartServer()
		{
			var url = FreeUrl();
			UpdateServer.Start(url, Path.Combine(AppContext.BaseDirectory, "catalog"));
			return url;
		}

		private static void DeleteStorage()
		{
			var folder = new StorageSpecification { UserPreference = Storage_UserPreference.ProgramDataFolder, ProjectFolder = Project }.FolderName;
			if (Directory.Exists(folder))
			{
				Directory.Delete(folder, true);
			}
		}
	}
}
