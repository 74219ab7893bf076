using System;
using ControlThink.ZWave.Devices.Specific;
using log4net;
using System.Reflection;

namespace Solbelia.ZWaveCommander
{
    /// <summary>
    /// Wraps a ZWaveDevice together with its custom properties.
    /// </summary>
    public class ZWaveDeviceWrapper : IComparable<ZWaveDeviceWrapper>, IEquatable<ZWaveDeviceWrapper>
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private ControlThink.ZWave.Devices.ZWaveDevice zDevice;
        private string sName;
        private byte bLevel;
        private ZwaveDeviceProperties zDeviceProperties;


        ///<summary>
        /// Constructs a ZWaveDeviceWrapper class
        ///</summary>
        public ZWaveDeviceWrapper()
        {
            zDevice = null;
            sName = null;
            bLevel = 0;
            logger.Warn("@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@---Creating Default ZWAVEDEVICEWRAPPER");
            // This gives the Name getter a properties object. Without one, reading Name would
            // throw, and with it an empty wrapper reports "default".
            zDeviceProperties = new ZwaveDeviceProperties(0);
        }

        ///<summary>
        /// Constructs a ZWaveDeviceWrapper class
        ///</summary>
        ///<param name="zwaveDevice">underlying ZWaveDevice</param>
        ///<param name="zwaveDeviceProperties">custom device properties</param>
        public ZWaveDeviceWrapper(ControlThink.ZWave.Devices.ZWaveDevice zwaveDevice,
                ZwaveDeviceProperties zwaveDeviceProperties)
        {
            sName = null;
            bLevel = 0;
            zDevice = zwaveDevice;
            zDeviceProperties = zwaveDeviceProperties;
        }

        ///<summary>
        /// Gets/Sets the zDevice
        ///</summary>
        public ControlThink.ZWave.Devices.ZWaveDevice Device
        {
            get { return zDevice; }
            set { zDevice = value; }
        }

        ///<summary>
        /// Gets/Sets the friendly name of this device (can be different than zdevice name)
        ///</summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes")]
        public string Name
        {
            get
            {
                string str;
                // Name resolves in a fixed order: the friendly name from the properties, then the
                // cached sName, then the device's own name. The properties object must be non-null
                // here, or every read throws.
                if (zDeviceProperties.FriendlyName != null)
                {
                    str = zDeviceProperties.FriendlyName;
                }
                else
                {
                    if (sName != null)
                    {
                        str = sName;
                    }
                    else
                    {
                        if (zDevice == null)
                        {
                            str = "default";
                        }
                        else
                        {
                            try
                            {
                                // The device name is cached in sName on first read, so a later
                                // rename made directly on the device is not picked up.
                                sName = zDevice.Name;
                            }
                            catch (Exception)
                            {
                                // If the device cannot report a name, the type name and node ID
                                // are joined with no separator. For node 5, the result is the type
                                // name followed by "5".
                                sName = zDevice.GetType().Name + Convert.ToString(zDevice.NodeID);
                            }
                            str = sName;
                        }
                    }
                }
                return str;
            }
            set
            {
                sName = value;
                // All three names are updated. A failing device rename is only logged, so the
                // wrapper and properties still take the new name.
                zDeviceProperties.FriendlyName = value;
                try
                {
                    if (zDevice != null)
                    {
                        zDevice.Name = value;
                    }
                }
                catch (Exception)
                {
                    logger.Warn("@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@---SET NAME ON DEFAULT DEVICE");
                }
            }
        }

        ///<summary>
        /// Gets/Sets the zDevice level
        ///</summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes")]
        public byte Level
        {
            get { return bLevel; }
            set
            {
                // The cached level changes before the device write. If the device throws, the
                // wrapper keeps the new value while the exception goes on to the caller.
                bLevel = value;
                try
                {
                    if (zDevice != null)
                    {
                        zDevice.Level = bLevel;
                    }
                }
                catch (Exception e)
                {
                    logger.Warn("$$$$$$$$$$$$$$$$$$$ Got exception setting value on device" + this.Name);
                    throw (e);
                }
            }
        }

        ///<summary>
        /// Gets the zDevice Node ID
        ///</summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate")]
        public string NodeId
        {
            get
            {
                // This throws when there is no device, which is why the string methods check
                // zDevice first.
                return Convert.ToString(zDevice.NodeID);
            }
        }

        ///<summary>
        /// Gets the zDevice type
        ///</summary>
        public string Type
        {
            get
            {
                string zDeviceType;
                if (zDevice != null)
                {
                    zDeviceType = zDevice.GetType().Name;
                }
                else
                {
                    zDeviceType = "Unknown";
                }
                return zDeviceType;
            }
        }

        ///<summary>
        /// Gets the zDeviceProperties
        ///</summary>
        public ZwaveDeviceProperties Properties
        {
            get { return zDeviceProperties; }
            set { zDeviceProperties = value; }
        }

        ///<summary>
        /// Asks the device for its current level and stores it.
        /// Thermostats (v1 or v2) report their temperature in Fahrenheit;
        /// on any error the level becomes 0.
        ///</summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void AskForLevelFromDevice()
        {
            // This local hides the field and is copied to it only at the end. A failed read
            // therefore never leaves a half-set level.
            byte bLevel = 0;
            try
            {
                if (zDevice is GeneralThermostat)
                {
                    // Convert.ToByte throws on values outside 0..255. The catch then turns such a
                    // reading into 0.
                    bLevel = Convert.ToByte(((GeneralThermostat)zDevice).ThermostatTemperature.ToFahrenheit());
                }
                else if (zDevice is GeneralThermostatV2)
                {
                    bLevel = Convert.ToByte(((GeneralThermostatV2)zDevice).ThermostatTemperature.ToFahrenheit());
                }
                else
                {
                    // A null device throws here, and the catch turns that into level 0.
                    bLevel = zDevice.Level;
                }
            }
            catch (Exception)
            {
                logger.Debug("Caught exception checking level on device:" + this.Name);
                bLevel = 0;
            }
            // Only the cached field is updated. The value is not written back to the device,
            // unlike with the Level setter.
            this.bLevel = bLevel;
        }

        ///<summary>
        /// Converts this class to a String.
        ///</summary>
        public override string ToString()
        {
            string msg;
            if (zDevice != null)
            {
                msg = Name + " (" + Type + ") id=" + NodeId;
            }
            else
            {
                msg = "NO NAME";
            }
            logger.Debug(msg);
            return msg;
        }

        ///<summary>
        /// Converts this class to a String for socket/telnet
        ///</summary>
        public string ToSocketString()
        {
            string msg;
            if (zDevice != null)
            {
                // Fields are separated by "~", so a name containing "~" adds a field. Level is the
                // cached value, so call AskForLevelFromDevice first for a current reading.
                msg = "devicelevel~" + Name + "~" + NodeId + "~" + Level + "~" + Type;
            }
            else
            {
                msg = "NO NAME";
            }
            logger.Debug(msg);
            return msg;
        }

        ///<summary>
        /// Converts this class to a String for socket/telnet/update
        ///</summary>
        public string ToUpdateSocketString()
        {
            string msg;
            if (zDevice != null)
            {
                msg = "DEVICEUPDATELEVEL~" + Name + "~" + NodeId + "~" + Level + "~" + Type;
            }
            else
            {
                msg = "NO NAME";
            }
            logger.Debug(msg);
            return msg;
        }

        ///<summary>
        /// Compare two of them based on name only
        ///</summary>
        public int CompareTo(ZWaveDeviceWrapper other)
        {
            // Throws if other is null. Equal names sort as equal.
            return Name.CompareTo(other.Name);
        }

        ///<summary>
        /// Compare two of them based on name only
        ///</summary>
        ///<param name="obj">the object to compare</param>
        public override bool Equals(object obj)
        {
            bool b;
            if (obj is ZWaveDeviceWrapper)
            {
                b = Equals((ZWaveDeviceWrapper)obj);
            }
            else
            {
                b = false;
            }
            return b;
        }

        ///<summary>
        /// Compare two of them based on name only
        ///</summary>
        ///<param name="other">the other device to compare</param>
        public bool Equals(ZWaveDeviceWrapper other)
        {
            return other != null && Name == other.Name;
        }

        ///<summary>
        /// Override the hashcode
        ///</summary>
        public override int GetHashCode()
        {
            // Equality, hashing and ordering all use Name. Renaming a wrapper while it sits in a
            // hash set, dictionary or sorted list breaks lookups there.
            return Name.GetHashCode();
        }
    }
}
