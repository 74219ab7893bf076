using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;
using log4net;

namespace Solbelia.ZWaveCommander
{
	/// <summary>
	/// Defines our preferences.
	/// </summary>
	public class Preferences
	{
		#region Constants

        /// <summary>
         /// Our default Port is 6004
         /// </summary>
        [NonSerialized]
        public const int DEFAULT_PORT = 6004;
        
        /// <summary>
        /// Our default HTTP XML Provider Port is 8084.
        /// </summary>
        public const int DEFAULT_HTTP_PORT = 8084;
        
        /// <summary>
         /// Our default Max connections is 4
         /// </summary>
        public const int DEFAULT_CONNECTIONS = 4;
        
        /// <summary>
        /// Default Poll Interval in minutes.
        /// </summary>
        public const int DEFAULT_POLL_INTERVAL_IN_MINS = 5;

        /// <summary>
        /// Default Quick Contact Closure interval.
        /// </summary>
        public const int DEFAULT_QUICK_CONTACT_CLOSURE_MS = 1000;
        
        /// <summary>
         /// Our default Password is 1234
         /// </summary>
        public const string DEFAULT_PASSWORD = "1234";

        /// <summary>
         /// Our default COM Port is none
         /// </summary>
        public const string DEFAULT_COM_PORT = "<none>";

        /// <summary>
		/// Our default latitude for Sunset/Sunrise
		/// </summary>
        public const double DEFAULT_LATITUDE = +39.9207d;

		/// <summary>
		/// Our default longitude for Sunset/Sunrise
		/// </summary>
        public const double DEFAULT_LONGITUDE = +75.4181d;

		#endregion

        // local IP address
        [NonSerialized]
        public static string LocalIpAddress = "UNKNOWN";

        /// <summary>
        /// Resolves to Preferences itself. It names the logger and is the root type for XML load
        /// and save.
        /// </summary>
        private static readonly Type CLAZZ_TYPE = MethodInfo.GetCurrentMethod().DeclaringType;
        private static readonly ILog LOG = LogManager.GetLogger(CLAZZ_TYPE);
        /// <summary>
        /// The settings file sits beside the executable, e.g. "C:\App\ZWaveCommander.exe" gives
        /// "C:\App\ZWaveCommander.exe.xml".
        /// </summary>
        private static readonly string FILE_NAME = System.Windows.Forms.Application.ExecutablePath + ".xml";
        /// <summary>
        /// "Unknown" is the marker Version() tests to decide whether the name still has to be
        /// built.
        /// </summary>
        private static string version = "Unknown";

		#region Public Fields
        
        /// <summary>
         /// TCP Port to use.
         /// </summary>
        public int TcpPort;
        
        /// <summary>
        /// HTTP Port to use.
        /// </summary>
        public int HttpPort;
        
        /// <summary>
         /// The $MAX Connections allowed
         /// </summary>
        public int TcpMaxConnections;
        
        /// <summary>
		/// Poll interval in minutes
		/// </summary>
        public int PollIntervalInMinutes;

        /// <summary>
        /// Quick Contact Closure Interval.
        /// </summary>
        public int QuickContactClosureInMilliseconds;

        /// <summary>
         /// Password to connect to Z-Wave Commander
         /// </summary>
        public string Password;
        
        /// <summary>
          /// COM Port for Z-Wave Serial In interface
          /// </summary>
        public string ComPort;
        
        /// <summary>
        /// DD.DDDDDDDd format of latitude. Default is 39.9207 or 39 55' 14.5200'' N
        /// Latitude measures location north or south of the Equator (0° to 90°N or 0° to 90°S). 
        /// The DECLINOMETER_NOTE.HTM file that came with the original p. 11 specifies latitude as +46.283 for North 
        /// America, but be sure to use the accurate latitude and longitude coordinates for your locality if you need 
        /// to be very precise. (NOR = +, SOU = -)
        /// </summary>
        public double Latitude;

        /// <summary>
        /// A positive longitude measures location west of the Prime Meridian (145° to 0°W) 
        /// up to 180° (less one degree) to the west; a negative longitude gives position east of the 
        /// Prime Meridian. (180 to -180)
        /// The DECLINOMETER_NOTE.HTM file that came with the original p. 11 specifies longitude as
        /// +95.917 for North America, but again be sure to use the accurate latitude and longitude
        /// coordinates for your locality if you need to be very precise. (WES = +, EAS = -)
        /// </summary>
        public double Longitude;

        /// <summary>
        /// Use Fahrenheit = true / Celsius = false
        /// </summary>
        public bool UseFahrenheit;

        /// <summary>
        /// The ZwaveDeviceProperties hashtable.  This holds any
        /// friendly names and settings of the devices.
        /// </summary>
        public SerializableDictionary<byte, ZwaveDeviceProperties> ZwaveDeviceProperties;
        
        /// <summary>
        /// The Scenes list.  This holds any friendly namesto display
        /// to the user on the client.
        /// </summary>
        public List<SceneWrapper> Scenes;
        
        /// <summary>
        /// The Zones list.  This holds any friendly namesto display
        /// to the user on the client.
        /// </summary>
        public List<ZoneWrapper> Zones;
    #endregion

		#region Public Constructors
        /// <summary>
        /// XmlSerializer needs this public parameterless constructor. Every setting starts at its
        /// default, with no device properties, scenes or zones.
        /// </summary>
        public Preferences()
        {
            TcpPort = DEFAULT_PORT;
            HttpPort = DEFAULT_HTTP_PORT;
            TcpMaxConnections = DEFAULT_CONNECTIONS;
            PollIntervalInMinutes = DEFAULT_POLL_INTERVAL_IN_MINS;
            QuickContactClosureInMilliseconds = DEFAULT_QUICK_CONTACT_CLOSURE_MS;
            Password = DEFAULT_PASSWORD;
            ComPort = DEFAULT_COM_PORT;
            Latitude = DEFAULT_LATITUDE;
            Longitude = DEFAULT_LONGITUDE;
            ZwaveDeviceProperties = new SerializableDictionary<byte, ZwaveDeviceProperties>();
            Scenes = new List<SceneWrapper>();
            Zones = new List<ZoneWrapper>();
        }
		#endregion

		#region Save, Load, EncodePassword Methods and Version
        /// <summary>
         /// Loads the preferences
         /// </summary>
         /// <returns>The loaded preferences</returns>
        public static Preferences Initialize()
        {
            LOG.Info("Initialize()");
            
            Preferences preferences = new Preferences();
            if (File.Exists(FILE_NAME))
            {
                if (LOG.IsInfoEnabled) LOG.Info("Initialize Reading: " + FILE_NAME);
                try
                {
                    XmlSerializer serializer = new XmlSerializer(CLAZZ_TYPE);
                    // FileMode.Open throws if the file vanished after the Exists check. That error
                    // is caught below like any read failure.
                    using (FileStream fs = new FileStream(FILE_NAME, FileMode.Open))
                    {
                        XmlReaderSettings settings = new XmlReaderSettings();
                        // A DOCTYPE in the settings file makes reading throw instead of being
                        // processed, and with no resolver no external resource is fetched.
                        settings.DtdProcessing = DtdProcessing.Prohibit;
                        settings.XmlResolver = null;
                        using (XmlReader reader = XmlReader.Create(fs, settings))
                        {
                            // The loaded object replaces the fresh instance entirely.
                            preferences = (Preferences)serializer.Deserialize(reader);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Failure is logged and passed on to the caller, so no partly read preferences
                    // are returned.
                    LOG.Error("Error reading preferences: ", e);
                    throw e;
                }
            }

            // Called only to set the static LocalIpAddress; the returned string is not used here.
            GetLocalIPAddress();
            
            // A stored list with fewer than 255 entries is thrown away with any custom names and
            // rebuilt. A full list is kept as is.
            if (preferences.Scenes.Count < 255)
            {
                preferences.Scenes.Clear();
                LOG.Info("Loading default scenes 1-255");
                // One scene per byte id from 1 to 255; id 0 gets no scene.
                for (int i = 1; i <= 255; i++)
                {
                    SceneWrapper scene = new SceneWrapper();
                    scene.SceneId = Convert.ToByte(i);
                    // Padded to three digits, e.g. 7 gives "Scene 007".
                    scene.SceneName = "Scene " + Convert.ToString(i).PadLeft(3, '0');
                    // Only scenes 1 to 5 are shown on the client by default.
                    if (i <= 5)
                    {
                        scene.Display = true;
                    }
                    
                    preferences.Scenes.Add(scene);
                }
            }

            // The rebuilt list holds 11 entries (zone 0 plus 1 to 10), so any stored list of 10 or
            // more is kept.
            if (preferences.Zones.Count < 10)
            {
                preferences.Zones.Clear();
                ZoneWrapper defaultZone = new ZoneWrapper();
                // Zone 0 stands for the whole system and comes first in the list.
                defaultZone.ZoneId = 0;
                defaultZone.ZoneName = "Entire System";
                preferences.Zones.Add(defaultZone);

                LOG.Info("Loading default zones 1-10");
                for (int i = 1; i <= 10; i++)
                {
                    ZoneWrapper zone = new ZoneWrapper();
                    zone.ZoneId = Convert.ToByte(i);
                    // Padded to two digits, e.g. 3 gives "Zone 03".
                    zone.ZoneName = "Zone " + Convert.ToString(i).PadLeft(2, '0');
                    if (i <= 5)
                    {
                        zone.Display = true;
                    }
                    
                    preferences.Zones.Add(zone);
                }
            }
            
            return preferences;
        }

        /// <summary>
         /// Saves the preferences
         /// </summary>
        public void Store()
        {
			if (LOG.IsInfoEnabled) LOG.Info("Storing: " + FILE_NAME);
            try
            {
                XmlSerializer serializer = new XmlSerializer(CLAZZ_TYPE);
                // StreamWriter creates or overwrites the file and writes UTF-8. Only public
                // instance fields are written, never the static LocalIpAddress.
                using (StreamWriter writer = new StreamWriter(FILE_NAME))
                {
                    serializer.Serialize(writer, this);
                }
            }
            catch(Exception e)
            {
                LOG.Error("Error storing preferences", e);
                throw e;
            }
        }

        /// <summary>
         /// Encodes a password for the client to use
         /// </summary>
         /// <param name="originalPassword">The password to encode</param>
         /// <returns>The encoded password</returns>
        public static string EncodePassword(string originalPassword)
        {
            //Declarations
            byte[] encodedBytes;
      
            //Pass 1 convert original password to byte array
            byte[] originalBytes = System.Text.Encoding.Default.GetBytes(originalPassword);
      
            //Pass 2 encode password to hash
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            // MD5 always yields 16 bytes, so the result is always 32 hex characters.
            encodedBytes = md5.ComputeHash(originalBytes);
      
            //Pass 3 - Convert encoded binary bytes password to printable 
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            // Each byte becomes two characters, e.g. 10 gives "0A".
            for (int i=0; i < encodedBytes.Length; i++) 
            {
                stringBuilder.Append(encodedBytes[i].ToString("X2"));
            }
            
            // "X2" already gives upper case, so ToUpper does not change the result.
            return stringBuilder.ToString().ToUpper();
        }
        
        /// <summary>
        /// Gets the Product name and version.
        /// </summary>
        ///<returns>The Product name and version</returns>
        public static string Version()
        {
            // The name is built once and cached. If the assembly is not found the marker stays and
            // the lookup is retried on the next call.
            if (version.Equals("Unknown")) 
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetAssembly(MethodInfo.GetCurrentMethod().DeclaringType);
                if ( assembly != null ) 
                {
                    System.Reflection.AssemblyName assemblyName = assembly.GetName();
                    version = String.Format("{0} version {1}", assemblyName.Name, assemblyName.Version.ToString());
                    LOG.Info(version);
                }
            }
            
            return version;
        }

        /// <summary>
        /// Retrieves local IP address.
        /// </summary>
        /// <returns>local IP address</returns>
        public static string GetLocalIPAddress() 
        {
            string strHostName = System.Net.Dns.GetHostName();
            // Resolving the host's own name lists all of its addresses, IPv4 and IPv6.
            System.Net.IPHostEntry ipEntry = System.Net.Dns.GetHostEntry(strHostName);
            string address = "";
            // LocalIpAddress ends as the last IPv4 address in the list. With no IPv4 address it
            // keeps its previous value.
            foreach (System.Net.IPAddress ipAdd in ipEntry.AddressList) 
            {
                address = ipAdd.ToString();
                if (ipAdd.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) 
                {
                    LocalIpAddress = address;
                }
                LOG.Info("IPAddress: " + address);
            }
             
            // Returns the last address of any family, which may be IPv6, or "" when the list is
            // empty.
            return address;
        }
		#endregion
	}
}
