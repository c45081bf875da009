/*
 * These tests check the rules behind the features: up-to-date and skipped modules are not counted,
 * repeated checks give the same result, the installed list is kept, bootloader pids are mapped,
 * and unreachable servers or a missing update manager fail.
 */
using System;
using System.IO;
using System.Linq;
using Ixtelin.Storage;
using Xunit;

namespace Ixtelin.UpdateClient.Tests
{
	/// <summary>
	/// The rules and error paths that the features rest on.
	/// </summary>
	public class RuleTests : SyroTixTest
	{
		[Fact]
		public void CheckForUpdates_DoesNotListUpToDateModules()
		{
			// Equal versions are not less than each other, so IsUpdatePending picks None and
			// UpdatesRequired stays 0.
			this.Client.AddInstalledModuleVersion("Heidi", "2.1.0.0");
			this.Client.AddInstalledModuleVersion("Macros", "1.4.0.0");
			this.Client.RegisterForProductUpdates("Synapse");

			Assert.Empty(this.Check(false));
			Assert.Equal(0, UpdaterWorkList.Current.UpdatesRequired);
		}

		[Fact]
		public void CheckForUpdates_TwiceInARowReportsTheSame()
		{
			this.Client.AddInstalledModuleVersion("Macros", "1.0.0.0");
			this.Client.RegisterForProductUpdates("Synapse");

			// Each item is removed by name before it is re-added, so a second check must not
			// duplicate it; both results are sorted by name before they are compared.
			var first = this.Check(true).Select(p => (p.moduleName, p.oldVersion, p.newVersion, p.action));
			var second = this.Check(true).Select(p => (p.moduleName, p.oldVersion, p.newVersion, p.action));

			Assert.Equal(first.OrderBy(p => p.moduleName), second.OrderBy(p => p.moduleName));
		}

		[Fact]
		public void CheckForUpdates_DropsFailedInstallationsAndKeepsInstalledModules()
		{
			this.Client.AddInstalledModuleVersion("Macros", "1.4.0.0");
			this.Client.RegisterForProductUpdates("Synapse");
			// The first check leaves Heidi pending as NotStarted. After unregistering, the check
			// must drop it and keep only the installed Macros.
			this.Check(true);
			this.Client.UnregisterAllUpdates();

			this.Check(false);

			var workList = UpdaterWorkList.Current;
			var item = Assert.Single(workList.WorkList);
			Assert.Equal(("Macros", UpdaterWorkResult.Succeeded), (item.UpdateItem.Name, item.UpdateResult));
			Assert.Equal(0, workList.UpdatesRequired);
		}

		[Fact]
		public void AddInstalledModuleVersion_AddsToAnExistingPreviousList()
		{
			this.Client.AddInstalledModuleVersion("Heidi", "1.0.0.0");
			var current = UpdaterWorkList.Current;
			// Stale is written to Current only. Previous must then grow from its own contents, not
			// from Current.
			current.Add("Stale", "1.0.0.0");
			UpdaterWorkList.Current = current;

			this.Client.AddInstalledModuleVersion("Macros", "1.4.0.0");

			var previous = UpdaterWorkList.Previous;
			Assert.Equal(new[] { "Heidi", "Macros" }, previous.WorkList.Select(p => p.UpdateItem.Name));
			Assert.Equal("1.4.0.0", previous.FindItem("Macros").UpdateItem.Version);
		}

		[Fact]
		public void CheckForUpdates_BootloaderDeviceIsListedUnderItsRealPid()
		{
			// The line for pid 1105 gives firmware 1.00 and real pid 0043, so the item carries the
			// firmware module name of 0043.
			this.Client.RegisterForDeviceUpdatesByPid(0x1105);

			var item = Assert.Single(this.Check(true));

			Assert.Equal(("Firmware_0043", "1.00", "1.05"), (item.moduleName, item.oldVersion, item.newVersion));
		}

		[Fact]
		public void CheckForUpdates_UnreachableServerReportsNoUpdate()
		{
			// FreeUrl's port is closed again, so the post fails, Execute catches the error, and no
			// update is reported.
			Environment.SetEnvironmentVariable("IXTELIN_COP_URL", FreeUrl());
			this.Client.RegisterForProductUpdates("Synapse");
			this.Client.RegisterForDeviceUpdatesByPid(0x0043);

			Assert.Empty(this.Check(false));
		}

		[Fact]
		public void PerformUpdates_ReturnsFalseWithNothingToDoOrNoUpdateManager()
		{
			this.Client.AddInstalledModuleVersion("Heidi", "2.1.0.0");
			this.Client.AddInstalledModuleVersion("Macros", "1.4.0.0");
			Assert.False(this.Client.PerformUpdates(new SyroTixList()));

			this.Client.AddInstalledModuleVersion("Macros", "1.0.0.0");
			this.Client.RegisterForProductUpdates("Synapse");
			var updateList = this.Check(true);
			// This folder is never created, so the update manager can't be started.
			this.Client.PathToUpdateManager = Path.Combine(this.TempFolder, "missing");
			Assert.False(this.Client.PerformUpdates(updateList));
		}

		[Fact]
		public void PerformUpdates_DoesNotCountSkippedItems()
		{
			this.Client.RegisterForProductUpdates("Synapse");
			var updateList = this.Check(true);
			// With every action set to None there is nothing to perform, and none of the items may
			// count as required.
			updateList.ForEach(p => p.action = UpdaterWorkAction.None);

			Assert.False(this.Client.PerformUpdates(updateList));

			Assert.Equal(0, UpdaterWorkList.Current.UpdatesRequired);
		}
	}
}
