/*
 * Exercises the line-based TCP protocol of the program the shared fixture runs. Each test opens
 * Client connections that read the welcome line, log in by challenge and then send commands.
 * Levels and scene and zone activations are checked on the simulated controller through
 * Running.Device. Growl and Bonjour text is checked through captured standard output. Preferences
 * a test changes are mostly put back in finally blocks, since the next test sees the same program.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ControlThink.ZWave.Devices.Specific;
using Solbelia.ZWaveCommander;
using Xunit;

namespace ZWaveCommander.Tests
{
	/// <summary>
	/// Shares the one Running fixture, and with it the program and the network file, with the other
	/// program tests.
	/// </summary>
	[Collection("program")]
	public class TcpTests
	{
		[Fact]
		public void LoginTakesTheHashOfChallengeAndPassword()
		{
			using (Client client = new Client())
			{
				// Login asks for a challenge and sends the hash of challenge~password; the right
				// password is answered OK with the program version.
				Assert.StartsWith("OK Login~ZWaveCommander version ", client.Login("1234"));
				Assert.Equal("APP VERSION " + Preferences.Version(), client.Send("ZWAVE_APP_VERSION", "APP")[0]);
				Assert.Equal("VERSION ControlThink.ZWave 1.0.0.0", client.Send("ZWAVE_VERSION", "VERSION")[0]);
			}
			using (Client client = new Client())
			{
				// A wrong password is refused and the server closes the connection, which Closed
				// waits for.
				Assert.Equal("ERROR Incorrect login credentials!", client.Login("4321"));
				Assert.True(client.Closed());
			}
			using (Client client = new Client())
			{
				// Any command sent before login is refused and also ends the connection.
				Assert.Equal("ERROR Failed ZWAVE_LIST because you did not login!", client.Send("ZWAVE_LIST", "ERROR")[0]);
				Assert.True(client.Closed());
			}
		}

		[Fact]
		public void ListsShowDisplayedDevicesScenesAndZones()
		{
			using (Client client = new Client())
			{
				client.Login("1234");
				NotificationIcon.preferences.ZwaveDeviceProperties[5].Display = false;
				try
				{
					List<string> list = client.Send("ZWAVE_LIST", "END");
					// The regex drops the level, which earlier tests change. In "~4~70~G" the
					// "~4~" is kept because a digit follows it, and "~70~G" becomes "~G", leaving
					// devicelevel~Hall~4~GeneralThermostatV2. Basement is hidden, and the
					// controller does not appear.
					Assert.Equal(new[] { "devicelevel~Hall~4~GeneralThermostatV2", "devicelevel~Lamp~3~ZWaveDevice",
						"devicelevel~Porch~2~ZWaveDevice", "END OF LIST" }, list.ConvertAll(l => Regex.Replace(l, "~[0-9]+~([A-Z])", "~$1")));
				}
				finally
				{
					NotificationIcon.preferences.ZwaveDeviceProperties[5].Display = true;
				}
				List<string> scenes = client.Send("ZWAVE_SCENE_LIST", "END");
				// Five scenes numbered with three digits, then the closing line at index 5.
				Assert.Equal(new[] { "!Scene 001,1", "!Scene 005,5", "END OF SCENE LIST" }, new[] { scenes[0], scenes[4], scenes[5] });
				List<string> zones = client.Send("ZWAVE_ZONE_LIST", "END");
				Assert.Equal(new[] { "&Zone 01,1", "&Zone 05,5", "END OF ZONE LIST" }, new[] { zones[0], zones[4], zones[5] });
				List<string> all = client.Send("ZWAVE_LIST_ALL", "END");
				// The combined list holds 4 devices, 5 scenes, 5 zones and one closing line, which
				// makes 15 lines with the end at index 14.
				Assert.Equal(4 + 5 + 5 + 1, all.Count);
				Assert.Equal("END OF ALL LISTS", all[14]);
			}
		}

		[Fact]
		public void DeviceLevelIsBroadcastToEveryClient()
		{
			using (Client client = new Client())
			using (Client other = new Client())
			{
				client.Login("1234");
				string output = Running.Output(() =>
					Assert.Equal(new List<string> { "DEVICEUPDATELEVEL~Porch~2~255~ZWaveDevice", "END OF UPDATE", "OK Device 2 set to level [180" },
						client.Send("ZWAVE_DEVICE_LEVEL~2~180", "OK")));
				Assert.Equal(255, Running.Device(2).Level);
				Assert.Contains("ZWaveOn: A Z-Wave device has been turned ON on Porch", output);
				// The second client never logged in, yet it still receives the same update lines.
				List<string> broadcast = other.ReadUntil("OK Device");
				Assert.Equal(new[] { "DEVICEUPDATELEVEL~Porch~2~255~ZWaveDevice", "END OF UPDATE", "OK Device 2 set to level [180" },
					broadcast.GetRange(broadcast.Count - 3, 3));

				// With Growl notification off for node 2, switching the porch off prints no Growl
				// line.
				NotificationIcon.preferences.ZwaveDeviceProperties[2].GrowlNotification = false;
				output = Running.Output(() => client.Send("ZWAVE_DEVICE_LEVEL~2~0", "OK"));
				NotificationIcon.preferences.ZwaveDeviceProperties[2].GrowlNotification = true;
				Assert.Equal(0, Running.Device(2).Level);
				Assert.DoesNotContain("Growl", output);
			}
		}

		[Fact]
		public void QuickContactClosureSwitchesOnThenOff()
		{
			ZwaveDeviceProperties lamp = NotificationIcon.preferences.ZwaveDeviceProperties[3];
			lamp.QuickContactClosure = true;
			try
			{
				using (Client client = new Client())
				{
					client.Login("1234");
					// With quick contact closure, the first update already shows level 0 for the
					// 50 asked for, because the lamp was switched on and back off.
					Assert.Equal("DEVICEUPDATELEVEL~Lamp~3~0~ZWaveDevice", client.Send("ZWAVE_DEVICE_LEVEL~3~50", "DEVICEUPDATELEVEL")[0]);
				}
			}
			finally
			{
				lamp.QuickContactClosure = false;
			}
		}

		[Fact]
		public void SceneActivatesEveryDeviceThatHoldsIt()
		{
			using (Client client = new Client())
			{
				client.Login("1234");
				Running.Device(4).Level = 12;
				// Scene 7 holds node 2 at 255 and node 3 at 30 in the network file; node 4 is not
				// in it and keeps the 12 set just before.
				string output = Running.Output(() => client.Send("ZWAVE_SCENE~7", "OK Scene 7"));
				Assert.Equal(255, Running.Device(2).Level);
				Assert.Equal(30, Running.Device(3).Level);
				Assert.Equal(12, Running.Device(4).Level);
				// Scene numbers are printed with three digits.
				Assert.Contains("Scene 007 has just been activated.", output);
			}
		}

		[Fact]
		public void ZoneSetsTheDevicesInIt()
		{
			// Puts node 3 in zone 2; node 2 stays outside the zone, so its level of 0 must not
			// change.
			NotificationIcon.preferences.ZwaveDeviceProperties[3].ZoneId = 2;
			try
			{
				using (Client client = new Client())
				{
					client.Login("1234");
					Running.Device(2).Level = 0;
					string output = Running.Output(() => client.Send("ZWAVE_ZONE~2~120", "OK Zone 2"));
					// The lamp goes to 255 although 120 was asked for, and the zone number is
					// printed with two digits.
					Assert.Equal(255, Running.Device(3).Level);
					Assert.Equal(0, Running.Device(2).Level);
					Assert.Contains("Zone 02 has just been activated.", output);
				}
			}
			finally
			{
				NotificationIcon.preferences.ZwaveDeviceProperties[3].ZoneId = 0;
			}
		}

		[Fact]
		public void ThermostatModesAndFanToggle()
		{
			NotificationIcon.preferences.UseFahrenheit = true;
			using (Client client = new Client())
			{
				client.Login("1234");
				// Mode 2 is Heat; the reply shows the hall's temperature of 70 in Fahrenheit with
				// an idle state.
				Assert.Equal("OK Containment Temp[70fIdle FanState: Idle", client.Send("ZWAVE_THERMOSTAT_MODE~4~2", "OK")[0]);
				Assert.Equal(ThermostatMode.Heat, ((GeneralThermostatV2)Running.Device(4)).ThermostatMode);
				// Mode 4 toggles the fan: the first call starts it, and the second stops it and
				// leaves the fan mode AutoLow.
				Assert.Equal("OK Containment Temp[70fIdle FanState: Running", client.Send("ZWAVE_THERMOSTAT_MODE~4~4", "OK")[0]);
				Assert.Equal("OK Containment Temp[70fIdle FanState: Idle", client.Send("ZWAVE_THERMOSTAT_MODE~4~4", "OK")[0]);
				Assert.Equal(ThermostatFanMode.AutoLow, ((GeneralThermostatV2)Running.Device(4)).ThermostatFanMode);
				NotificationIcon.preferences.UseFahrenheit = false;
				// In Celsius the basement's 66 degrees show as (66 - 32) * 5 / 9, rounded to 18.9.
				Assert.Equal("OK Containment Temp[18.9cIdle FanState: Running", client.Send("ZWAVE_THERMOSTAT_MODE~5~4", "OK")[0]);
				// Node 9 is not in the network file, and the reply is OK ERROR.
				Assert.Equal("OK ERROR", client.Send("ZWAVE_THERMOSTAT_MODE~9~1", "OK")[0]);
			}
		}

		[Fact]
		public void ThermostatSetpointIsSetAndHeats()
		{
			NotificationIcon.preferences.UseFahrenheit = true;
			using (Client client = new Client())
			{
				client.Login("1234");
				// Setpoint type 2 is heating; the 72 is taken as Fahrenheit and reads back as 72.
				Assert.Equal("OK Containment Temp [70f] Heat SP set to [72", client.Send("ZWAVE_THERMOSTAT_TEMPERATURE~4~2~72", "OK")[0]);
				GeneralThermostatV2 hall = (GeneralThermostatV2)Running.Device(4);
				Assert.Equal(72, hall.ThermostatSetpoints[ThermostatSetpointType.Heating].Temperature.ToFahrenheit());
				// With the heating setpoint above the 70-degree room, the thermostat now reports
				// Heating.
				Assert.StartsWith("OK Containment Temp[70fHeating", client.Send("ZWAVE_THERMOSTAT_MODE~4~2", "OK")[0]);
				NotificationIcon.preferences.UseFahrenheit = false;
				// Setpoint type 3 is cooling; the 17 is taken as Celsius and reads back as 17 * 9
				// / 5 + 32 = 62.6 Fahrenheit.
				Assert.Equal("OK Containment Temp [18.9c] Cool SP set to [17", client.Send("ZWAVE_THERMOSTAT_TEMPERATURE~5~3~17", "OK")[0]);
				Assert.Equal(62.6m, ((GeneralThermostat)Running.Device(5)).ThermostatSetpoints[ThermostatSetpointType.Cooling].Temperature.ToFahrenheit());
			}
		}

		[Fact]
		public void ClientThatResetsIsDroppedAndANewClientStillLogsIn()
		{
			Client gone = new Client();
			gone.Login("1234");
			// Resets the connection rather than closing it; the one-second wait gives the server
			// time to notice before the next client connects.
			gone.Reset();
			Thread.Sleep(1000);
			using (Client client = new Client())
			{
				Assert.StartsWith("OK Login", client.Login("1234"));
				// A full list still arrives, so the server kept serving after it dropped the reset
				// client.
				Assert.Equal("END OF LIST", client.Send("ZWAVE_LIST", "END").Last());
			}
		}

		[Fact]
		public void AClientInItsGoodbyeDoesNotDropTheNextSender()
		{
			using (Client client = new Client())
			{
				client.Login("1234");
				Client quitting = new Client();
				// QUIT needs no login and is answered with a goodbye.
				Assert.Equal("ERROR Good bye!", quitting.Send("QUIT", "ERROR")[0]);
				// Closes at once, without waiting for the server to drop the connection.
				quitting.Leave();
				// Two level changes in a row must both be answered OK after the quitting client
				// has left.
				Assert.Equal("OK Device 3 set to level [21", client.Send("ZWAVE_DEVICE_LEVEL~3~21", "OK").Last());
				Assert.Equal("OK Device 3 set to level [22", client.Send("ZWAVE_DEVICE_LEVEL~3~22", "OK").Last());
			}
		}

		[Fact]
		public void QuitAndUnknownCommandsCloseTheConnection()
		{
			using (Client client = new Client())
			{
				Assert.Equal("ERROR Good bye!", client.Send("QUIT", "ERROR")[0]);
				Assert.True(client.Closed());
			}
			using (Client client = new Client())
			{
				client.Login("1234");
				// An unknown command, even after login, is answered with an error, and then the
				// connection is closed.
				Assert.StartsWith("ERROR Unknown Command: HELLO", client.Send("HELLO", "ERROR")[0]);
				Assert.True(client.Closed());
			}
		}
	}
}
