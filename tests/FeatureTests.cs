using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Ixtelin.Storage;
using Xunit;

namespace Ixtelin.UpdateClient.Tests
{
	/// <summary>
	/// One test for each feature, through SyroTix.Instance as a host program calls it.
	/// </summary>
	public class FeatureTests : SyroTixTest
	{
		[Fact]
		public void CheckForProductUpdates_ListsUpdateAndInstallUnderTheNewNames()
		{
			this.Client.AddInstalledModuleVersion("Heidi", "1.0.0.0");
			this.Client.RegisterForProductUpdates("Synapse");

			var updateList = this.Check(true);

			Assert.Equal(2, updateList.Count);
			var core = updateList.Single(p => p.moduleName == "Core");
			Assert.Equal(("1.0.0.0", "2.1.0.0", UpdaterWorkAction.Update), (core.oldVersion, core.newVersion, core.action));
			Assert.Equal("The service that the other modules run in.", core.description);
			Assert.Equal("Starts faster; fixes a lost setting after sleep.", core.releaseNotes);
			Assert.True(core.restartRequired);
			Assert.Equal(1536000UL, core.fileSize);
			var macros = updateList.Single(p => p.moduleName == "Macros");
			Assert.Equal(("0.0.0.0", "1.4.0.0", UpdaterWorkAction.Install), (macros.oldVersion, macros.newVersion, macros.action));
		}

		[Fact]
		public void CheckForDeviceUpdates_ListsFirmwareNewerThanTheDevice()
		{
			// The devices file gives pid 0043 firmware 1.02, which stands as the installed
			// version, so 1.05 is an Update.
			this.Client.RegisterForDeviceUpdatesByPid(0x0043);

			var item = Assert.Single(this.Check(true));

			Assert.Equal(("Firmware_0043", "1.02", "1.05", UpdaterWorkAction.Update), (item.moduleName, item.oldVersion, item.newVersion, item.action));
		}

		[Fact]
		public void AddInstalledModuleVersion_WritesCurrentAndPreviousLists()
		{
			// One call must write the same version and Succeeded into both lists.
			Assert.True(this.Client.AddInstalledModuleVersion("Heidi", "1.0.0.0"));

			foreach (var workList in new[] { UpdaterWorkList.Current, UpdaterWorkList.Previous })
			{
				var item = workList.FindItem("Heidi");
				Assert.Equal(("1.0.0.0", UpdaterWorkResult.Succeeded), (item.UpdateItem.Version, item.UpdateResult));
			}
		}

		[Fact]
		public void UnregisterAllUpdates_NextCheckAsksForNothing()
		{
			this.Client.RegisterForProductUpdates("Synapse");
			this.Client.RegisterForDeviceUpdatesByPid(0x0043);

			this.Client.UnregisterAllUpdates();

			// Storage was deleted in the constructor, so a MinValue time shows that no server
			// answer was recorded.
			Assert.Empty(this.Check(false));
			Assert.Equal(DateTime.MinValue, this.Client.LastServerCheckTime);
		}

		[Fact]
		public void PerformUpdates_StartsTheUpdateManagerAndEndsTheProcess()
		{
			// Runs in a child process, since performing updates ends the process. The child
			// inherits TMPDIR and the devices setting, and --project makes it write into the
			// storage folder that this test reads afterwards.
			var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
			foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), "--project", Project, "--installed", "Heidi=1.0.0.0", "--product", "Synapse", "--perform" })
			{
				start.ArgumentList.Add(arg);
			}

			string output;
			using (var process = Process.Start(start))
			{
				output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.Equal(0, process.ExitCode);
			}

			// Nothing may print after the shutdown callback, and the log must hold exactly the
			// arguments that the update manager was started with.
			Assert.EndsWith("Shutting down: the update manager takes over.", output.Trim());
			var log = File.ReadAllLines(Path.Combine(this.TempFolder, "SyroTixr", "SyroTixManager.log"));
			Assert.Equal(new[] { "-project", Project, "-caption", "SyroTix example" }, log);
			var workList = UpdaterWorkList.Current;
			Assert.Equal(2, workList.UpdatesRequired);
			Assert.Equal(new[] { "" }, workList.CallerToReloadArguments);
			Assert.False(String.IsNullOrEmpty(workList.CallerToReload));
		}

		[Fact]
		public void LastServerCheck_TellsWhenAndWhichServerAnswered()
		{
			var before = DateTime.Now;
			this.Client.RegisterForProductUpdates("Synapse");

			this.Check(true);

			Assert.InRange(this.Client.LastServerCheckTime, before, DateTime.Now);
			Assert.Equal("127.0.0.1", this.Client.LastServerCheckIPAddress);
		}

		[Theory]
		[InlineData(1536UL, false, "1.50 KiB")]
		[InlineData(1500000UL, true, "1.50 MB")]
		[InlineData(999UL, true, "999 B")]
		public void HumanReadableByteCount_BinaryAndSI(ulong bytes, bool si, string expected)
		{
			// Invariant culture fixes the decimal point. 1536 / 1024 = 1.50 KiB; 1500000 / 1000² =
			// 1.50 MB; 999 is below 1000, so it stays in bytes.
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

			Assert.Equal(expected, SyroTixItem.humanReadableByteCount(bytes, si));
		}
	}
}
