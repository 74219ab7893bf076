using System.Reflection;
using log4net;

namespace Solbelia.ZWaveCommander
{
	/// <summary>
	/// Interfaces class to the connected Zwave nodes.
	/// This holds the friendly name for a device and its NODE id
	/// This also holds its Status such as active or inactive.
	/// </summary>
	public class ZwaveDeviceProperties
	{
		#region Fields

		private byte nodeId;

		/// <summary>
		/// Matches ZoneWrapper.ZoneId. The default 0 is the "Entire System" zone that Preferences
		/// creates.
		/// </summary>
		private byte zoneId;
		
		private string friendlyName;
		
		private bool sunset;
		
		private bool display;

		private bool growlNotification;

		private bool quickContactClosure;

		private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		#endregion

		#region Public Constructors

		/// <summary>
		/// XmlSerializer needs this public parameterless constructor. Unlike scenes and zones, a
		/// new device is displayed and has notifications on.
		/// </summary>
		public ZwaveDeviceProperties()
		{
			nodeId = 0;
			zoneId = 0;
			friendlyName = null;
			sunset = false;
			display = true;
			growlNotification = true;
			quickContactClosure = false;
		}

		/// <summary>
		/// Creates new device properties with the given NodeId and others are defaults
		/// </summary>
		/// <param name="nodeId">The NODE id of the device</param>
		public ZwaveDeviceProperties(byte nodeId)
		{
			zoneId = 0;
			friendlyName = null;
			sunset = false;
			display = true;
			growlNotification = true;
			quickContactClosure = false;
			
			this.nodeId = nodeId;
		}
		#endregion
	
		#region Public Properties

		/// <summary>
		/// The NODE id of the Z-Wave device.  This is the only unique
		/// identifier of a Z-Wave device on a network.
		/// </summary>
		public byte NodeId
		{
			get { return nodeId; }
			set { nodeId = value; }
		}

		/// <summary>
		/// Sunset remember enabled
		/// </summary>
		public bool Sunset
		{
			get { return sunset; }
			set { sunset = value; }
		}
	
		/// <summary>
		/// The friendly name of the device.
		/// </summary>
		public string FriendlyName
		{
			get { return friendlyName; }
			set { friendlyName = value; }
		}

		/// <summary>
		/// If the device should be displayed on the client.  
		/// </summary>
		public bool Display
		{
			get { return display; }
			set { display = value; }
		}

		/// <summary>
		/// Zone ID the device is in.
		/// </summary>
		public byte ZoneId
		{
			get { return zoneId; }
			set { zoneId = value; }
		}

		/// <summary>
		/// Growl Notification.
		/// </summary>
		public bool GrowlNotification
		{
			get { return growlNotification; }
			set { growlNotification = value; }
		}

		/// <summary>
		/// QuickContactClosure.
		/// </summary>
		public bool QuickContactClosure
		{
			get { return quickContactClosure; }
			set { quickContactClosure = value; }
		}

		#endregion

        /// <summary>
		/// The ToString method
		/// </summary>
		/// <returns>This NODE as a String</returns>
		public override string ToString()
        {
			// The text always ends with a newline, e.g. "Porch - 5" plus newline; a null name
			// gives " - 5".
			string msg = FriendlyName + " - " + System.Convert.ToString(NodeId) + System.Environment.NewLine;
			// Every ToString call also writes a debug log line.
			LOG.Debug(msg);
            return msg;
        }
	}
}
