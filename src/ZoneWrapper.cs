/*
 * Holds a zone's id, name and display flag behind plain get/set properties, which XmlSerializer
 * uses to store and reload the zone list. It can also render itself as a comma-separated text
 * message prefixed with "&".
 */
using System;
using System.Reflection;
using log4net;

namespace Solbelia.ZWaveCommander
{
	/// <summary>
	/// Wrapper class is just a way to hold a zone id and its name.
	/// </summary>
	public class ZoneWrapper
	{
		#region Fields

		private static readonly ILog LOG = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
		private byte zoneId;
		private string zoneName;
		private bool display;

		#endregion

		#region Properties

		public byte ZoneId
		{
			get { return zoneId; }
			set { zoneId = value; }
		}

		public string ZoneName
		{
			get { return zoneName; }
			set { zoneName = value; }
		}

		public bool Display
		{
			get { return display; }
			set { display = value; }
		}

		#endregion

		#region Public Constructors
		public ZoneWrapper() 
		{
			zoneId = 0;
			zoneName = null;
			display = false;
		}
		#endregion

		public override string ToString()
		{
			// For example, id 1 named "Zone 01" gives "1 - Zone 01".
			return Convert.ToString(ZoneId) + " - " + ZoneName;
		}

		public string ToSocketString()
		{
			// For example, name "Zone 01" with id 1 gives "&Zone 01,1". A null name gives "&,1".
			string msg = "&" + (ZoneName) + "," + Convert.ToString(ZoneId);
			LOG.Debug(msg);
			return msg;
		}
	}
}
