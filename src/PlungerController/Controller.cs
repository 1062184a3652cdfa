/*
 * Wraps the plunger controller firmware in Module1 so tests can drive it. createController resets
 * stored data and creates a TimerHW that reports three ticks every 30 ms. It then starts
 * Module1.FirmwareMain on a background thread and enables the timer. Public methods cast enum
 * values to byte, ushort or uint codes and forward them to Module1. Those calls cover keys,
 * switches, sensors, valves, outputs, display buffers, parameters and product options. When the
 * units code is 1, sensor values and ranges are converted between metric and imperial units.
 */
namespace PlungerController
{
	using System;
	using System.Runtime.InteropServices;
	using System.Threading;
	using TimerHWSim;

	public partial class Controller : IDisposable
	{
		public enum Feature
		{
			TimerOptimization,
			Modbus
		}

		/// <summary>
		/// The ordinal of each key is the code sent to the keypad as a uint, so reordering members
		/// changes which key the firmware sees.
		/// </summary>
		public enum Key
		{
			Key_Arrow_Left,
			Key_Seven,
			Key_Minus_Eight,
			Key_Nine,
			Key_Zero,
			Key_Arrow_Up,
			Key_Cancel,
			Key_Back_Four,
			Key_Select_Five,
			Key_Next_Six,
			Key_Arrow_Down,
			Key_Install,
			Key_One,
			Key_Plus_Two,
			Key_Three,
			Key_Arrow_Right,
			Key_BeginClose,
			Key_BeginOpen,
			Key_Timers,
			Key_History,
			Key_Select,
			Key_Shortcut,
			Key_Delete,
			Key_Unused8,
			Key_Unused9
		}

		public enum Model
		{
			Basic,
			FullyLoaded,
			CostReduced
		}

		public enum DigitalOut
		{
			DigitalOut_1,
			DigitalOut_2
		}

		/// <summary>
		/// Ordinals are passed as byte channel numbers. The first three members fall to the 5000
		/// default in GetDeviceRange.
		/// </summary>
		public enum Sensor
		{
			Sensor_Battery,
			Sensor_ChargeSense,
			Sensor_TempVoltage,
			Sensor_LinePressure,
			Sensor_TubingPressure,
			Sensor_CasingPressure,
			Sensor_FlowDP
		}

		public enum Switch
		{
			Switch_PlungerArrival,
			Switch_LinePressure,
			Switch_TubingPressure,
			Switch_CasingPressure,
			Switch_FlowDP
		}

		public enum Valve
		{
			Valve_A,
			Valve_B,
			Valve_C
		}

		private Thread backEnd;
		/// <summary>
		/// This mutex is static, so it is created once, on the first createController call, and
		/// shared by all instances and restarts.
		/// </summary>
		private static Mutex interruptMutex;
		private TimerHW timerHw;
		private int sasquatchVelocity = 0;
		private int sasquatchVelocityCode = 0;

		public Controller()
		{
			createController(true, true);
		}

		/// <summary>
		/// The resets run before the firmware thread starts, so FirmwareMain reads fresh data. The
		/// timer is enabled last, after the thread is running. The TimerHW constructor replaces the
		/// static tick timer, so TimerHWEnable starts the newest one.
		/// </summary>
		private void createController(bool resetNVM, bool resetScratchpad)
		{
			if (interruptMutex == null)
			{
				interruptMutex = new Mutex();
			}
			if (resetNVM)
			{
				Module1.NvmResetDefaults();
			}
			if (resetScratchpad)
			{
				Module1.ScratchpadReset();
			}
			timerHw = new TimerHW();
			backEnd = new Thread(Module1.FirmwareMain);
			backEnd.IsBackground = true;
			backEnd.Start();
			TimerHW.TimerHWEnable();
		}

		/// <summary>
		/// Velocity and code are always sent as a pair, so setting one resends the stored value of
		/// the other.
		/// </summary>
		private void UpdateSasquatchVelocityData()
		{
			Module1.SetSasquatchVelocityData(sasquatchVelocity, sasquatchVelocityCode);
		}

		private void abortBackEnd()
		{
			backEnd.Abort();
		}

		/// <summary>
		/// dataBuf is passed by ref, so the callee can replace the caller's array reference.
		/// </summary>
		public byte[] ModbusCmd(ref byte[] dataBuf)
		{
			return Module1.ModbusSimCmd(ref dataBuf);
		}

		/**
		 * This feature is usually used in tests that need to emulate a restart of the plunger
		 * since the controller has no method of doing it intself.
		 * @parm return - void
		 * @parm resetNVM - On the restart should we reset the NVM dataset and reload the defualts
		 * @parm resetScratchpad - On the restart should we reset the scratchpad
		 */
		public void Restart([MarshalAs(UnmanagedType.U1)] bool resetNVM, [MarshalAs(UnmanagedType.U1)] bool resetScratchpad)
		{
			// This aborts the current firmware thread before createController starts a new one
			// with the chosen resets.
			backEnd.Abort();
			createController(resetNVM, resetScratchpad);
		}

		public void KeyPress(Key keyId)
		{
			Module1.KeypadHwPressKey((uint) keyId);
		}

		public void KeyRelease(Key keyId)
		{
			Module1.KeypadHwReleaseKey((uint) keyId);
		}

		public void ToggleSwitchVal(Switch id)
		{
			Module1.ToggleWellInputState((byte) id);
		}

		public void SetAnalogDiscreteState(Sensor sensorId, [MarshalAs(UnmanagedType.U1)] bool tripped)
		{
			Module1.SetWellIOAnalogDiscreteState((byte)sensorId, (byte) (tripped?1u:0u));
		}

		/// <summary>
		/// With units code 1, pressures are converted from kPa to psi and flow DP from mbar to
		/// inchWC; other sensors pass unchanged. The final ushort cast wraps large values, for
		/// example 70000 becomes 4464.
		/// </summary>
		public void SetSensorVal(Sensor sensorId, int value)
		{
			if (Module1.UiUtilsGetUnits() == 1u)
			{
				if (sensorId == Sensor.Sensor_LinePressure || sensorId == Sensor.Sensor_TubingPressure || sensorId == Sensor.Sensor_CasingPressure)
				{
					value = (int)Module1.convert_kpa_to_psi((uint)value);
				}
				else if (sensorId == Sensor.Sensor_FlowDP)
				{
					value = (int)Module1.convert_mbar_to_inchWC((uint)value);
				}
			}
			Module1.SetWellAnalogInputValue((byte)sensorId, (ushort)value);
		}
		public void SetSasquatchVelocity(int value)
		{
			sasquatchVelocity = value;
			UpdateSasquatchVelocityData();
		}
		public void SetSasquatchVelocityCode(int code)
		{
			sasquatchVelocityCode = code;
			UpdateSasquatchVelocityData();
		}

		public string GetDisplay()
		{
			return Module1.DisplayHwReadCharacterBuffer();
		}

		public string GetDisplayUnderline()
		{
			return Module1.DisplayHwReadUnderlineBuffer();
		}

		/// <summary>
		/// Only a firmware value of exactly 1 reads as true; any other value reads as false.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetValveStatus(Valve valveId)
		{
			return Module1.GetValveInputState((byte)valveId) == 1u;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetOutputStatus(DigitalOut digitalOut)
		{
			return Module1.WellIOGetOutputState((byte)digitalOut) == 1u;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetInputPowerStatus(Switch digitalIn)
		{
			return Module1.WellIOIsEnabled((byte)digitalIn) == 1u;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetDisplayUnits()
		{
			return Module1.UiUtilsGetUnits() == 1u;
		}

		/// <summary>
		/// Each pressure or flow sensor reads parameter client 1, dataset 9 to 12, id 1. With units
		/// code 1, flow DP converts to mbar and every other result, including the 5000 default,
		/// converts to kPa.
		/// </summary>
		public int GetDeviceRange(Sensor sensorId)
		{
			int result = 0;
			switch (sensorId)
			{
				case Sensor.Sensor_LinePressure:
					result = Module1.ParmGetValue(1, 9, 1);
					break;
				case Sensor.Sensor_TubingPressure:
					result = Module1.ParmGetValue(1, 10, 1);
					break;
				case Sensor.Sensor_CasingPressure:
					result = Module1.ParmGetValue(1, 11, 1);
					break;
				case Sensor.Sensor_FlowDP:
					result = Module1.ParmGetValue(1, 12, 1);
					break;
				default:
					result = 5000;
					break;
			}
			if (Module1.UiUtilsGetUnits() == 1u)
			{
				if (sensorId == Sensor.Sensor_FlowDP)
				{
					result = (int)Module1.convert_inchWC_to_mbar((uint)result);
				}
				else
				{
					result = (int)Module1.convert_psi_to_kpa((uint)result);
				}
			}
			return result;
		}

		public void SetProductFeature(Feature feature, [MarshalAs(UnmanagedType.U1)] bool enable)
		{
			Module1.ProductOptionForce((byte)feature, (byte) (enable?1u:0u));
		}

		public void SetProductModel(Model model)
		{
			Module1.ProductOptionSetModel((ushort)model);
		}

		//C# analogue of the C keywords, using the C# Mutex class
		public static void disableInterrupts()
		{
			// Mutex is thread-affine, so enableInterrupts must run on the same thread, or
			// ReleaseMutex throws ApplicationException.
			interruptMutex.WaitOne();
		}

		public static void enableInterrupts()
		{
			interruptMutex.ReleaseMutex();
		}

		public int ParmGetValue1(int client, int dataset, int id)
		{
			return Module1.ParmGetValue((byte)client, (byte)dataset, (byte)id);
		}

		/// <summary>
		/// The dataset is locked around the write, with 1000 passed to the lock call. All inputs
		/// are truncated to byte, and value to ushort.
		/// </summary>
		public int ParmSetValue1(int client, int dataset, int id, int value)
		{
			byte clientVal = (byte) client;
			int retVal;
			byte datasetVal = (byte) dataset;
			Module1.ParmLockDataset(clientVal, datasetVal, 1000);
			retVal = Module1.ParmSetValue(clientVal, datasetVal, (byte)id, (ushort)value);
			Module1.ParmUnlockDataset(clientVal, datasetVal);
			return retVal;
		}

		/// <summary>
		/// Ticks are reported one by one on the caller's thread; zero or a negative count reports
		/// none.
		/// </summary>
		public void AdvanceTicks(int ticksToAdvance)
		{
			TimerHW.AdvanceTicks(ticksToAdvance);
		}

		private void destroyController()
		{
			backEnd.Abort();
		}

		/// <summary>
		/// The firmware thread is aborted only when this is called from Dispose().
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				backEnd.Abort();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
