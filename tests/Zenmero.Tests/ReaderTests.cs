/*
 * Runs the static Reader API against an in-process ReaderDevice and checks each result against the
 * state that ReaderDevice keeps. StandInReader starts the device, opens Reader over TCP and
 * collects the device's frame log. Its Dispose closes Reader, resets the station and stops the
 * device, so the next test starts fresh. Some tests read exact request bytes from the log, or
 * count the frames in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;
using Zenmero.StandIn;

namespace Zenmero.Tests
{
	/// <summary>
	/// The reader stand-in started in-process for one test, with Reader opened on it over TCP
	/// </summary>
	sealed class StandInReader : IDisposable
	{
		public readonly ReaderDevice Device;
		/// <summary>
		/// ReaderDevice writes an "in  " line for each request frame and an "out " line for each
		/// reply here; Frames and the Contains checks depend on those prefixes.
		/// </summary>
		public readonly StringWriter Log = new StringWriter();

		/// <summary>
		/// Runs once per process. SetDllImportResolver may be set only once per assembly. Any
		/// library name other than the USB driver's returns IntPtr.Zero, which leaves it to the
		/// default resolution.
		/// </summary>
		static StandInReader()
		{
			// On this machine the USB driver is the stand-in built from stubs/EasyUSB214x.
			NativeLibrary.SetDllImportResolver(typeof(Reader).Assembly, (name, assembly, path) =>
				name.EndsWith("EasyUSB214x.dll") ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libEasyUSB214x.so")) : IntPtr.Zero);
		}

		public StandInReader(params string[] args)
		{
			Device = new ReaderDevice(args, Log);
			// Started before OpenReader so that the listener on the fixed port is up when Reader
			// connects; link type 2 is TCP.
			Device.Start();
			Reader.OpenReader(2, "127.0.0.1");
		}

		/// <summary>
		/// How many request frames the stand-in has taken
		/// </summary>
		public int Frames()
		{
			// Refused and malformed frames are logged as well, so they count too.
			return Log.ToString().Split('\n').Count(line => line.StartsWith("in "));
		}

		public void Dispose()
		{
			// The order matters: Reader is closed while its link is still up, and the station goes
			// back to 0xFF because Reader is static and a test may have selected another, as the
			// 0x12 test does.
			Reader.CloseReader();
			Reader.SelectStation(0xFF);
			Device.Dispose();
		}
	}

	/// <summary>
	/// Each job of Reader, driven against the reader stand-in as a caller would. Reader is static and
	/// its TCP port fixed, so the tests of this one class run one at a time.
	/// </summary>
	public class ReaderTests
	{
		/// <summary>
		/// The first tag has all three optional fields (flag 0xC0|0x10|0x08 = 0xD8), so its
		/// temperature -5 goes out as bytes FF FB; the second tag has none.
		/// </summary>
		static readonly string[] TwoTags = { "1:0102030405060708:80:200:-5", "2:1112131415161718" };

		[DllImport("libc")]
		static extern int setenv(string name, string value, int overwrite);

		/// <summary>
		/// n tags as stand-in arguments, each with its own first 4 ID bytes
		/// </summary>
		static string[] Tags(int n)
		{
			// Tag i gets type i%3+1 and first ID byte 0x31+i, so i=2 gives "3:33A2A3A4A5A6A7A8";
			// the distinct first byte keeps lookups by 4-byte prefix unambiguous.
			return Enumerable.Range(0, n).Select(i => (i % 3 + 1) + ":" + (0x31 + i).ToString("X2") + "A2A3A4A5A6A7A8").ToArray();
		}

		static List<Reader.TagIds> ReadTags()
		{
			byte more = 0;
			uint count = 100;
			List<Reader.TagIds> tags = new List<Reader.TagIds>();
			Assert.Equal(0, Reader.GetTagIds(ref more, ref count, ref tags));
			return tags;
		}

		[Theory]
		[InlineData(1)]
		[InlineData(2)]
		[InlineData(3)]
		public void EachLinkCarriesCallsAndRepliesForTheSelectedStation(byte linkType)
		{
			using (StandInReader standIn = new StandInReader(TwoTags))
			{
				Reader.CloseReader();
				// Link type 3 takes its device from this variable rather than from the address
				// argument, so it is pointed at the pseudo-terminal.
				setenv("EASYUSB214X_PORT", standIn.Device.PtyPath, 1);
				Assert.Equal(0, Reader.OpenReader(linkType, linkType == 1 ? standIn.Device.PtyPath : "127.0.0.1"));
				Reader.SelectStation(0x12);

				string version = "";
				Assert.Equal(0, Reader.GetFirmwareVersion(ref version));
				Assert.Equal(string.Join(".", ReaderDevice.FirmwareVersion), version);
				Assert.Equal(new[] { "0102030405060708", "1112131415161718" }, ReadTags().Select(t => Convert.ToHexString(t.Id)));
				// A5 start, station 0x12, L=2 (pid plus checksum), pid 0x7A: the selected station
				// travels in every frame.
				Assert.Contains("in  A5-12-02-7A", standIn.Log.ToString());
			}
		}

		[Theory]
		[InlineData(1)]
		[InlineData(2)]
		public void RepliesThatArriveInPartsAreReadWhole(byte linkType)
		{
			using (StandInReader standIn = new StandInReader(TwoTags))
			{
				Reader.CloseReader();
				Assert.Equal(0, Reader.OpenReader(linkType, linkType == 1 ? standIn.Device.PtyPath : "127.0.0.1"));
				// Each reply now arrives in two halves 300 ms apart, so Reader has to gather one
				// reply across several reads.
				standIn.Device.ReplyPause = 300;

				string version = "";
				Assert.Equal(new[] { "0102030405060708", "1112131415161718" }, ReadTags().Select(t => Convert.ToHexString(t.Id)));
				Assert.Equal(0, Reader.GetFirmwareVersion(ref version));
				Assert.Equal(string.Join(".", ReaderDevice.FirmwareVersion), version);
			}
		}

		[Fact]
		public void ALinkTheReaderHasClosedGivesAnErrorAndNoData()
		{
			ReaderDevice device = new ReaderDevice(TwoTags, TextWriter.Null);
			device.Start();
			Reader.OpenReader(2, "127.0.0.1");
			string version = "";
			Assert.Equal(0, Reader.GetFirmwareVersion(ref version));

			// Dispose stops the listener and closes the connection, so the next call finds the
			// link gone; version must stay untouched.
			device.Dispose();
			version = "";
			Assert.NotEqual(0, Reader.GetFirmwareVersion(ref version));
			Assert.Equal("", version);
			Reader.CloseReader();
		}

		[Fact]
		public void VersionsComeFromTheSdkAndFromTheReader()
		{
			using (new StandInReader(TwoTags))
			{
				string text = "";
				Reader.Version version = new Reader.Version();
				Assert.Equal(0, Reader.GetSdkVersion(ref text));
				Assert.Equal(0, Reader.GetSdkVersion(ref version));
				Assert.Equal("1.0.0.2", text);
				Assert.Equal(text, version.Flag + "." + version.Major + "." + version.Minor + "." + version.Release);

				Assert.Equal(0, Reader.GetFirmwareVersion(ref text));
				Assert.Equal(0, Reader.GetFirmwareVersion(ref version));
				Assert.Equal(string.Join(".", ReaderDevice.FirmwareVersion), text);
				Assert.Equal(text, version.Flag + "." + version.Major + "." + version.Minor + "." + version.Release);
			}
		}

		[Fact]
		public void ParametersSetAtAnAddressReadBack()
		{
			using (new StandInReader(TwoTags))
			{
				byte[] written = { 9, 8, 7, 6, 5 };
				byte[] read = new byte[5];
				// ReaderDevice stores these bytes in its 64 KiB table at 0x12<<8|0x34 = 0x1234 and
				// reads them back from the same address.
				Assert.Equal(0, Reader.SetParameter(0x1234, 5, written));
				Assert.Equal(0, Reader.GetParameter(0x1234, 5, ref read));
				Assert.Equal(written, read);
			}
		}

		[Fact]
		public void BaudRateGoesByRateOrIndexAndAnUnknownRateSendsNothing()
		{
			using (StandInReader standIn = new StandInReader(TwoTags))
			{
				Assert.Equal(0, Reader.SetBaudRate(19200));
				Assert.Equal(0, Reader.SetBaudRate(6));
				// 19200 goes out as index 3, while 6 is already an index and goes out unchanged;
				// ReaderDevice refuses indexes above 7.
				Assert.Contains("in  A5-FF-03-74-03", standIn.Log.ToString());
				Assert.Contains("in  A5-FF-03-74-06", standIn.Log.ToString());

				int frames = standIn.Frames();
				Assert.Equal(-2, Reader.SetBaudRate(12345));
				// An equal frame count shows that -2 came back before any request was sent.
				Assert.Equal(frames, standIn.Frames());
			}
		}

		[Fact]
		public void RFOffEmptiesTheFieldAndResetClearsTheRelay()
		{
			using (new StandInReader(TwoTags))
			{
				Assert.Equal(0, Reader.StopRFwork());
				Assert.Empty(ReadTags());
				Assert.Equal(0, Reader.StartRFwork());
				Assert.Equal(2, ReadTags().Count);

				byte relay = 0xFF;
				// The relay becomes 0x81, and ResetReader clears it to 0; the start value 0xFF
				// shows that GetRelayState really wrote the result.
				Assert.Equal(0, Reader.SetRelayState(0xFF, 0x81));
				Assert.Equal(0, Reader.ResetReader());
				Assert.Equal(0, Reader.GetRelayState(ref relay));
				Assert.Equal(0, relay);
			}
		}

		[Fact]
		public void BufferedTagsComeOverSeveralRepliesWithTheFieldsTheirFlagAnnounces()
		{
			// Twelve tags, but ReaderDevice sends at most 10 per reply, so one call needs two
			// replies; tag 3 has battery and temperature only, tag 4 only RSSI, and fields a tag
			// lacks read as 0.
			string[] args = TwoTags.Concat(new[] { "3:2122232425262728:90::300", "4:3132333435363738::150:" }).Concat(Tags(8)).ToArray();
			using (new StandInReader(args))
			{
				byte more = 1;
				uint count = 100;
				List<Reader.TagIds> tags = new List<Reader.TagIds>();
				Assert.Equal(0, Reader.GetTagIds(ref more, ref count, ref tags));
				Assert.Equal(12u, count);
				Assert.Equal(0, more);
				Assert.Equal(args.Select(a => a.Split(':')[1]), tags.Select(t => Convert.ToHexString(t.Id)));
				Assert.Equal(args.Select(a => byte.Parse(a.Split(':')[0])), tags.Select(t => t.TagType));
				Assert.Equal(new object[] { 80, 200, -5 }, new object[] { (int)tags[0].Battery, (int)tags[0].RSSI, (int)tags[0].Temperature });
				Assert.Equal(new object[] { 0, 0, 0 }, new object[] { (int)tags[1].Battery, (int)tags[1].RSSI, (int)tags[1].Temperature });
				Assert.Equal(new object[] { 90, 0, 300 }, new object[] { (int)tags[2].Battery, (int)tags[2].RSSI, (int)tags[2].Temperature });
				Assert.Equal(new object[] { 0, 150, 0 }, new object[] { (int)tags[3].Battery, (int)tags[3].RSSI, (int)tags[3].Temperature });

				// The device's cursor went back to 0 after the last batch, so this call starts
				// over: one reply of 10 tags, and more is 1 because 2 remain.
				count = 5;
				tags.Clear();
				Assert.Equal(0, Reader.GetTagIds(ref more, ref count, ref tags));
				Assert.Equal(10u, count);
				Assert.Equal(1, more);
				Assert.Equal(10, tags.Count);
			}
		}

		[Fact]
		public void TagParametersSetEitherWayReadBackEitherWay()
		{
			using (new StandInReader(TwoTags))
			{
				byte[] id = new byte[4];
				byte[] readId = new byte[4];
				byte[] value = new byte[6];
				// The ref forms act on the first tag in the field and return its first 4 ID bytes;
				// the forms taking an ID find the tag by those 4 bytes.
				Assert.Equal(0, Reader.SetTagParameter(ref id, new byte[] { 1, 2, 3, 4, 5, 6 }));
				Assert.Equal(new byte[] { 1, 2, 3, 4 }, id);
				Assert.Equal(0, Reader.GetTagParameter(ref readId, ref value));
				Assert.Equal(id, readId);
				Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, value);

				byte[] second = { 0x11, 0x12, 0x13, 0x14 };
				Assert.Equal(0, Reader.SetTagParameter(second, new byte[] { 6, 5, 4, 3, 2, 1 }));
				Assert.Equal(0, Reader.GetTagParameter(second, ref value));
				Assert.Equal(new byte[] { 6, 5, 4, 3, 2, 1 }, value);
			}
		}

		[Fact]
		public void TagUserMemoryWrittenEitherWayReadsBackEitherWay()
		{
			using (new StandInReader(TwoTags))
			{
				byte[] id = new byte[4];
				byte[] written = Enumerable.Range(1, 100).Select(i => (byte)i).ToArray();
				byte[] read = new byte[100];
				// The user memory holds 256 bytes, so 0x10+100 = 116 and 0xF0+3 = 0xF3 both fit; a
				// range past the end is refused.
				Assert.Equal(0, Reader.WriteTagUser(ref id, 0x10, 100, written));
				Assert.Equal(new byte[] { 1, 2, 3, 4 }, id);
				id = new byte[4];
				Assert.Equal(0, Reader.ReadTagUser(ref id, 0x10, 100, ref read));
				Assert.Equal(new byte[] { 1, 2, 3, 4 }, id);
				Assert.Equal(written, read);

				byte[] second = { 0x11, 0x12, 0x13, 0x14 };
				read = new byte[3];
				Assert.Equal(0, Reader.WriteTagUser(second, 0xF0, 3, new byte[] { 7, 8, 9 }));
				Assert.Equal(0, Reader.ReadTagUser(second, 0xF0, 3, ref read));
				Assert.Equal(new byte[] { 7, 8, 9 }, read);
			}
		}

		[Fact]
		public void WrittenTagIdsShowInTheIdsTheReaderReports()
		{
			using (new StandInReader(TwoTags))
			{
				Assert.Equal(0, Reader.WriteTagID(new byte[] { 0xA1, 0xA2, 0xA3, 0xA4 }));
				// Only the first 4 ID bytes are replaced, so 05060708 stays.
				Assert.Equal("A1A2A3A405060708", Convert.ToHexString(ReadTags()[0].Id));

				byte[] value = new byte[6];
				Assert.Equal(0, Reader.WriteTagID(new byte[] { 0xB1, 0xB2, 0xB3, 0xB4 }, new byte[] { 1, 1, 2, 3, 5, 8 }));
				Assert.Equal("B1B2B3B405060708", Convert.ToHexString(ReadTags()[0].Id));
				Assert.Equal(0, Reader.GetTagParameter(new byte[] { 0xB1, 0xB2, 0xB3, 0xB4 }, ref value));
				Assert.Equal(new byte[] { 1, 1, 2, 3, 5, 8 }, value);
			}
		}

		[Fact]
		public void APasswordRefusesWritesUntilItIsEntered()
		{
			using (new StandInReader(TwoTags))
			{
				byte[] id = { 0x11, 0x12, 0x13, 0x14 };
				// Setting the password is allowed because the tag had none (0); after that, writes
				// return status 1 until the entered password matches.
				Assert.Equal(0, Reader.SetTagPassword(id, 0x12345678));
				Assert.Equal(1, Reader.WriteTagUser(id, 0, 2, new byte[] { 5, 6 }));
				Assert.Equal(0, Reader.EnterTagPassword(0x12345678));
				Assert.Equal(0, Reader.WriteTagUser(id, 0, 2, new byte[] { 5, 6 }));
			}
		}

		[Fact]
		public void TriggerStateIsReadAndRelayChangesOnlyTheMaskedBits()
		{
			using (new StandInReader("1:0102030405060708", "--trigger", "5"))
			{
				byte state = 0;
				Assert.Equal(0, Reader.GetTriggerState(ref state));
				Assert.Equal(5, state);

				// The first call sets the relay to 0x0F, and the second changes only bits 0 and 1
				// to 0, giving 0x0C.
				Assert.Equal(0, Reader.SetRelayState(0x0F, 0xFF));
				Assert.Equal(0, Reader.SetRelayState(0x03, 0x00));
				Assert.Equal(0, Reader.GetRelayState(ref state));
				Assert.Equal(0x0C, state);
			}
		}

		[Fact]
		public void TheClockSetReadsBackFromAnyStart()
		{
			using (new StandInReader(TwoTags))
			{
				DateTime set = new DateTime(2019, 3, 4, 5, 6, 7);
				DateTime read = DateTime.Now;
				Assert.Equal(0, Reader.SetReaderDateTime(set));
				Assert.Equal(0, Reader.GetReaderDateTime(ref read));
				// The year goes out as its offset from 2008, and ReaderDevice keeps the clock as
				// an offset from its own time, so it runs on from the value set; 2 seconds covers
				// the calls.
				Assert.InRange(read, set, set.AddSeconds(2));
			}
		}

		[Fact]
		public void OfflineRecordsComeOverSeveralBatchesWithTheClocksTime()
		{
			string[] args = Tags(12);
			using (new StandInReader(args))
			{
				// Each record holds the year offset in 4 bits plus month, day, hour and minute,
				// but no seconds, so 0 seconds keeps the decoded time equal. Twelve records come
				// in two batches, of 10 and then 2.
				Assert.Equal(0, Reader.SetReaderDateTime(new DateTime(2020, 5, 6, 21, 8, 0)));
				Assert.Equal(0, Reader.SetOLEnable(1));

				byte more = 1;
				uint count = 100;
				List<Reader.OLTagId> records = new List<Reader.OLTagId>();
				Assert.Equal(0, Reader.GetOLData(ref more, ref count, ref records));
				Assert.Equal(12u, count);
				Assert.Equal(0, more);
				Assert.Equal(args.Select(a => a.Split(':')[1]), records.Select(r => Convert.ToHexString(r.Id)));
				Assert.All(records, r => Assert.Equal(new DateTime(2020, 5, 6, 21, 8, 0), r.DateTime));
			}
		}

		[Fact]
		public void IdentityMatchGivesBackTheUploadedTagsInTheField()
		{
			using (new StandInReader(Tags(14)))
			{
				// After the reverse, the 14 tags in the field (indexes 13 down to 0) come last;
				// ReaderDevice keeps the uploaded records whose full 8-byte ID is in the field, in
				// upload order, so Skip(5) gives the expected list.
				List<Reader.TagIds> upload = Tags(19).Select(a => new Reader.TagIds { TagType = byte.Parse(a.Split(':')[0]), Id = Convert.FromHexString(a.Split(':')[1]) }).ToList();
				upload.Reverse();
				Assert.Equal(0, Reader.SetIdmData(1, 8, 19, upload));

				byte more = 1;
				uint count = 0;
				List<Reader.TagIds> matched = new List<Reader.TagIds>();
				// Matches come at most 12 per reply, so 14 take two replies.
				Assert.Equal(0, Reader.GetIdmData(ref more, ref count, ref matched));
				Assert.Equal(14u, count);
				Assert.Equal(0, more);
				Assert.Equal(upload.Skip(5).Select(t => Convert.ToHexString(t.Id)), matched.Select(t => Convert.ToHexString(t.Id)));
			}
		}
	}
}
