// Stand-in for the ControlThink Z-Wave SDK's specific device types: controllers that the program
// leaves out of its list, and thermostats whose fan and operating state follow the modes set.
using System;
using System.Collections.Generic;

namespace ControlThink.ZWave.Devices.Specific
{
	public class PcController : ZWaveDevice { }
	public class PortableRemoteController : ZWaveDevice { }
	public class PortableSceneController : ZWaveDevice { }
	public class SceneController : ZWaveDevice { }

	public enum TemperatureScale { Celsius = 0, Fahrenheit = 1 }
	public enum ThermostatMode { Off = 0, Heat = 1, Cool = 2, Auto = 3 }
	public enum ThermostatFanMode { AutoLow = 0, OnLow = 1 }
	public enum ThermostatSetpointType { Heating = 1, Cooling = 2 }
	public enum ThermostatOperatingState { Idle = 0, Heating = 1, Cooling = 2 }
	public enum ThermostatFanState { Idle = 0, Running = 1 }

	public class Temperature
	{
		private readonly decimal value;
		private readonly TemperatureScale scale;

		public Temperature(decimal value, TemperatureScale scale)
		{
			this.value = value;
			this.scale = scale;
		}

		public decimal ToFahrenheit()
		{
			return scale == TemperatureScale.Fahrenheit ? value : Math.Round(value * 9 / 5 + 32, 1);
		}

		public decimal ToCelsius()
		{
			return scale == TemperatureScale.Celsius ? value : Math.Round((value - 32) * 5 / 9, 1);
		}
	}

	public class ThermostatSetpoint
	{
		public Temperature Temperature { get; set; }
	}

	public class GeneralThermostat : ZWaveDevice
	{
		private readonly Dictionary<ThermostatSetpointType, ThermostatSetpoint> setpoints =
			new Dictionary<ThermostatSetpointType, ThermostatSetpoint>();

		public Temperature ThermostatTemperature { get; private set; }
		public ThermostatMode ThermostatMode { get; set; }
		public ThermostatFanMode ThermostatFanMode { get; set; }

		public Dictionary<ThermostatSetpointType, ThermostatSetpoint> ThermostatSetpoints
		{
			get { return setpoints; }
		}

		/// <summary>
		/// Heats below the heating setpoint and cools above the cooling one, as the mode allows.
		/// </summary>
		public ThermostatOperatingState ThermostatOperatingState
		{
			get
			{
				decimal now = ThermostatTemperature.ToFahrenheit();
				bool heat = ThermostatMode == ThermostatMode.Heat || ThermostatMode == ThermostatMode.Auto;
				bool cool = ThermostatMode == ThermostatMode.Cool || ThermostatMode == ThermostatMode.Auto;
				if (heat && now < setpoints[ThermostatSetpointType.Heating].Temperature.ToFahrenheit())
				{
					return ThermostatOperatingState.Heating;
				}
				if (cool && now > setpoints[ThermostatSetpointType.Cooling].Temperature.ToFahrenheit())
				{
					return ThermostatOperatingState.Cooling;
				}
				return ThermostatOperatingState.Idle;
			}
		}

		public ThermostatFanState ThermostatFanState
		{
			get
			{
				bool running = ThermostatFanMode == ThermostatFanMode.OnLow || ThermostatOperatingState != ThermostatOperatingState.Idle;
				return running ? ThermostatFanState.Running : ThermostatFanState.Idle;
			}
		}

		/// <summary>
		/// The temperature read from the network file; both setpoints start at it.
		/// </summary>
		internal void Initialize(Temperature temperature)
		{
			ThermostatTemperature = temperature;
			setpoints[ThermostatSetpointType.Heating] = new ThermostatSetpoint { Temperature = temperature };
			setpoints[ThermostatSetpointType.Cooling] = new ThermostatSetpoint { Temperature = temperature };
		}
	}

	public class GeneralThermostatV2 : GeneralThermostat { }
}
