/*
 * Drives the configuration window as a user would, finding controls by the label text, tab name
 * and button name the form assigns, against the running program shared through the "program"
 * collection. One test edits settings, a device and a scene, saves, and reads them back from a
 * fresh Preferences.Initialize. The other switches a chosen device on and off and then cancels,
 * checking that no settings file appears.
 */
using System.Linq;
using System.Windows.Forms;
using Solbelia.ZWaveCommander;
using Xunit;

namespace ZWaveCommander.Tests
{
	[Collection("program")]
	public class FormConfigureTests
	{
		private readonly Running running;

		public FormConfigureTests(Running running)
		{
			this.running = running;
		}

		private static T Field<T>(Form form, string label) where T : Control
		{
			// Find returns the Settings page, its first control is the table panel, and the
			// control after the matching label is that setting's field.
			Control.ControlCollection settings = form.Controls.Find("Settings", true)[0].Controls[0].Controls;
			return (T)settings[settings.IndexOf(settings.Cast<Control>().First(c => c.Text == label)) + 1];
		}

		private static DataGridView Grid(Form form, string tab)
		{
			return (DataGridView)form.Controls.Find(tab, true)[0].Controls[0];
		}

		private static void Click(Form form, string button)
		{
			((Button)form.Controls.Find(button, true)[0]).PerformClick();
			// Lets queued window messages run, such as the close that Save or Cancel starts,
			// before the asserts.
			Application.DoEvents();
		}

		[Fact]
		public void SaveStoresSettingsDevicesAndScenes()
		{
			// The program's devices are shared with the other tests, so the old name is restored
			// in the finally block.
			string porch = running.Icon.devices.Find(d => d.Properties.NodeId == 2).Name;
			using (FormConfigure form = new FormConfigure(running.Icon, NotificationIcon.ZWaveVersion()))
			{
				form.Show();
				Assert.Contains("ZWaveCommander version 1.0.0.0", form.Controls.OfType<Label>().First().Text);
				Field<NumericUpDown>(form, "Poll interval (minutes)").Value = 15;
				Field<ComboBox>(form, "COM port").Text = "/dev/ttyUSB0";
				DataGridViewRow device = Grid(form, "Devices").Rows.Cast<DataGridViewRow>().First(r => (byte)r.Cells[0].Value == 2);
				device.Cells[1].Value = "Garden";
				// The text must begin with the zone id, which OnSave parses back to 4.
				device.Cells[2].Value = "4 - Zone 04";
				Grid(form, "Scenes").Rows[1].Cells[1].Value = "Dinner";
				Click(form, "Save");
				Assert.True(form.IsDisposed);
			}
			try
			{
				Preferences read = Preferences.Initialize();
				Assert.Equal(15, read.PollIntervalInMinutes);
				Assert.Equal("/dev/ttyUSB0", read.ComPort);
				Assert.Equal("Garden", read.ZwaveDeviceProperties[2].FriendlyName);
				Assert.Equal(4, read.ZwaveDeviceProperties[2].ZoneId);
				Assert.Equal("Dinner", read.Scenes[1].SceneName);
				Assert.Equal("Garden", Running.Device(2).Name);
			}
			finally
			{
				running.Icon.devices.Find(d => d.Properties.NodeId == 2).Name = porch;
				NotificationIcon.preferences.ZwaveDeviceProperties[2].ZoneId = 0;
			}
		}

		[Fact]
		public void OnAndOffSwitchTheChosenDeviceAndCancelStoresNothing()
		{
			// Removing the file first lets the final assert show that Cancel wrote nothing.
			System.IO.File.Delete(Running.Settings);
			using (FormConfigure form = new FormConfigure(running.Icon, NotificationIcon.ZWaveVersion()))
			{
				form.Show();
				DataGridView grid = Grid(form, "Devices");
				((TabControl)grid.Parent.Parent).SelectedTab = (TabPage)grid.Parent;
				grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => (byte)r.Cells[0].Value == 3).Cells[0];
				// Starting from 0 means that 255 can only come from the On click.
				Running.Device(3).Level = 0;
				Click(form, "On");
				Assert.Equal(255, Running.Device(3).Level);
				Click(form, "Off");
				Assert.Equal(0, Running.Device(3).Level);
				Click(form, "Cancel");
			}
			Assert.False(System.IO.File.Exists(Running.Settings));
		}
	}
}
