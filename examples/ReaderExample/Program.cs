using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Zenmero;

namespace ReaderExample
{
	/// <summary>
	/// Opens the reader, prints what it reports and closes it.
	/// Arguments: 1 PORTPATH (serial), 2 IPADDRESS (TCP) or 3 (USB, with EASYUSB214X_PORT set).
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.WriteLine("usage: ReaderExample <linkType> [port]");
				return 1;
			}
			// On this machine the USB driver is the stand-in built from stubs/EasyUSB214x.
			NativeLibrary.SetDllImportResolver(typeof(Reader).Assembly, (name, assembly, path) =>
				name.EndsWith("EasyUSB214x.dll") ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libEasyUSB214x.so")) : IntPtr.Zero);

			Reader.OpenReader(byte.Parse(args[0]), args.Length > 1 ? args[1] : "");

			string version = "";
			Reader.GetSdkVersion(ref version);
			Console.WriteLine("SDK version: " + version);
			Print("firmware version", Reader.GetFirmwareVersion(ref version), version);
			DateTime now = DateTime.Now;
			Print("date and time", Reader.GetReaderDateTime(ref now), now);
			byte state = 0;
			Print("trigger state", Reader.GetTriggerState(ref state), state);
			Print("relay state", Reader.GetRelayState(ref state), state);

			byte more = 0;
			uint count = 100;
			List<Reader.TagIds> tags = new List<Reader.TagIds>();
			Print("buffered tags", Reader.GetTagIds(ref more, ref count, ref tags), count);
			foreach (Reader.TagIds tag in tags)
			{
				string line = "  type " + tag.TagType + ", ID " + Convert.ToHexString(tag.Id);
				if ((tag.Flag & 0xC0) == 0xC0)
					line += ", battery " + tag.Battery;
				if ((tag.Flag & 0x10) == 0x10)
					line += ", RSSI " + tag.RSSI;
				if ((tag.Flag & 0x08) == 0x08)
					line += ", temperature " + tag.Temperature;
				Console.WriteLine(line);
			}

			Reader.CloseReader();
			return 0;
		}

		/// <summary>
		/// Prints the value, or the status of a call that failed
		/// </summary>
		static void Print(string what, int status, object value)
		{
			Console.WriteLine(what + ": " + (status == 0 ? value : "failed with status " + status));
		}
	}
}
