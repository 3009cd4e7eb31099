// Stand-in for the RFID reader device, not its firmware: starts ReaderDevice with the tags given
// and runs until it is stopped.
using System;
using System.Threading;

namespace Zenmero.StandIn
{
	class Program
	{
		/// <summary>
		/// Arguments: the tags in the field as TYPE:IDHEX or TYPE:IDHEX:BATTERY:RSSI:TEMPERATURE, and
		/// --trigger N for the trigger input's state.
		/// </summary>
		static void Main(string[] args)
		{
			ReaderDevice device = new ReaderDevice(args, Console.Out);
			device.Start();
			Console.WriteLine("reader stand-in: TCP 127.0.0.1:" + ReaderDevice.Port + ", serial port " + device.PtyPath);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
