// Stand-in for the RFID reader device, not its firmware. It answers the frames that src/reader.cs
// sends, over TCP 127.0.0.1:4001 and over a pseudo-terminal, computing each reply from the state it
// keeps, as ../shared/reader-protocol.md describes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zenmero.StandIn
{
	/// <summary>
	/// 阅读器场内的标签
	/// </summary>
	class FieldTag
	{
		public byte Type;
		public byte[] Id = new byte[8];
		public byte Flag;//0xC0 电池，0x10 信号强度，0x08 温度
		public byte Battery;
		public byte Rssi;
		public short Temperature;
		public byte[] Parameters = new byte[6];
		public byte[] User = new byte[256];
		public uint Password;//0 表示无密码
	}

	/// <summary>
	/// 阅读器设备的替身
	/// </summary>
	public class ReaderDevice : IDisposable
	{
		/// <summary>
		/// The library's fixed TCP port
		/// </summary>
		public const int Port = 4001;
		/// <summary>
		/// flag, major, minor, release of GetFirmwareVersion
		/// </summary>
		public static readonly byte[] FirmwareVersion = { 1, 3, 0, 9 };

		const byte RESPONSE = 0xE5;
		const byte COMPLETED = 0xE9;
		const byte REFUSED = 1;//校验和错误、无此标签、场强关闭或拒绝写入
		const byte UNKNOWN_PID = 2;

		/// <summary>
		/// A request that the reader says no to, with its status
		/// </summary>
		class Refused : Exception
		{
			public readonly byte Status;
			public Refused(byte status)
			{
				Status = status;
			}
		}

		private readonly List<FieldTag> tags = new List<FieldTag>();
		private readonly byte[] parameters = new byte[65536];
		private byte relay;
		private readonly byte trigger;
		private bool rfOn = true;
		private TimeSpan clockOffset = TimeSpan.Zero;
		private uint enteredPassword;
		private int tagCursor;//下一次 3C 从此标签开始
		private readonly List<byte[]> offline = new List<byte[]>();//13 字节: type, 08, time[3], ID[8]
		private int offlineBatch;//最后一次 45 交出的条数
		private readonly List<byte[]> idmList = new List<byte[]>();//10 字节: type, 08, ID[8]
		private readonly List<byte[]> idmResults = new List<byte[]>();
		private readonly TextWriter log;

		private TcpListener listener;
		private TcpClient client;
		private int master = -1;
		private int slave = -1;
		private volatile bool running;
		private Thread ptyThread;

		/// <summary>
		/// The pseudo-terminal's slave path: the serial port of link type 1 and the device of link type 3
		/// </summary>
		public string PtyPath { get; private set; }

		/// <summary>
		/// When above 0, each reply goes out in two halves this many ms apart, as a slow line or a split
		/// TCP segment brings it
		/// </summary>
		public int ReplyPause;

		/// <summary>
		/// Tags as TYPE:IDHEX[:BATTERY:RSSI:TEMPERATURE] (an empty field is not given), and --trigger N
		/// </summary>
		public ReaderDevice(string[] args, TextWriter log)
		{
			this.log = log;
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--trigger")
				{
					trigger = byte.Parse(args[++i]);
					continue;
				}
				string[] parts = args[i].Split(':');
				FieldTag tag = new FieldTag();
				tag.Type = byte.Parse(parts[0]);
				byte[] id = Convert.FromHexString(parts[1]);
				Array.Copy(id, tag.Id, Math.Min(id.Length, 8));
				if (parts.Length > 2 && parts[2] != "")
				{
					tag.Battery = byte.Parse(parts[2]);
					tag.Flag |= 0xC0;
				}
				if (parts.Length > 3 && parts[3] != "")
				{
					tag.Rssi = byte.Parse(parts[3]);
					tag.Flag |= 0x10;
				}
				if (parts.Length > 4 && parts[4] != "")
				{
					tag.Temperature = short.Parse(parts[4]);
					tag.Flag |= 0x08;
				}
				tags.Add(tag);
			}
		}

		/// <summary>
		/// Listens on TCP and opens the pseudo-terminal, each served by a thread of its own
		/// </summary>
		public void Start()
		{
			listener = new TcpListener(IPAddress.Loopback, Port);
			listener.Start();
			master = posix_openpt(O_RDWR | O_NOCTTY);
			if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
				throw new IOException("no pseudo-terminal");
			PtyPath = Marshal.PtrToStringAnsi(ptsname(master));
			// Held open so that the terminal stays up between one client and the next.
			slave = open(PtyPath, O_RDWR | O_NOCTTY);
			running = true;
			new Thread(ServeTcp) { IsBackground = true }.Start();
			ptyThread = new Thread(ServePty) { IsBackground = true };
			ptyThread.Start();
		}

		public void Dispose()
		{
			running = false;
			listener?.Stop();
			client?.Close();
			ptyThread?.Join();
			close(slave);
			close(master);
		}

		void ServeTcp()
		{
			while (running)
			{
				try
				{
					client = listener.AcceptTcpClient();
					using (client)
					{
						NetworkStream stream = client.GetStream();
						Serve(stream.Read, reply => stream.Write(reply, 0, reply.Length));
					}
				}
				catch (Exception)
				{
					// A closed client, or the listener stopped by Dispose
				}
			}
		}

		void ServePty()
		{
			while (running)
				Serve(ReadPty, reply => write(master, reply, reply.Length));
		}

		/// <summary>
		/// Waits for bytes on the pseudo-terminal, looking every 100 ms whether the stand-in is stopped
		/// </summary>
		int ReadPty(byte[] buffer, int offset, int count)
		{
			PollFd poller = new PollFd { fd = master, events = POLLIN };
			while (running)
			{
				if (poll(ref poller, 1, 100) > 0)
					return (int)read(master, ref buffer[offset], count);
			}
			return 0;
		}

		/// <summary>
		/// Reads frames (0xA5, station, L, then L bytes) and writes each reply, until the link closes
		/// </summary>
		void Serve(Func<byte[], int, int, int> read, Action<byte[]> write)
		{
			byte[] frame = new byte[258];
			while (ReadFully(read, frame, 0, 1))
			{
				if (frame[0] != 0xA5)
					continue;
				if (!ReadFully(read, frame, 1, 2) || !ReadFully(read, frame, 3, frame[2]))
					return;
				byte[] reply = Answer(frame, frame[2] + 3);
				if (ReplyPause > 0)
				{
					write(reply[..(reply.Length / 2)]);
					Thread.Sleep(ReplyPause);
					reply = reply[(reply.Length / 2)..];
				}
				write(reply);
			}
		}

		static bool ReadFully(Func<byte[], int, int, int> read, byte[] buffer, int offset, int count)
		{
			while (count > 0)
			{
				int got = read(buffer, offset, count);
				if (got <= 0)
					return false;
				offset += got;
				count -= got;
			}
			return true;
		}

		/// <summary>
		/// The reply to one request frame: RESPONSE with the data, or COMPLETED with a non-zero status
		/// </summary>
		byte[] Answer(byte[] frame, int length)
		{
			lock (this)
			{
				log.WriteLine("in  " + BitConverter.ToString(frame, 0, length));
				byte sum = 0;
				for (int i = 0; i < length; i++)
					sum += frame[i];
				byte pid = length > 3 ? frame[3] : (byte)0;
				byte[] reply;
				try
				{
					if (sum != 0 || length < 5)
						throw new Refused(REFUSED);
					byte[] payload = new byte[length - 5];
					Array.Copy(frame, 4, payload, 0, payload.Length);
					reply = Frame(RESPONSE, frame[1], pid, Handle(pid, payload));
				}
				catch (Refused refused)
				{
					reply = Frame(COMPLETED, frame[1], pid, new byte[] { refused.Status });
				}
				catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException)
				{
					reply = Frame(COMPLETED, frame[1], pid, new byte[] { REFUSED });
				}
				log.WriteLine("out " + BitConverter.ToString(reply));
				return reply;
			}
		}

		static byte[] Frame(byte flag, byte station, byte pid, byte[] data)
		{
			byte[] reply = new byte[data.Length + 5];
			reply[0] = flag;
			reply[1] = station;
			reply[2] = (byte)(data.Length + 2);
			reply[3] = pid;
			data.CopyTo(reply, 4);
			byte sum = 0;
			for (int i = 0; i < reply.Length - 1; i++)
				sum += reply[i];
			reply[reply.Length - 1] = (byte)(0 - sum);
			return reply;
		}

		/// <summary>
		/// The data of a RESPONSE reply, computed from the state and the request's payload p
		/// </summary>
		byte[] Handle(byte pid, byte[] p)
		{
			FieldTag tag;
			List<byte> data = new List<byte>();
			switch (pid)
			{
				case 0x21:
					tag = Writable(First());
					Array.Copy(p, 0, tag.Parameters, 0, 6);
					return Slice(tag.Id, 0, 4);
				case 0x22:
					tag = First();
					data.AddRange(Slice(tag.Id, 0, 4));
					data.AddRange(tag.Parameters);
					return data.ToArray();
				case 0x23:
					Array.Copy(p, 4, Writable(Find(p)).Parameters, 0, 6);
					return new byte[] { 0 };
				case 0x24:
					return Slice(Find(p).Parameters, 0, 6);
				case 0x25:
					Writable(Find(p)).Password = (uint)(p[4] << 24 | p[5] << 16 | p[6] << 8 | p[7]);
					return new byte[] { 0 };
				case 0x26:
					enteredPassword = (uint)(p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]);
					return new byte[] { 0 };
				case 0x27:
					tag = First();
					data.AddRange(Slice(tag.Id, 0, 4));
					data.AddRange(Slice(p, 0, 3));
					data.AddRange(User(tag, p, 0, false));
					return data.ToArray();
				case 0x28:
					tag = Writable(First());
					User(tag, p, 0, true);
					return Slice(tag.Id, 0, 4);
				case 0x29:
					return User(Find(p), p, 4, false);
				case 0x2A:
					User(Writable(Find(p)), p, 4, true);
					return new byte[] { 0 };
				case 0x2B:
				case 0x2C:
					tag = Writable(First());
					Array.Copy(p, 0, tag.Id, 0, 4);
					if (pid == 0x2B)
						Array.Copy(p, 4, tag.Parameters, 0, 6);
					return new byte[] { 0 };
				case 0x39:
					if (p[0] != 0)
					{
						DateTime now = Clock();
						foreach (FieldTag t in Field())
						{
							byte[] record = { t.Type, 8, (byte)((now.Year - 2008) << 4 | now.Month), (byte)(now.Day << 3 | now.Hour >> 2), (byte)((now.Hour & 3) << 6 | now.Minute), 0, 0, 0, 0, 0, 0, 0, 0 };
							t.Id.CopyTo(record, 5);
							offline.Add(record);
						}
					}
					return new byte[] { 0 };
				case 0x3C:
					List<FieldTag> field = Field();
					int n = Math.Min(10, Math.Max(0, field.Count - tagCursor));
					data.Add(0);
					data.Add((byte)n);
					data.Add((byte)(tagCursor + n < field.Count ? 1 : 0));
					for (int i = 0; i < n; i++)
					{
						tag = field[tagCursor + i];
						data.Add(tag.Type);
						data.AddRange(tag.Id);
						data.Add(tag.Flag);
						if ((tag.Flag & 0xC0) == 0xC0)
							data.Add(tag.Battery);
						if ((tag.Flag & 0x10) == 0x10)
							data.Add(tag.Rssi);
						if ((tag.Flag & 0x08) == 0x08)
						{
							data.Add((byte)(tag.Temperature >> 8));
							data.Add((byte)tag.Temperature);
						}
					}
					tagCursor = data[2] == 1 ? tagCursor + n : 0;
					return data.ToArray();
				case 0x40:
					idmList.Clear();
					return new byte[] { 0 };
				case 0x41:
					for (int i = 0; i < p[0]; i++)
						idmList.Add(Slice(p, 1 + i * 10, 10));
					return new byte[] { 0 };
				case 0x42:
				case 0x46:
					return new byte[] { 0 };
				case 0x60:
				case 0x62:
					rfOn = pid == 0x62;
					return new byte[] { 0 };
				case 0x75:
					rfOn = true;
					relay = 0;
					return new byte[] { 0 };
				case 0x43:
					idmResults.Clear();
					idmResults.AddRange(idmList.FindAll(r => Field().Exists(t => t.Id.AsSpan().SequenceEqual(r.AsSpan(2, 8)))));
					return new byte[] { 0 };
				case 0x44:
					return Batch(idmResults, 12, true);
				case 0x45:
					byte[] batch = Batch(offline, 10, false);
					offlineBatch = batch[1];
					return batch;
				case 0x47:
					offline.RemoveRange(0, offlineBatch);
					offlineBatch = 0;
					return new byte[] { 0 };
				case 0x48:
					clockOffset = new DateTime(p[0] + 2008, p[1], p[2], p[3], p[4], p[5]) - DateTime.Now;
					return new byte[] { 0 };
				case 0x49:
					DateTime clock = Clock();
					return new byte[] { (byte)(clock.Year - 2008), (byte)clock.Month, (byte)clock.Day, (byte)clock.Hour, (byte)clock.Minute, (byte)clock.Second };
				case 0x56:
					return new byte[] { trigger };
				case 0x57:
					relay = (byte)(relay & ~p[0] | p[1] & p[0]);
					return new byte[] { 0 };
				case 0x58:
					return new byte[] { relay };
				case 0x72:
					Array.Copy(p, 3, parameters, p[1] << 8 | p[2], p[0]);
					return new byte[] { 0 };
				case 0x73:
					data.AddRange(Slice(p, 0, 3));
					data.AddRange(Slice(parameters, p[1] << 8 | p[2], p[0]));
					return data.ToArray();
				case 0x74:
					if (p[0] > 7)
						throw new Refused(REFUSED);
					return new byte[] { 0 };
				case 0x7A:
					return FirmwareVersion;
				default:
					throw new Refused(UNKNOWN_PID);
			}
		}

		DateTime Clock()
		{
			return DateTime.Now + clockOffset;
		}

		/// <summary>
		/// The tags the reader sees: none while RF is off
		/// </summary>
		List<FieldTag> Field()
		{
			return rfOn ? tags : new List<FieldTag>();
		}

		FieldTag First()
		{
			List<FieldTag> field = Field();
			if (field.Count == 0)
				throw new Refused(REFUSED);
			return field[0];
		}

		/// <summary>
		/// The tag whose ID starts with the 4 bytes at the payload's start
		/// </summary>
		FieldTag Find(byte[] p)
		{
			FieldTag tag = Field().Find(t => t.Id[0] == p[0] && t.Id[1] == p[1] && t.Id[2] == p[2] && t.Id[3] == p[3]);
			if (tag == null)
				throw new Refused(REFUSED);
			return tag;
		}

		/// <summary>
		/// A tag with a password takes writes only after the last 26 gave that password
		/// </summary>
		FieldTag Writable(FieldTag tag)
		{
			if (tag.Password != 0 && tag.Password != enteredPassword)
				throw new Refused(REFUSED);
			return tag;
		}

		/// <summary>
		/// Reads or writes user memory by length, addrHi, addrLo (and the bytes) at p[at]
		/// </summary>
		static byte[] User(FieldTag tag, byte[] p, int at, bool write)
		{
			int addr = p[at + 1] << 8 | p[at + 2];
			if (addr + p[at] > tag.User.Length)
				throw new Refused(REFUSED);
			if (write)
				Array.Copy(p, at + 3, tag.User, addr, p[at]);
			return Slice(tag.User, addr, p[at]);
		}

		/// <summary>
		/// more, n and up to max records from the list; the list is consumed when take is set
		/// </summary>
		static byte[] Batch(List<byte[]> records, int max, bool take)
		{
			int n = Math.Min(max, records.Count);
			List<byte> data = new List<byte> { (byte)(records.Count > n ? 1 : 0), (byte)n };
			for (int i = 0; i < n; i++)
				data.AddRange(records[i]);
			if (take)
				records.RemoveRange(0, n);
			return data.ToArray();
		}

		static byte[] Slice(byte[] source, int start, int count)
		{
			byte[] part = new byte[count];
			Array.Copy(source, start, part, 0, count);
			return part;
		}

		const int O_RDWR = 2;
		const int O_NOCTTY = 0x100;
		const short POLLIN = 1;

		struct PollFd
		{
			public int fd;
			public short events;
			public short revents;
		}

		[DllImport("libc", SetLastError = true)]
		static extern int posix_openpt(int flags);
		[DllImport("libc")]
		static extern int grantpt(int fd);
		[DllImport("libc")]
		static extern int unlockpt(int fd);
		[DllImport("libc")]
		static extern IntPtr ptsname(int fd);
		[DllImport("libc")]
		static extern int open(string path, int flags);
		[DllImport("libc")]
		static extern int close(int fd);
		[DllImport("libc")]
		static extern int poll(ref PollFd fds, uint count, int timeout);
		[DllImport("libc")]
		static extern nint read(int fd, ref byte buffer, nint count);
		[DllImport("libc")]
		static extern nint write(int fd, byte[] buffer, nint count);
	}
}
