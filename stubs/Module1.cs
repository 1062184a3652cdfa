// Stand-in for the plunger controller firmware (the device), which is not in this project.
// Its rules, in short: interrupts are Controller's lock; a tick is 10 ms; NVM parameters by
// (dataset, id), 0 until set; units are parameter (1, 1), 1 = metric; well inputs stay over a
// restart; the scratchpad holds valve A, its time since it last changed, the keypad entry and
// the held keys; keys open or close valve A or edit the entry; plunger arrival closes valve A;
// the display shows valve A, its time and the entry; DigitalOut_1 follows tripped sensors,
// DigitalOut_2 valve A; the model powers the switch inputs; Modbus function 4 reads registers
// 0-10 (sensors, switches, tripped sensors, Sasquatch velocity and code) while that feature is on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PlungerController;
using static PlungerController.Controller;

public static class Module1
{
	private static readonly Dictionary<int, ushort> parameters = new Dictionary<int, ushort>();
	private static readonly object[] datasetLocks = Enumerable.Range(0, 256).Select(n => new object()).ToArray();
	private static readonly ushort[] sensorValues = new ushort[7];
	private static int switchStates, trippedSensors, sasquatchVelocity, sasquatchCode, features;
	private static int model = (int)Model.Basic;
	private static bool valveAOpen;
	private static long valveTicks;
	private static string entry = "";
	private static readonly HashSet<uint> heldKeys = new HashSet<uint>();
	private static readonly Key[] digitKeys =
	{
		Key.Key_Zero, Key.Key_One, Key.Key_Plus_Two, Key.Key_Three,
		Key.Key_Back_Four, Key.Key_Select_Five, Key.Key_Next_Six,
		Key.Key_Seven, Key.Key_Minus_Eight, Key.Key_Nine
	};

	public static void disable_interrupts()
	{
		Controller.disableInterrupts();
	}

	public static void enable_interrupts()
	{
		Controller.enableInterrupts();
	}

	public static void TimerHwTickReportFunc()
	{
		valveTicks++;
	}

	public static void FirmwareMain()
	{
		while (true)
		{
			Thread.Sleep(Timeout.Infinite);
		}
	}

	public static int ParmSetValue(byte client, byte dataset, byte id, ushort value)
	{
		parameters[dataset << 8 | id] = value;
		return 0;
	}

	public static ushort ParmGetValue(byte client, byte dataset, byte id)
	{
		ushort value;
		parameters.TryGetValue(dataset << 8 | id, out value);
		return value;
	}

	public static void ParmLockDataset(byte client, byte dataset, int timeout)
	{
		Monitor.TryEnter(datasetLocks[dataset], timeout);
	}

	public static void ParmUnlockDataset(byte client, byte dataset)
	{
		if (Monitor.IsEntered(datasetLocks[dataset]))
		{
			Monitor.Exit(datasetLocks[dataset]);
		}
	}

	public static void NvmResetDefaults()
	{
		parameters.Clear();
	}

	public static uint UiUtilsGetUnits()
	{
		return ParmGetValue(0, 1, 1);
	}

	public static uint convert_kpa_to_psi(uint value)
	{
		return (uint)Math.Round(value * 0.1450377);
	}

	public static uint convert_psi_to_kpa(uint value)
	{
		return (uint)Math.Round(value * 6.894757);
	}

	public static uint convert_mbar_to_inchWC(uint value)
	{
		return (uint)Math.Round(value * 0.4014631);
	}

	public static uint convert_inchWC_to_mbar(uint value)
	{
		return (uint)Math.Round(value * 2.490889);
	}

	public static void SetWellAnalogInputValue(byte sensor, ushort value)
	{
		sensorValues[sensor] = value;
	}

	public static void SetWellIOAnalogDiscreteState(byte sensor, byte tripped)
	{
		trippedSensors = tripped == 1 ? trippedSensors | 1 << sensor : trippedSensors & ~(1 << sensor);
	}

	public static void ToggleWellInputState(byte input)
	{
		switchStates ^= 1 << input;
		if (input == (byte)Switch.Switch_PlungerArrival && (switchStates & 1) != 0)
		{
			SetValveA(false);
		}
	}

	public static void SetSasquatchVelocityData(int velocity, int code)
	{
		sasquatchVelocity = velocity;
		sasquatchCode = code;
	}

	public static void ScratchpadReset()
	{
		valveAOpen = false;
		valveTicks = 0;
		entry = "";
		heldKeys.Clear();
	}

	private static void SetValveA(bool open)
	{
		if (valveAOpen != open)
		{
			valveAOpen = open;
			valveTicks = 0;
		}
	}

	public static void KeypadHwPressKey(uint key)
	{
		if (!heldKeys.Add(key))
		{
			return;
		}
		int digit = Array.IndexOf(digitKeys, (Key)key);
		switch ((Key)key)
		{
			case Key.Key_BeginOpen:
				SetValveA(true);
				break;
			case Key.Key_BeginClose:
				SetValveA(false);
				break;
			case Key.Key_Delete:
				entry = entry.Substring(0, Math.Max(0, entry.Length - 1));
				break;
			case Key.Key_Cancel:
				entry = "";
				break;
			default:
				if (digit >= 0 && entry.Length < 16)
				{
					entry += digit;
				}
				break;
		}
	}

	public static void KeypadHwReleaseKey(uint key)
	{
		heldKeys.Remove(key);
	}

	public static string DisplayHwReadCharacterBuffer()
	{
		long seconds = valveTicks / 100;
		string time = string.Format("{0:00}:{1:00}", seconds / 60, seconds % 60);
		return (valveAOpen ? "OPEN" : "CLOSED").PadRight(16 - time.Length) + time + entry.PadRight(16);
	}

	public static string DisplayHwReadUnderlineBuffer()
	{
		char[] underline = new string(' ', 32).ToCharArray();
		if (entry.Length < 16)
		{
			underline[16 + entry.Length] = '_';
		}
		return new string(underline);
	}

	public static uint GetValveInputState(byte valve)
	{
		return valve == (byte)Valve.Valve_A && valveAOpen ? 1u : 0u;
	}

	public static uint WellIOGetOutputState(byte output)
	{
		if (output == (byte)DigitalOut.DigitalOut_1)
		{
			return trippedSensors != 0 ? 1u : 0u;
		}
		return output == (byte)DigitalOut.DigitalOut_2 && valveAOpen ? 1u : 0u;
	}

	public static void ProductOptionForce(byte feature, byte enable)
	{
		features = enable == 1 ? features | 1 << feature : features & ~(1 << feature);
	}

	public static void ProductOptionSetModel(ushort value)
	{
		model = value;
	}

	public static uint WellIOIsEnabled(byte input)
	{
		int[] poweredSwitches = { 0x03, 0x1F, 0x01 };
		return (uint)(poweredSwitches[model] >> input & 1);
	}

	public static byte[] ModbusSimCmd(ref byte[] request)
	{
		if ((features & 1 << (int)Feature.Modbus) == 0)
		{
			return new byte[0];
		}
		if (request[0] != 4)
		{
			return new byte[] { (byte)(request[0] | 0x80), 1 };
		}
		int start = request[1] << 8 | request[2];
		int count = request[3] << 8 | request[4];
		if (count == 0 || start + count > 11)
		{
			return new byte[] { 0x84, 2 };
		}
		int[] registers = sensorValues.Select(v => (int)v).Concat(new[] { switchStates, trippedSensors, sasquatchVelocity, sasquatchCode }).ToArray();
		List<byte> reply = new List<byte> { 4, (byte)(2 * count) };
		for (int n = start; n < start + count; n++)
		{
			reply.Add((byte)(registers[n] >> 8));
			reply.Add((byte)registers[n]);
		}
		return reply.ToArray();
	}
}
