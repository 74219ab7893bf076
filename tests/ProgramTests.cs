/*
 * Drives the program end to end. One test launches a copy under mono in its own folder and talks
 * to it over HTTP and TCP. The other tests reach into the program that the shared Running fixture
 * started in this process, through its static preferences and controller and, by reflection, its
 * private members. Several tests undo their preference changes in finally blocks, and the exit
 * test restarts the program so later tests find it running again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Solbelia.ZWaveCommander;
using Xunit;

namespace ZWaveCommander.Tests
{
	/// <summary>
	/// Joins the collection whose fixture is one Running instance, so every test here shares that
	/// program and its network file.
	/// </summary>
	[Collection("program")]
	public class ProgramTests
	{
		private readonly Running running;

		public ProgramTests(Running running)
		{
			this.running = running;
		}

		[Fact]
		public void StartsAloneFromItsFolderWithLogAndBonjour()
		{
			// The copy gets a folder of its own under the fixture's temporary folder, which the
			// fixture deletes when disposed.
			string dir = Path.Combine(Running.Dir, "alone");
			Directory.CreateDirectory(dir);
			string exe = typeof(NotificationIcon).Assembly.Location;
			File.Copy(exe, Path.Combine(dir, "ZWaveCommander.exe"));
			File.Copy(exe + ".config", Path.Combine(dir, "ZWaveCommander.exe.config"));
			int tcpPort = Running.FreePort(), httpPort = Running.FreePort();
			// Writes the settings the copy reads at start. Two free ports keep it apart from the
			// in-process program, and the COM port value names no file, since the network file
			// reaches the copy through ZWAVE_PORT.
			File.WriteAllText(Path.Combine(dir, "ZWaveCommander.exe.xml"), "<Preferences><TcpPort>" + tcpPort + "</TcpPort><HttpPort>" + httpPort +
				"</HttpPort><ComPort>com.solbeliaStick.noPlace</ComPort></Preferences>");
			ProcessStartInfo start = new ProcessStartInfo("mono", "ZWaveCommander.exe");
			start.WorkingDirectory = dir;
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.EnvironmentVariables["ZWAVE_PORT"] = Running.Network;
			StringWriter output = new StringWriter();
			using (Process program = Process.Start(start))
			{
				// Output is gathered under a lock because the handler runs on a reader thread
				// while the test goes on.
				program.OutputDataReceived += (sender, e) => { lock (output) output.WriteLine(e.Data); };
				program.BeginOutputReadLine();
				try
				{
					string answer = null;
					// Polls up to 60 times, half a second apart, giving the copy about 30 seconds
					// to start; a WebException means its HTTP server is not listening yet.
					for (int i = 0; i < 60 && answer == null; i++)
					{
						try
						{
							answer = Running.Web("1234").DownloadString("http://127.0.0.1:" + httpPort + "/setJsonLevel?status=poll&outlet=0");
						}
						catch (WebException)
						{
							Thread.Sleep(500);
						}
					}
					// Devices come back sorted by name as name~node~level~type, with the
					// controller on node 1 left out, matching the network file the fixture wrote.
					Assert.Equal("devicelevel~Basement~5~66~GeneralThermostat\ndevicelevel~Hall~4~70~GeneralThermostatV2\n" +
						"devicelevel~Lamp~3~40~ZWaveDevice\ndevicelevel~Porch~2~0~ZWaveDevice\n", answer);
					using (TcpClient tcp = new TcpClient("127.0.0.1", tcpPort))
					{
						Assert.StartsWith("[ Welcome to ZWaveCommander TCP server 1!", new StreamReader(tcp.GetStream()).ReadLine());
					}
				}
				finally
				{
					// Killing the copy in finally means a failed assertion does not leave it
					// running on its ports.
					program.Kill();
					program.WaitForExit();
				}
			}
			// Only the three files put there remain, so the copy created no other file beside
			// itself.
			string[] files = Array.ConvertAll(Directory.GetFiles(dir), Path.GetFileName);
			Array.Sort(files);
			Assert.Equal(new[] { "ZWaveCommander.exe", "ZWaveCommander.exe.config", "ZWaveCommander.exe.xml" }, files);
			string log = output.ToString();
			Assert.Contains("INFO  Solbelia.ZWaveCommander.NotificationIcon - Starting ZWaveCommander.", log);
			Assert.Matches(" _zwavecontrol._tcp. port " + tcpPort + " \\[.*ip_address=.*version=ZWaveCommander version 1.0.0.0", log);
			Assert.Contains(" _http._tcp. port " + httpPort + " [", log);
			Assert.Contains("Published Bonjour Service: domain() type(_http._tcp.)", log);
		}

		[Fact]
		public void HttpSetsLevelsAndAnswersTheDisplayedDevices()
		{
			// Hides node 5, Basement, from the answer; the finally block shows it again for the
			// other tests.
			NotificationIcon.preferences.ZwaveDeviceProperties[5].Display = false;
			try
			{
				string url = "http://127.0.0.1:" + NotificationIcon.preferences.HttpPort;
				Running.Device(3).Level = 0;
				// A client without credentials and one with the wrong password must both get 401,
				// and the lamp's level must stay 0.
				foreach (WebClient stranger in new[] { new WebClient(), Running.Web("4321") })
				{
					WebException refused = Assert.Throws<WebException>(() => stranger.DownloadString(url + "/setJsonLevel?status=level&outlet=3&level=255"));
					Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);
				}
				Assert.Equal(0, Running.Device(3).Level);
				string answer = Running.Web("1234").DownloadString(url + "/setJsonLevel?status=level&outlet=3&level=255");
				Assert.Equal(255, Running.Device(3).Level);
				Assert.Contains("devicelevel~Lamp~3~255~ZWaveDevice\n", answer);
				Assert.DoesNotContain("Basement", answer);
				// Scene 7 in the network file sets node 3 to 30.
				Running.Web("1234").DownloadString(url + "/setJsonLevel?status=onScene&outlet=7");
				Assert.Equal(30, Running.Device(3).Level);
				// Paths other than setJsonLevel are refused with 403, and an unknown status value
				// is refused with 400.
				WebException forbidden = Assert.Throws<WebException>(() => Running.Web("1234").DownloadString(url + "/index.html"));
				Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)forbidden.Response).StatusCode);
				WebException bad = Assert.Throws<WebException>(() => Running.Web("1234").DownloadString(url + "/setJsonLevel?status=dim&outlet=3"));
				Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)bad.Response).StatusCode);
			}
			finally
			{
				NotificationIcon.preferences.ZwaveDeviceProperties[5].Display = true;
			}
		}

		[Fact]
		public void ExitFromTheTrayMenuStoresTheSettingsAndStops()
		{
			// Changed only in memory, so reading it back after the click proves that the exit path
			// saved the settings.
			NotificationIcon.preferences.PollIntervalInMinutes = 9;
			// The tray icon is private, so reflection fetches it from the fixture's program; menu
			// item 1 is Exit.
			NotifyIcon tray = (NotifyIcon)typeof(NotificationIcon).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(running.Icon);
			try
			{
				Assert.Equal("E&xit", tray.ContextMenu.MenuItems[1].Text);
				tray.ContextMenu.MenuItems[1].PerformClick();
				// Initialize reads the settings file again, which here is the fixture's Settings
				// path.
				Assert.Equal(9, Preferences.Initialize().PollIntervalInMinutes);
				Assert.False(NotificationIcon.controller.IsConnected);
				Assert.False(NotificationIcon.AppTimer.Enabled);
				// Connecting must fail once the TCP server has stopped.
				Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", NotificationIcon.preferences.TcpPort));
			}
			finally
			{
				// Start deletes the saved settings and builds a new program on fresh ports, so the
				// stored 9 does not carry over.
				running.Start();
			}
		}

		[Fact]
		public void TimerSwitchesSunsetDevicesAtSunriseAndSunsetAndPolls()
		{
			// Marks node 2 to be switched with the sun and sets a one-minute poll.
			NotificationIcon.preferences.ZwaveDeviceProperties[2].Sunset = true;
			NotificationIcon.preferences.PollIntervalInMinutes = 1;
			string zone = Environment.GetEnvironmentVariable("TZ");
			try
			{
				Running.Device(3).Level = 77;
				Running.Device(2).Level = 255;
				// At sunrise the marked porch is turned off, while node 3, which is not marked,
				// keeps 77.
				Assert.Contains("Sunrise has occurred", AtSunEvent(SunCalculator.calcSunriseUTC));
				Assert.Equal(0, Running.Device(2).Level);
				Assert.Equal(77, Running.Device(3).Level);
				Assert.Contains("Sunset has occurred", AtSunEvent(SunCalculator.calcSunsetUTC));
				Assert.Equal(255, Running.Device(2).Level);
				Assert.Equal(77, Running.Device(3).Level);
				// The program's own device list also holds 77 for node 3.
				Assert.Equal(77, running.Icon.devices.Find(d => d.Properties.NodeId == 3).Level);

				// a zone east of UTC, half an hour off the hour
				Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
				// Clearing the cache makes TimeZoneInfo.Local pick up the new TZ value.
				TimeZoneInfo.ClearCachedData();
				Assert.Contains("Sunrise has occurred", AtSunEvent(SunCalculator.calcSunriseUTC));
				Assert.Equal(0, Running.Device(2).Level);
			}
			finally
			{
				Environment.SetEnvironmentVariable("TZ", zone);
				TimeZoneInfo.ClearCachedData();
				NotificationIcon.preferences.ZwaveDeviceProperties[2].Sunset = false;
			}
		}

		/// <summary>
		/// Runs the timer's job with a latitude and longitude whose sun event falls in this minute.
		/// </summary>
		private string AtSunEvent(Func<double, double, double, double> sunEvent)
		{
			while (true)
			{
				DateTime now = DateTime.Now, utc = DateTime.UtcNow;
				// Minutes since UTC midnight. At 14:37 local in a zone at +5:30 this is 877 - 330
				// = 547, which is 09:07 UTC.
				double target = now.Hour * 60 + now.Minute - TimeZoneInfo.Local.GetUtcOffset(utc).TotalMinutes;
				double jd = SunCalculator.calcJD(utc.Year, utc.Month, utc.Day);
				// Searches latitudes from -65 to 65 in 1-degree steps and longitudes in 0.1-degree
				// steps for a place whose sun event, rounded down, falls in that UTC minute.
				for (double lat = -65; lat <= 65; lat += 1)
				{
					for (double lon = -180; lon <= 180; lon += 0.1)
					{
						if (Math.Floor(sunEvent(jd, lat, lon)) == target)
						{
							NotificationIcon.preferences.Latitude = lat;
							NotificationIcon.preferences.Longitude = lon;
							// Runs the private timer job by reflection and captures what it
							// prints.
							string output = Running.Output(() => Running.Call(running.Icon, "OnTimedEvent", null, null));
							// If the minute has passed meanwhile, the job may have seen another
							// minute, so the search goes on and the outer loop later starts over
							// with the new time.
							if (DateTime.Now.Minute == now.Minute)
							{
								return output;
							}
						}
					}
				}
				// Reached when no place matched or the minute changed; waits a second and then
				// computes the target again.
				Thread.Sleep(1000);
			}
		}
	}
}
