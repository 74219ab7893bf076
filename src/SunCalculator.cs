using System;

namespace Solbelia.ZWaveCommander
{
	/// <summary>
	/// Sunrise and sunset after NOAA's solar calculation: the sun's position from the Julian
	/// century, and the hour angle at which its upper edge, refracted, meets the horizon.
	/// Latitude is north positive, longitude west positive.
	/// </summary>
	public class SunCalculator
	{
		/// <summary>
		/// The Julian day at 0h UTC of the given date.
		/// </summary>
		public static double calcJD(int year, int month, int day)
		{
			if (month <= 2)
			{
				year -= 1;
				month += 12;
			}
			double a = Math.Floor(year / 100.0);
			double b = 2 - a + Math.Floor(a / 4);
			return Math.Floor(365.25 * (year + 4716)) + Math.Floor(30.6001 * (month + 1)) + day + b - 1524.5;
		}

		/// <summary>
		/// Sunrise in minutes after midnight UTC of the Julian day's date.
		/// </summary>
		public static double calcSunriseUTC(double jd, double latitude, double longitude)
		{
			return SunEventUTC(jd, latitude, longitude, -1);
		}

		/// <summary>
		/// Sunset in minutes after midnight UTC of the Julian day's date.
		/// </summary>
		public static double calcSunsetUTC(double jd, double latitude, double longitude)
		{
			return SunEventUTC(jd, latitude, longitude, 1);
		}

		/// <summary>
		/// Computes the event at local noon, then again at the time found, for the sun's motion
		/// in between. Side is -1 for sunrise, 1 for sunset.
		/// </summary>
		private static double SunEventUTC(double jd, double latitude, double longitude, int side)
		{
			double minutes = 720 + 4 * longitude;
			for (int pass = 0; pass < 2; pass++)
			{
				double t = (jd + minutes / 1440 - 2451545.0) / 36525;
				double declination;
				double equationOfTime = EquationOfTime(t, out declination);
				double lat = Radians(latitude);
				double hourAngle = Degrees(Math.Acos(Math.Cos(Radians(90.833)) / (Math.Cos(lat) * Math.Cos(declination))
					- Math.Tan(lat) * Math.Tan(declination)));
				minutes = 720 + 4 * (longitude + side * hourAngle) - equationOfTime;
			}
			return minutes;
		}

		/// <summary>
		/// The equation of time in minutes, and the sun's declination in radians, at Julian
		/// century t.
		/// </summary>
		private static double EquationOfTime(double t, out double declination)
		{
			double meanLongitude = Radians((280.46646 + t * (36000.76983 + 0.0003032 * t)) % 360);
			double meanAnomaly = Radians(357.52911 + t * (35999.05029 - 0.0001537 * t));
			double eccentricity = 0.016708634 - t * (0.000042037 + 0.0000001267 * t);
			double center = Math.Sin(meanAnomaly) * (1.914602 - t * (0.004817 + 0.000014 * t))
				+ Math.Sin(2 * meanAnomaly) * (0.019993 - 0.000101 * t) + Math.Sin(3 * meanAnomaly) * 0.000289;
			double omega = Radians(125.04 - 1934.136 * t);
			double apparentLongitude = Radians(Degrees(meanLongitude) + center - 0.00569 - 0.00478 * Math.Sin(omega));
			double meanObliquity = 23 + (26 + (21.448 - t * (46.815 + t * (0.00059 - t * 0.001813))) / 60) / 60;
			double obliquity = Radians(meanObliquity + 0.00256 * Math.Cos(omega));
			declination = Math.Asin(Math.Sin(obliquity) * Math.Sin(apparentLongitude));

			double y = Math.Pow(Math.Tan(obliquity / 2), 2);
			double e = y * Math.Sin(2 * meanLongitude) - 2 * eccentricity * Math.Sin(meanAnomaly)
				+ 4 * eccentricity * y * Math.Sin(meanAnomaly) * Math.Cos(2 * meanLongitude)
				- 0.5 * y * y * Math.Sin(4 * meanLongitude) - 1.25 * eccentricity * eccentricity * Math.Sin(2 * meanAnomaly);
			return 4 * Degrees(e);
		}

		private static double Radians(double degrees)
		{
			return degrees * Math.PI / 180;
		}

		private static double Degrees(double radians)
		{
			return radians * 180 / Math.PI;
		}
	}
}
