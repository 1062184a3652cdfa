/*
 * These xUnit tests drive a Controller only through its public calls and check what comes back
 * after restarts, keypad entry, valve and output changes, unit switches, Modbus requests and tick
 * advances. ReadRegister and ClockSeconds turn a Modbus reply or the display's top row into an
 * int. Where earlier state could differ, a test reads a baseline first, such as the switch word or
 * the clock, and asserts only the change.
 */
namespace PlungerController.Tests
{
	using System.Threading;
	using Xunit;
	using static Controller;

	// One class: the firmware stand-in's state is static, so these tests run one at a time.
	public class ControllerTests
	{
		/// <summary>
		/// Asks for one register and joins the two data bytes after the function code and byte
		/// count, high byte first; 0x03, 0xE8 gives 3 × 256 + 232 = 1000.
		/// </summary>
		private static int ReadRegister(Controller controller, byte register)
		{
			byte[] request = { 4, 0, register, 0, 1 };
			byte[] reply = controller.ModbusCmd(ref request);
			return reply[2] << 8 | reply[3];
		}

		/// <summary>
		/// The top row ends in MM:SS at characters 11 to 15, so "01:05" gives 65 seconds.
		/// </summary>
		private static int ClockSeconds(Controller controller)
		{
			string[] time = controller.GetDisplay().Substring(11, 5).Split(':');
			return int.Parse(time[0]) * 60 + int.Parse(time[1]);
		}

		[Fact]
		public void RestartKeepsOrResetsNvmAndScratchpad()
		{
			using (Controller controller = new Controller())
			{
				Assert.Equal(0, controller.ParmGetValue1(0, 2, 3));
				Assert.False(controller.GetValveStatus(Valve.Valve_A));
				controller.ParmSetValue1(0, 2, 3, 42);
				controller.KeyPress(Key.Key_BeginOpen);
				// With both flags false, the parameter and the open valve both survive; the second
				// flag then clears the valve but keeps the parameter, and the first clears
				// parameters back to 0.
				controller.Restart(false, false);
				Assert.Equal(42, controller.ParmGetValue1(0, 2, 3));
				Assert.True(controller.GetValveStatus(Valve.Valve_A));
				controller.Restart(false, true);
				Assert.False(controller.GetValveStatus(Valve.Valve_A));
				Assert.Equal(42, controller.ParmGetValue1(0, 2, 3));
				controller.Restart(true, false);
				Assert.Equal(0, controller.ParmGetValue1(0, 2, 3));
			}
		}

		[Fact]
		public void KeypadTypesIntoTheDisplay()
		{
			using (Controller controller = new Controller())
			{
				controller.KeyPress(Key.Key_One);
				controller.KeyRelease(Key.Key_One);
				controller.KeyPress(Key.Key_Plus_Two);
				// This repeat press comes while the key is still held, so it adds nothing and the
				// entry stays 129, not 1229.
				controller.KeyPress(Key.Key_Plus_Two);
				controller.KeyRelease(Key.Key_Plus_Two);
				controller.KeyPress(Key.Key_Nine);
				Assert.Equal("129", controller.GetDisplay().Substring(16).TrimEnd());
				// The underline marks the next entry slot on the second row: 16 + 3 digits = 19,
				// and back to 16 after Cancel.
				Assert.Equal(19, controller.GetDisplayUnderline().IndexOf('_'));
				controller.KeyPress(Key.Key_Delete);
				Assert.Equal("12", controller.GetDisplay().Substring(16).TrimEnd());
				controller.KeyPress(Key.Key_Cancel);
				Assert.Equal(new string(' ', 16), controller.GetDisplay().Substring(16));
				Assert.Equal(16, controller.GetDisplayUnderline().IndexOf('_'));
			}
		}

		[Fact]
		public void ValvesAndOutputsFollowKeysSwitchesAndTrips()
		{
			using (Controller controller = new Controller())
			{
				controller.KeyPress(Key.Key_BeginOpen);
				Assert.True(controller.GetValveStatus(Valve.Valve_A));
				Assert.True(controller.GetOutputStatus(DigitalOut.DigitalOut_2));
				Assert.StartsWith("OPEN", controller.GetDisplay());
				controller.KeyPress(Key.Key_BeginClose);
				Assert.False(controller.GetValveStatus(Valve.Valve_A));
				Assert.False(controller.GetOutputStatus(DigitalOut.DigitalOut_2));
				// BeginOpen is still held from its first press, so it must be released before
				// pressing it again has any effect.
				controller.KeyRelease(Key.Key_BeginOpen);
				controller.KeyPress(Key.Key_BeginOpen);
				controller.ToggleSwitchVal(Switch.Switch_PlungerArrival);
				Assert.False(controller.GetValveStatus(Valve.Valve_A));
				controller.ToggleSwitchVal(Switch.Switch_PlungerArrival);
				controller.SetAnalogDiscreteState(Sensor.Sensor_CasingPressure, true);
				Assert.True(controller.GetOutputStatus(DigitalOut.DigitalOut_1));
				controller.SetAnalogDiscreteState(Sensor.Sensor_CasingPressure, false);
				Assert.False(controller.GetOutputStatus(DigitalOut.DigitalOut_1));
			}
		}

		[Fact]
		public void SensorValuesAndRangesFollowTheDisplayUnits()
		{
			using (Controller controller = new Controller())
			{
				controller.SetProductFeature(Feature.Modbus, true);
				controller.ParmSetValue1(1, 9, 1, 100);
				controller.ParmSetValue1(1, 12, 1, 100);
				controller.SetSensorVal(Sensor.Sensor_LinePressure, 1000);
				// While units are 0 the register gives the raw 1000, and the range is the 100
				// written above.
				Assert.Equal(1000, ReadRegister(controller, 3));
				Assert.False(controller.GetDisplayUnits());
				Assert.Equal(100, controller.GetDeviceRange(Sensor.Sensor_LinePressure));

				controller.ParmSetValue1(0, 1, 1, 1);
				Assert.True(controller.GetDisplayUnits());
				controller.SetSensorVal(Sensor.Sensor_LinePressure, 1000);
				controller.SetSensorVal(Sensor.Sensor_FlowDP, 100);
				// In metric, the expected values match Module1's conversions: round(1000 ×
				// 0.1450377) = 145 and round(100 × 0.4014631) = 40.
				Assert.Equal(145, ReadRegister(controller, 3));
				Assert.Equal(40, ReadRegister(controller, 6));
				// Likewise, round(100 × 6.894757) = 689 and round(100 × 2.490889) = 249.
				Assert.Equal(689, controller.GetDeviceRange(Sensor.Sensor_LinePressure));
				Assert.Equal(249, controller.GetDeviceRange(Sensor.Sensor_FlowDP));
				Assert.Equal(34474, controller.GetDeviceRange(Sensor.Sensor_Battery));
			}
		}

		[Fact]
		public void SasquatchVelocityAndSwitchesReachModbus()
		{
			using (Controller controller = new Controller())
			{
				controller.SetProductFeature(Feature.Modbus, true);
				controller.SetSasquatchVelocity(250);
				controller.SetSasquatchVelocityCode(3);
				Assert.Equal(250, ReadRegister(controller, 9));
				Assert.Equal(3, ReadRegister(controller, 10));
				// Only the flip of bit 1 (value 2) is asserted, so earlier switch states do not
				// matter.
				int switches = ReadRegister(controller, 7);
				controller.ToggleSwitchVal(Switch.Switch_LinePressure);
				Assert.Equal(switches ^ 2, ReadRegister(controller, 7));
			}
		}

		[Fact]
		public void ModelPowersInputsAndModbusAnswersErrors()
		{
			using (Controller controller = new Controller())
			{
				controller.SetProductModel(Model.CostReduced);
				Assert.True(controller.GetInputPowerStatus(Switch.Switch_PlungerArrival));
				Assert.False(controller.GetInputPowerStatus(Switch.Switch_LinePressure));
				controller.SetProductModel(Model.FullyLoaded);
				Assert.True(controller.GetInputPowerStatus(Switch.Switch_FlowDP));

				byte[] request = { 3, 0, 0, 0, 1 };
				controller.SetProductFeature(Feature.Modbus, false);
				Assert.Empty(controller.ModbusCmd(ref request));
				controller.SetProductFeature(Feature.Modbus, true);
				// Function 3 gets exception 0x83 with code 1 (illegal function). A two-register
				// read from register 10 gets 0x84 with code 2 (illegal data address).
				Assert.Equal(new byte[] { 0x83, 1 }, controller.ModbusCmd(ref request));
				request = new byte[] { 4, 0, 10, 0, 2 };
				Assert.Equal(new byte[] { 0x84, 2 }, controller.ModbusCmd(ref request));
			}
		}

		[Fact]
		public void ParameterWriteReturnsZeroAndReadsBack()
		{
			using (Controller controller = new Controller())
			{
				Assert.Equal(0, controller.ParmSetValue1(0, 4, 7, 1234));
				Assert.Equal(1234, controller.ParmGetValue1(0, 4, 7));
			}
		}

		[Fact]
		public void TicksAdvanceTheClockUnderTheInterruptLock()
		{
			using (Controller controller = new Controller())
			{
				int before;
				Thread other;
				Controller.disableInterrupts();
				try
				{
					before = ClockSeconds(controller);
					// This thread holds the interrupt lock yet still advances ticks itself. Zero
					// and negative counts leave the clock alone, and 6000 ticks add 60 seconds.
					controller.AdvanceTicks(0);
					controller.AdvanceTicks(-100);
					Assert.Equal(before, ClockSeconds(controller));
					controller.AdvanceTicks(6000);
					Assert.Equal(before + 60, ClockSeconds(controller));
					other = new Thread(() => controller.AdvanceTicks(100));
					other.Start();
					// Another thread's advance blocks while the lock is held.
					Assert.False(other.Join(300));
				}
				finally
				{
					// This runs in finally so that a failed assertion does not leave interrupts
					// disabled and the other thread blocked.
					Controller.enableInterrupts();
				}
				Assert.True(other.Join(5000));
				// The other thread's 100 ticks bring the clock to before + 61; this loop waits up
				// to about 10 s for it to reach before + 62.
				for (int n = 0; n < 100 && ClockSeconds(controller) < before + 62; n++)
				{
					Thread.Sleep(100);
				}
				Assert.True(ClockSeconds(controller) >= before + 62);
				Controller.disableInterrupts();
				Thread.Sleep(200);
				// The last thread checks that ticks still advance after a TimerHW is disposed
				// while the lock was held.
				new TimerHWSim.TimerHW().Dispose();
				Controller.enableInterrupts();
				other = new Thread(() => controller.AdvanceTicks(1));
				other.Start();
				Assert.True(other.Join(5000));
			}
		}
	}
}
