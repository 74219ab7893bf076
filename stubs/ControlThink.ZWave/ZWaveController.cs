// Stand-in for the ControlThink Z-Wave SDK's controller. There is no USB controller stick here: the
// "port" is a text file that lists the network, one node a line as "node type level name", and
// "scene id node level" lines that fill the devices' scene tables ('#' starts a comment).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ControlThink.ZWave.Devices;
using ControlThink.ZWave.Devices.Specific;

namespace ControlThink.ZWave
{
	public class ZWaveController
	{
		private readonly ZWaveDeviceCollection devices = new ZWaveDeviceCollection();

		public event EventHandler Connected;
		public event EventHandler Disconnected;
		/// <summary>
		/// Raised by a stick that stops answering; a file always answers.
		/// </summary>
#pragma warning disable 67
		public event EventHandler ControllerNotResponding;
#pragma warning restore 67

		/// <summary>
		/// The object events are meant to be marshalled to; they are raised on the caller's thread.
		/// </summary>
		public object SynchronizingObject { get; set; }
		public bool IsConnected { get; private set; }
		public uint HomeID { get; private set; }
		public ZWaveDeviceCollection Devices
		{
			get { return devices; }
		}

		/// <summary>
		/// Finds the stick by itself: the network file named by the environment variable ZWAVE_PORT.
		/// </summary>
		public void Connect()
		{
			Connect(Environment.GetEnvironmentVariable("ZWAVE_PORT"));
		}

		public void Connect(string port)
		{
			if (string.IsNullOrEmpty(port) || !File.Exists(port))
			{
				throw new IOException("No Z-Wave controller found on port " + port);
			}
			lock (devices)
			{
				devices.Clear();
				foreach (string line in File.ReadAllLines(port))
				{
					string[] f = line.Split(new char[] { ' ', '\t' }, 4, StringSplitOptions.RemoveEmptyEntries);
					if (f.Length == 0 || f[0].StartsWith("#"))
					{
						continue;
					}
					if (f[0] == "scene")
					{
						ZWaveDevice owner = devices.GetByNodeID(byte.Parse(f[2]));
						owner.Scenes[byte.Parse(f[1])] = new ZWaveScene(owner, byte.Parse(f[3]));
						continue;
					}
					devices.Add(Create(byte.Parse(f[0]), f[1], byte.Parse(f[2]), f.Length > 3 ? f[3].Trim() : f[1] + f[0]));
				}
			}
			HomeID = (uint)Path.GetFullPath(port).GetHashCode();
			IsConnected = true;
			if (Connected != null)
			{
				Connected(this, EventArgs.Empty);
			}
		}

		public void Disconnect()
		{
			IsConnected = false;
			lock (devices)
			{
				devices.Clear();
			}
			if (Disconnected != null)
			{
				Disconnected(this, EventArgs.Empty);
			}
		}

		private static ZWaveDevice Create(byte node, string type, byte level, string name)
		{
			Type deviceType = Array.Find(typeof(ZWaveDevice).Assembly.GetTypes(),
				t => t.Name == type && typeof(ZWaveDevice).IsAssignableFrom(t));
			if (deviceType == null)
			{
				throw new IOException("Unknown device type " + type + " for node " + node);
			}
			ZWaveDevice device = (ZWaveDevice)Activator.CreateInstance(deviceType);
			device.NodeID = node;
			device.Name = name;
			device.Level = level;
			GeneralThermostat thermostat = device as GeneralThermostat;
			if (thermostat != null)
			{
				thermostat.Initialize(new Temperature(level, TemperatureScale.Fahrenheit));
			}
			return device;
		}
	}
}
