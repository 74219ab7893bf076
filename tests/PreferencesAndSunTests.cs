/*
 * Checks the default Preferences values, a Store and Initialize round trip and password hashing.
 * It also checks sunrise, sunset and the Julian day from SunCalculator against known values,
 * allowing two minutes either way for the sun times.
 */
using Solbelia.ZWaveCommander;
using Xunit;

namespace ZWaveCommander.Tests
{
	[Collection("program")]
	public class PreferencesTests
	{
		[Fact]
		public void DefaultsAndStoreInitializeRoundTrip()
		{
			// The finally block puts back the shared preferences object, since the program's other
			// tests use it.
			Preferences saved = NotificationIcon.preferences;
			try
			{
				System.IO.File.Delete(Running.Settings);
				Preferences p = Preferences.Initialize();
				Assert.Equal(new object[] { 6004, 8084, 4, 5, 1000, "1234", "<none>", 39.9207, 75.4181 }, new object[] { p.TcpPort, p.HttpPort,
					p.TcpMaxConnections, p.PollIntervalInMinutes, p.QuickContactClosureInMilliseconds, p.Password, p.ComPort, p.Latitude, p.Longitude });
				Assert.Equal(255, p.Scenes.Count);
				Assert.Equal("1 - Scene 001", p.Scenes[0].ToString());
				Assert.Equal(11, p.Zones.Count);
				Assert.Equal("0 - Entire System", p.Zones[0].ToString());
				Assert.Empty(p.ZwaveDeviceProperties);

				p.Password = "secret";
				p.Scenes[254].SceneName = "Movie";
				p.ZwaveDeviceProperties.Add(9, new ZwaveDeviceProperties(9) { ZoneId = 3, Sunset = true, FriendlyName = "Gate" });
				p.Store();
				Preferences read = Preferences.Initialize();
				Assert.Equal("secret", read.Password);
				Assert.Equal("Movie", read.Scenes[254].SceneName);
				Assert.Equal("Gate - 9" + System.Environment.NewLine, read.ZwaveDeviceProperties[9].ToString());
				Assert.True(read.ZwaveDeviceProperties[9].Sunset);
				Assert.Equal(3, read.ZwaveDeviceProperties[9].ZoneId);

				// Without its first scene, the stored list has 254 entries. Read back, index 254
				// holds the default name "Scene 255", not "Movie", which has moved to index 253.
				read.Scenes.RemoveAt(0);
				read.Store();
				Assert.Equal("Scene 255", Preferences.Initialize().Scenes[254].SceneName);
			}
			finally
			{
				NotificationIcon.preferences = saved;
			}
		}

		[Fact]
		public void EncodePasswordIsUpperCaseMd5Hex()
		{
			// This is the well-known MD5 of "abc", written in upper-case hex.
			Assert.Equal("90DAD17FCFF9DC007EECF3757E79146E", Preferences.EncodePassword("abc"));
		}
	}

	public class SunCalculatorTests
	{
		[Theory]
		[InlineData(2024, 6, 21, 51.5074, 0.1278, 3 * 60 + 43, 20 * 60 + 21)]
		[InlineData(2024, 6, 21, -33.8688, -151.2093, -3 * 60, 6 * 60 + 54)]
		public void SunriseAndSunsetMatchTheAlmanac(int year, int month, int day, double latitude, double longitude, double sunrise, double sunset)
		{
			double jd = SunCalculator.calcJD(year, month, day);
			Assert.InRange(SunCalculator.calcSunriseUTC(jd, latitude, longitude), sunrise - 2, sunrise + 2);
			Assert.InRange(SunCalculator.calcSunsetUTC(jd, latitude, longitude), sunset - 2, sunset + 2);
		}

		[Fact]
		public void JulianDayOfKnownDates()
		{
			// Traced for 2000-01-01: January becomes month 13 of 1999, so a=19 and b=-13. Then
			// 2452653 + 428 + 1 - 13 - 1524.5 gives 2451544.5.
			Assert.Equal(2451544.5, SunCalculator.calcJD(2000, 1, 1));
			Assert.Equal(2460482.5, SunCalculator.calcJD(2024, 6, 21));
		}
	}
}
