/*
 * Runs one scripted session against a Controller: it switches Modbus on, sets the model, opens
 * valve A from the keypad, types digits, sets metric units, feeds in line pressure and Sasquatch
 * readings, and advances 6000 ticks. It then prints the display, the valve, the outputs, the range
 * and a Modbus read.
 */
namespace Example
{
	using System;
	using PlungerController;
	using static PlungerController.Controller;

	public static class Program
	{
		public static void Main()
		{
			using (Controller controller = new Controller())
			{
				controller.SetProductFeature(Feature.Modbus, true);
				controller.SetProductModel(Model.FullyLoaded);
				// Each press is paired with a release, since a key pressed again while still held
				// is ignored.
				controller.KeyPress(Key.Key_BeginOpen);
				controller.KeyRelease(Key.Key_BeginOpen);
				foreach (Key key in new[] { Key.Key_One, Key.Key_Plus_Two, Key.Key_Three })
				{
					controller.KeyPress(key);
					controller.KeyRelease(key);
				}
				controller.ParmSetValue1(0, 1, 1, 1);
				controller.SetSensorVal(Sensor.Sensor_LinePressure, 1500);
				controller.SetSasquatchVelocity(250);
				controller.SetSasquatchVelocityCode(3);
				controller.AdvanceTicks(6000);

				string display = controller.GetDisplay();
				Console.WriteLine("Display:      [" + display.Substring(0, 16) + "]");
				Console.WriteLine("              [" + display.Substring(16) + "]");
				Console.WriteLine("Valve A open: " + controller.GetValveStatus(Valve.Valve_A));
				Console.WriteLine("DigitalOut_1: " + controller.GetOutputStatus(DigitalOut.DigitalOut_1));
				Console.WriteLine("DigitalOut_2: " + controller.GetOutputStatus(DigitalOut.DigitalOut_2));
				Console.WriteLine("Line range:   " + controller.GetDeviceRange(Sensor.Sensor_LinePressure));
				// A function 4 read: start register high and low byte, then a count of one.
				byte[] request = { 4, 0, (byte)Sensor.Sensor_LinePressure, 0, 1 };
				Console.WriteLine("Modbus reply: " + BitConverter.ToString(controller.ModbusCmd(ref request)));
			}
		}
	}
}
