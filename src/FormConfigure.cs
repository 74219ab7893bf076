/*
 * Builds a tabbed window from the shared Preferences object and the icon's device list, and writes
 * edits back only when Save is clicked. The constructor fills a two-column settings panel through
 * AddNumber and AddRow, then three grids whose rows keep in Tag the wrapper object they show.
 * OnSave reads the controls, and the grid cells by column index, back into those objects, calls
 * Store and closes. The On and Off buttons act on the selected device at once through the
 * NotificationIcon, with no Save needed.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace Solbelia.ZWaveCommander
{
	/// <summary>
	/// The configuration window: the settings, the devices' properties, the scenes and the zones.
	/// Nothing is changed until Save.
	/// </summary>
	public class FormConfigure : Form
	{
		private readonly NotificationIcon notificationIcon;
		/// <summary>
		/// This is the shared instance itself, so OnSave edits the object the rest of the program
		/// reads.
		/// </summary>
		private readonly Preferences preferences = NotificationIcon.preferences;
		/// <summary>
		/// Filled in pairs by AddRow, a label and then its control, so each setting's control
		/// directly follows its label in the panel's control list.
		/// </summary>
		private readonly TableLayoutPanel settings = new TableLayoutPanel();
		private readonly NumericUpDown tcpPort;
		private readonly NumericUpDown httpPort;
		private readonly NumericUpDown tcpMaxConnections;
		private readonly NumericUpDown pollInterval;
		private readonly NumericUpDown quickContactClosure;
		private readonly TextBox password = new TextBox();
		private readonly ComboBox comPort = new ComboBox();
		private readonly NumericUpDown latitude;
		private readonly NumericUpDown longitude;
		private readonly CheckBox useFahrenheit = new CheckBox();
		private readonly DataGridView devicesGrid;
		private readonly DataGridView scenesGrid;
		private readonly DataGridView zonesGrid;

		public FormConfigure(NotificationIcon notificationIcon, string zwaveVersion)
		{
			this.notificationIcon = notificationIcon;
			Text = Application.ProductName + " Configuration";
			Width = 720;
			Height = 520;

			settings.ColumnCount = 2;
			settings.Dock = DockStyle.Fill;
			settings.AutoScroll = true;
			// With 0 decimals AddNumber sets a minimum of 0, so the ports run from 0 to 65535.
			tcpPort = AddNumber("TCP port", preferences.TcpPort, 65535, 0);
			httpPort = AddNumber("HTTP port", preferences.HttpPort, 65535, 0);
			tcpMaxConnections = AddNumber("TCP max connections", preferences.TcpMaxConnections, int.MaxValue, 0);
			pollInterval = AddNumber("Poll interval (minutes)", preferences.PollIntervalInMinutes, int.MaxValue, 0);
			quickContactClosure = AddNumber("Quick contact closure (ms)", preferences.QuickContactClosureInMilliseconds, int.MaxValue, 0);
			password.Text = preferences.Password;
			AddRow("Password", password);
			// The list holds the default entry and then the system's port names. The combo box
			// stays editable, so a stored or typed port that is not in the list is kept and saved
			// as its text.
			comPort.Items.Add(Preferences.DEFAULT_COM_PORT);
			comPort.Items.AddRange(SerialPort.GetPortNames());
			comPort.Text = preferences.ComPort;
			AddRow("COM port", comPort);
			// With 4 decimals the range is symmetric: latitude runs from -90 to 90 in steps of
			// 0.0001. A stored value such as 39.9207 is shown as it is.
			latitude = AddNumber("Latitude (north +)", preferences.Latitude, 90, 4);
			longitude = AddNumber("Longitude (west +)", preferences.Longitude, 180, 4);
			useFahrenheit.Checked = preferences.UseFahrenheit;
			AddRow("Use Fahrenheit", useFahrenheit);

			// The items are the zones' display texts. OnSave turns a chosen text back into an id
			// by reading the number before its first space.
			DataGridViewComboBoxColumn zone = new DataGridViewComboBoxColumn();
			zone.HeaderText = "Zone";
			foreach (ZoneWrapper z in preferences.Zones)
			{
				zone.Items.Add(z.ToString());
			}
			// Column order is Node, Name, Zone, Sunset, Display, Growl, Quick contact closure.
			// OnSave reads cells 1 to 6 by these positions, so a reordered column must be matched
			// there.
			devicesGrid = Grid(Column(new DataGridViewTextBoxColumn(), "Node", true), Column(new DataGridViewTextBoxColumn(), "Name", false),
				zone, Column(new DataGridViewCheckBoxColumn(), "Sunset", false), Column(new DataGridViewCheckBoxColumn(), "Display", false),
				Column(new DataGridViewCheckBoxColumn(), "Growl", false), Column(new DataGridViewCheckBoxColumn(), "Quick contact closure", false));
			foreach (ZWaveDeviceWrapper d in notificationIcon.devices)
			{
				ZwaveDeviceProperties p = d.Properties;
				// Rows.Add returns the new row's index. The wrapper is kept in Tag so that OnSave
				// and the On and Off handlers reach the device without searching by node id.
				devicesGrid.Rows[devicesGrid.Rows.Add(p.NodeId, d.Name, ZoneText(p.ZoneId), p.Sunset, p.Display, p.GrowlNotification, p.QuickContactClosure)].Tag = d;
			}
			scenesGrid = Grid(Column(new DataGridViewTextBoxColumn(), "Scene", true), Column(new DataGridViewTextBoxColumn(), "Name", false),
				Column(new DataGridViewCheckBoxColumn(), "Display", false));
			foreach (SceneWrapper s in preferences.Scenes)
			{
				scenesGrid.Rows[scenesGrid.Rows.Add(s.SceneId, s.SceneName, s.Display)].Tag = s;
			}
			zonesGrid = Grid(Column(new DataGridViewTextBoxColumn(), "Zone", true), Column(new DataGridViewTextBoxColumn(), "Name", false),
				Column(new DataGridViewCheckBoxColumn(), "Display", false));
			foreach (ZoneWrapper z in preferences.Zones)
			{
				zonesGrid.Rows[zonesGrid.Rows.Add(z.ZoneId, z.ZoneName, z.Display)].Tag = z;
			}

			TabControl tabs = new TabControl();
			tabs.Dock = DockStyle.Fill;
			AddTab(tabs, "Settings", settings);
			AddTab(tabs, "Devices", devicesGrid, Buttons(DockStyle.Bottom, Button("On", OnDeviceOn), Button("Off", OnDeviceOff)));
			AddTab(tabs, "Scenes", scenesGrid);
			AddTab(tabs, "Zones", zonesGrid);

			Label version = new Label();
			version.Dock = DockStyle.Top;
			version.Text = Preferences.Version() + "    " + zwaveVersion + "    " + Preferences.LocalIpAddress;
			// Docking is laid out from the last added control to the first. The bottom button
			// panel and the top label take their space first, and the tabs, added first, fill what
			// is left.
			Controls.Add(tabs);
			Controls.Add(version);
			Controls.Add(Buttons(DockStyle.Bottom, Button("Cancel", delegate { Close(); }), Button("Save", OnSave)));
		}

		/// <summary>
		/// The zone as the zone column lists it; a zone the list lacks shows as its id alone.
		/// </summary>
		private string ZoneText(byte zoneId)
		{
			// When no zone has this id, the id alone is shown; for example, zone 7 shows as "7".
			ZoneWrapper zone = preferences.Zones.Find(z => z.ZoneId == zoneId);
			return zone == null ? Convert.ToString(zoneId) : zone.ToString();
		}

		/// <summary>
		/// A value outside the range makes the Value assignment throw, so stored settings must fit
		/// the limits passed here.
		/// </summary>
		private NumericUpDown AddNumber(string label, double value, decimal maximum, int decimals)
		{
			NumericUpDown number = new NumericUpDown();
			number.DecimalPlaces = decimals;
			number.Minimum = decimals == 0 ? 0 : -maximum;
			number.Maximum = maximum;
			number.Value = (decimal)value;
			AddRow(label, number);
			return number;
		}

		private void AddRow(string label, Control control)
		{
			Label text = new Label();
			text.Text = label;
			text.AutoSize = true;
			// Every settings control gets the same width of 240.
			control.Width = 240;
			settings.Controls.Add(text);
			settings.Controls.Add(control);
		}

		private static DataGridViewColumn Column(DataGridViewColumn column, string header, bool readOnly)
		{
			column.HeaderText = header;
			column.ReadOnly = readOnly;
			return column;
		}

		private static DataGridView Grid(params DataGridViewColumn[] columns)
		{
			DataGridView grid = new DataGridView();
			grid.Dock = DockStyle.Fill;
			// Rows can't be added or removed by the user, so every row keeps the Tag the
			// constructor set, which OnSave and the button handlers cast.
			grid.AllowUserToAddRows = false;
			grid.AllowUserToDeleteRows = false;
			grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
			grid.Columns.AddRange(columns);
			return grid;
		}

		private static Button Button(string text, EventHandler click)
		{
			Button button = new Button();
			button.Text = text;
			// The name is the caption, so a button can be found with Controls.Find by its text.
			button.Name = text;
			button.Click += click;
			return button;
		}

		private static FlowLayoutPanel Buttons(DockStyle dock, params Control[] buttons)
		{
			FlowLayoutPanel panel = new FlowLayoutPanel();
			panel.Dock = dock;
			panel.Height = 36;
			// Right-to-left flow puts the first button passed at the right: Cancel sits right of
			// Save, and On right of Off.
			panel.FlowDirection = FlowDirection.RightToLeft;
			panel.Controls.AddRange(buttons);
			return panel;
		}

		private static void AddTab(TabControl tabs, string text, params Control[] controls)
		{
			TabPage page = new TabPage(text);
			// The page's name is its title, so Controls.Find("Devices") returns this page, whose
			// first control is the grid or panel passed in.
			page.Name = text;
			page.Controls.AddRange(controls);
			tabs.TabPages.Add(page);
		}

		private void OnDeviceOn(object sender, EventArgs e)
		{
			// CurrentRow is null when no row is current, and then the click does nothing.
			if (devicesGrid.CurrentRow != null)
			{
				notificationIcon.ZWaveDeviceOn(((ZWaveDeviceWrapper)devicesGrid.CurrentRow.Tag).Properties.NodeId);
			}
		}

		private void OnDeviceOff(object sender, EventArgs e)
		{
			if (devicesGrid.CurrentRow != null)
			{
				notificationIcon.ZWaveDeviceOff(((ZWaveDeviceWrapper)devicesGrid.CurrentRow.Tag).Properties.NodeId);
			}
		}

		private void OnSave(object sender, EventArgs e)
		{
			// Takes the cell still being edited, as a grid keeps it apart until it loses focus.
			devicesGrid.EndEdit();
			scenesGrid.EndEdit();
			zonesGrid.EndEdit();
			// The casts drop no fraction, because these fields have 0 decimal places and maxima
			// that fit in an int.
			preferences.TcpPort = (int)tcpPort.Value;
			preferences.HttpPort = (int)httpPort.Value;
			preferences.TcpMaxConnections = (int)tcpMaxConnections.Value;
			preferences.PollIntervalInMinutes = (int)pollInterval.Value;
			preferences.QuickContactClosureInMilliseconds = (int)quickContactClosure.Value;
			preferences.Password = password.Text;
			preferences.ComPort = comPort.Text;
			preferences.Latitude = (double)latitude.Value;
			preferences.Longitude = (double)longitude.Value;
			preferences.UseFahrenheit = useFahrenheit.Checked;

			foreach (DataGridViewRow row in devicesGrid.Rows)
			{
				ZWaveDeviceWrapper d = (ZWaveDeviceWrapper)row.Tag;
				// A cleared cell converts to an empty string rather than null. The name is only
				// assigned when it differs, so an unchanged name is never set again.
				string name = Convert.ToString(row.Cells[1].Value);
				if (name != d.Name)
				{
					d.Name = name;
				}
				// "3 - Zone 03" is zone 3.
				d.Properties.ZoneId = Convert.ToByte(Convert.ToString(row.Cells[2].Value).Split(' ')[0]);
				// The check cells hold the bools the constructor put in, and edits keep them
				// bools, so these casts rely on no cell being emptied.
				d.Properties.Sunset = (bool)row.Cells[3].Value;
				d.Properties.Display = (bool)row.Cells[4].Value;
				d.Properties.GrowlNotification = (bool)row.Cells[5].Value;
				d.Properties.QuickContactClosure = (bool)row.Cells[6].Value;
			}
			foreach (DataGridViewRow row in scenesGrid.Rows)
			{
				((SceneWrapper)row.Tag).SceneName = Convert.ToString(row.Cells[1].Value);
				((SceneWrapper)row.Tag).Display = (bool)row.Cells[2].Value;
			}
			foreach (DataGridViewRow row in zonesGrid.Rows)
			{
				((ZoneWrapper)row.Tag).ZoneName = Convert.ToString(row.Cells[1].Value);
				((ZoneWrapper)row.Tag).Display = (bool)row.Cells[2].Value;
			}
			// Only here do the edited values reach storage. Closing a form opened with Show also
			// disposes it.
			preferences.Store();
			Close();
		}
	}
}
