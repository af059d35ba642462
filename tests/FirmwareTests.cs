/*
 * Runs the firmware check and update end to end. A temporary folder, made known to the download
 * server through an environment variable, holds the info file and the images. A PeripheralBms
 * answers as the BMS and, after BTLDR!, as its bootloader. Its Answer and AnswerBytes handlers
 * record each address and page the app sends in the test's lists and switch _bootloader and
 * _updated, so the assertions read what reached the device. The app is driven through its settings
 * view model and dialogs on the main loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using _lorvaVia;
using _lorvaVia.Service;
using Android.App;
using Xunit;

namespace lorvaVia.Tests
{
	/// <summary>
	/// Firmware from the download server stand-in, on a peripheral the test plays as the BMS and
	/// then as its bootloader.
	/// </summary>
	public class FirmwareTests : IDisposable
	{
		const string FirmwareFolder = "downloads/smartbms/firmware/";
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own folder and lists.
		/// </summary>
		readonly string _server = Directory.CreateTempSubdirectory("lorvaVia-server").FullName;
		readonly List<int> _addresses = new List<int>();
		readonly List<byte[]> _pages = new List<byte[]>();
		bool _bootloader;
		bool _updated;

		public FirmwareTests()
		{
			Directory.CreateDirectory(Path.Combine(_server, FirmwareFolder));
			// An environment variable is process-wide; Dispose clears it after each test.
			Environment.SetEnvironmentVariable(DownloadServer.DownloadServer.FolderSetting, _server);
		}

		public void Dispose() => Environment.SetEnvironmentVariable(DownloadServer.DownloadServer.FolderSetting, null);

		void Publish(string name, byte[] content) => File.WriteAllBytes(Path.Combine(_server, FirmwareFolder, name), content);

		/// <summary>
		/// Release 3.4.0 and candidate 3.5.0, with URLs ending in the folder and file names that
		/// Publish writes to.
		/// </summary>
		void PublishInfo() => Publish("firmwareInfo.xml", System.Text.Encoding.UTF8.GetBytes(
			"<SmartBMS><firmwareVersion>3.4.0</firmwareVersion><firmwareURL>https://vendor.example/" + FirmwareFolder + "SmartBMS_3.4.0.bin</firmwareURL>" +
			"<releaseCandidate><firmwareVersion>3.5.0</firmwareVersion><firmwareURL>https://vendor.example/" + FirmwareFolder + "SmartBMS_3.5.0.bin</firmwareURL></releaseCandidate></SmartBMS>"));

		static ushort Crc(byte[] data)
		{
			ushort crc = 0xFFFF;
			foreach (var b in data)
				for (int bit = 7; bit >= 0; bit--)
				{
					// True when the CRC's top bit and the current data bit differ; only then is
					// the polynomial applied after the shift.
					bool xor = ((crc >> 15) ^ (b >> bit)) % 2 == 1;
					crc = (ushort)(crc << 1);
					if (xor)
						crc ^= 0x1021;
				}
			return crc;
		}

		/// <summary>
		/// The BMS (the simulator) that switches to its bootloader on BTLDR! and reports 3.4.0
		/// once rebooted; the bootloader acknowledges the probe, the addresses, each page with its
		/// CRC (a wrong one when asked) and the reboot.
		/// </summary>
		PeripheralBms Bms(int serial, bool wrongCrc = false, bool refuseBootloader = false) => new PeripheralBms(BluetoothTests.RaytacCompany, serial)
		{
			Answer = command =>
			{
				if (command.StartsWith("BTLDR!"))
				{
					// Set only when the switch is accepted; otherwise AnswerBytes keeps returning
					// null for the binary writes.
					_bootloader = !refuseBootloader;
					return command + (refuseBootloader ? "NA\r" : "OK\r");
				}
				// The version is only answered after the reboot, so the app reads 3.4.0 once the
				// update has gone through.
				if (!_updated || !command.Contains("V@"))
					return null;
				var version = "3400_03_05_03_2BC";
				// The reply is the command echoed, then the version line followed by its two-digit
				// hex checksum.
				return command + "\r" + version + "_" + DataService.GetChecksum(version).ToString("X2") + "\r";
			},
			AnswerBytes = data =>
			{
				if (!_bootloader)
					return null;
				switch ((char)data[0])
				{
					case 'A':
						// The address is bytes 1 and 2, high byte first; 6 acknowledges it.
						_addresses.Add((data[1] << 8) | data[2]);
						return new byte[] { 6 };
					case 'W':
						// The page is everything after the first four bytes, without the last
						// byte.
						var page = data.Skip(4).Take(data.Length - 5).ToArray();
						_pages.Add(page);
						// The CRC goes back high byte first, then 6. wrongCrc flips the lowest
						// bit, so no page ever matches.
						var crc = (ushort)(Crc(page) ^ (wrongCrc ? 1 : 0));
						return new byte[] { (byte)(crc >> 8), (byte)crc, 6 };
					case 'X':
						_bootloader = false;
						// From here on the version query is answered.
						_updated = true;
						return new byte[] { 6 };
					case '\x05':
						return new byte[] { 6 };
				}
				return new byte[0];
			}
		};

		[Fact]
		public void CheckForUpdateSetsTheReleaseAndTheReleaseCandidate()
		{
			PublishInfo();
			using (var bms = Bms(0x1501))
			{
				AppHost.StartAndConnect(bms);
				var model = App.AppViewModel.BMS;

				// Waits for the background check to fill both files from the published info.
				Assert.True(Wait.Until(() => model.ReleaseFirmwareFile.FirmwareVersion == new Version(3, 4, 0)));
				Assert.Equal(new Version(3, 5, 0), model.ReleaseCandidateFirmwareFile.FirmwareVersion);
				Assert.EndsWith("SmartBMS_3.5.0.bin", model.ReleaseCandidateFirmwareFile.Url);
				var settings = App.AppViewModel.SettingsViewModel;
				Assert.Equal("Update available: v3.4.0", settings.FirmwareUpdate.SubTitle);

				MainLoop.Main.Invoke(settings.ExpertMode.OnTapped);
				MainLoop.Main.Invoke(settings.FirmwareUpdateChannel.OnTapped);
				AppHost.WaitForDialog("Firmware update channel").Pick("Latest release candidate");
				AppHost.WaitForDialog("Switch to release candidate").Press(DialogButtonType.Positive);
				Assert.True(Wait.Until(() => settings.FirmwareUpdate.SubTitle == "Update available: v3.5.0"));
			}
		}

		[Fact]
		public void AMissingInfoFileLeavesTheFilesUnset()
		{
			using (var bms = Bms(0x1502))
			{
				AppHost.StartAndConnect(bms);

				// With no info file, no major version above 0 appears within 2 seconds, yet the
				// BMS stays connected.
				Assert.False(Wait.Until(() => App.AppViewModel.BMS.ReleaseFirmwareFile.FirmwareVersion.Major > 0, 2000));
				Assert.True(App.AppViewModel.BMS.Connected);
				Assert.Equal("Unable to check firmware update", App.AppViewModel.SettingsViewModel.FirmwareUpdate.SubTitle);
			}
		}

		static void Update()
		{
			var settings = App.AppViewModel.SettingsViewModel;
			// The update command only becomes visible once an update is known.
			Assert.True(Wait.Until(() => settings.FirmwareUpdate.IsVisibleCommand));
			MainLoop.Main.Invoke(() => settings.FirmwareUpdate.Command.Execute(null));
			AppHost.WaitForDialog("Update firmware").Press(DialogButtonType.Positive);
		}

		[Fact]
		public void UpdateSendsThePagesThroughTheBootloaderAndReadsTheNewVersion()
		{
			PublishInfo();
			// 300 bytes, each i*7 cut to a byte, so a shifted or dropped byte would show.
			var image = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
			Publish("SmartBMS_3.4.0.bin", image);
			using (var bms = Bms(0x1503))
			{
				AppHost.StartAndConnect(bms);

				Update();
				AppHost.WaitForDialog("Successfully updated", 30000).Press(DialogButtonType.Positive);

				// The 300-byte image goes in three pages, at addresses 0, 64 and 128.
				Assert.Equal(new[] { 0, 64, 128 }, _addresses);
				Assert.Equal(image, _pages.SelectMany(page => page).Take(300));
				// Bytes past the image's 300 fill the last page with 0xFF.
				Assert.All(_pages.SelectMany(page => page).Skip(300), b => Assert.Equal(0xFF, b));
				Assert.True(Wait.Until(() => App.AppViewModel.BMS.SettingsRead && App.AppViewModel.BMS.FirmwareVersion == new Version(3, 4, 0), 20000));
				Assert.Equal("Current version: v3.4.0", App.AppViewModel.SettingsViewModel.FirmwareUpdate.Title);
			}
		}

		[Fact]
		public void APageWhoseCrcNeverMatchesFailsAfterTheRetries()
		{
			PublishInfo();
			Publish("SmartBMS_3.4.0.bin", new byte[] { 1, 2, 3 });
			using (var bms = Bms(0x1504, wrongCrc: true))
			{
				AppHost.StartAndConnect(bms);

				Update();
				var failure = AppHost.WaitForDialog("Error updating", 30000);

				Assert.Equal("Failed updating firmware: Failure writing page with correct CRC", failure.Message);
				// Every write of the single page is recorded, so four attempts reach the
				// bootloader before the update gives up.
				Assert.Equal(4, _pages.Count);
			}
		}

		[Fact]
		public void ARefusedBootloaderSwitchRestartsTheData()
		{
			PublishInfo();
			Publish("SmartBMS_3.4.0.bin", new byte[] { 1, 2, 3 });
			using (var bms = Bms(0x1505, refuseBootloader: true))
			{
				AppHost.StartAndConnect(bms);
				// Counts the data starts so far, so a restart after the refusal shows as a higher
				// count.
				var starts = JobTests.DataStarts(bms);

				Update();
				AppHost.WaitForDialog("Error starting update").Press(DialogButtonType.Positive);

				Assert.True(Wait.Until(() => JobTests.DataStarts(bms) > starts && App.AppViewModel.SettingsViewModel.IsEnabled));
				// No page is sent once the switch is refused.
				Assert.Empty(_pages);
			}
		}
	}
}
