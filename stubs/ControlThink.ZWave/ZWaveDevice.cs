// Stand-in for the ControlThink Z-Wave SDK's devices: each node of the network file, its level and
// its scene table, kept in memory while the controller is connected.
using System;
using System.Collections.Generic;

namespace ControlThink.ZWave.Devices
{
	public class ZWaveDevice
	{
		private readonly Dictionary<byte, ZWaveScene> scenes = new Dictionary<byte, ZWaveScene>();

		public byte NodeID { get; internal set; }
		public string Name { get; set; }
		public byte Level { get; set; }

		/// <summary>
		/// The scenes this device holds, by scene id; a missing id throws.
		/// </summary>
		public Dictionary<byte, ZWaveScene> Scenes
		{
			get { return scenes; }
		}

		public void PowerOn()
		{
			Level = 255;
		}

		public void PowerOff()
		{
			Level = 0;
		}
	}

	/// <summary>
	/// A scene stored in a device: activating it sets the level stored with it.
	/// </summary>
	public class ZWaveScene
	{
		private readonly ZWaveDevice device;
		private readonly byte level;

		public ZWaveScene(ZWaveDevice device, byte level)
		{
			this.device = device;
			this.level = level;
		}

		public void Activate()
		{
			device.Level = level;
		}
	}

	public class ZWaveDeviceCollection : List<ZWaveDevice>
	{
		public ZWaveDevice GetByNodeID(byte nodeId)
		{
			ZWaveDevice device = Find(d => d.NodeID == nodeId);
			if (device == null)
			{
				throw new ArgumentException("No device with node id " + nodeId);
			}
			return device;
		}
	}
}
