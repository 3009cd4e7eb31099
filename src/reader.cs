/*
 * Drives a tag reader over a serial port, a TCP connection on port 4001, or a USB library, using
 * one framed request/reply exchange per command. OpenReader stores the link type and opens that
 * channel, and SelectStation sets the station byte placed in every frame. Each command method
 * fills a send buffer: byte 0 is the count of bytes that follow, including one for the checksum,
 * and byte 1 is the command code. Packit then frames that buffer, waits for the reply and copies
 * its body into the caller's buffer, where the data begins at index 2. Identity-match upload and
 * offline-data download chain several commands in a fixed order. All state is static, so every
 * caller shares one link, and OpenReader must run before any command.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Runtime.InteropServices;//DLLImport
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Zenmero
{
    /// <summary>
    /// Every member is static. Packit reads commPort, tcpPort, portName, stationNum and linkType on
    /// each call, so changing them between calls redirects all later commands.
    /// </summary>
    public class Reader
    {
		/// <summary>
		/// 收发数据使用的串口
		/// </summary>
		private static SerialPort commPort = new SerialPort();
		/// <summary>
		/// 通讯连接建立后的同讯设备
		/// </summary>
		static TcpClient tcpPort;

		/// <summary>
		/// 网络连接使用的目标IP地址
		/// </summary>
		private static string portName;

		/// <summary>
		/// 同讯设备的ID
		/// </summary>
		private static byte stationNum = 0xff;

		/// <summary>
		/// 标志符当前选择的数据收发工具
		/// 1:使用串口，2：使用网络
		/// </summary>
		private static int linkType;//1：串口，2：网络
		/// <summary>
		/// Every tag ID is handled as 8 bytes. TagIds and OLTagId allocate arrays of this size, and
		/// the record parsers step over ID_LENGTH + 2 bytes per identity record.
		/// </summary>
		const byte ID_LENGTH = 8;//读者器的ID的字节数

		/*USB接口使用到的DLL import*/
		/// <summary>
		/// EasyUSB214x.dll 提供的USB232发送命令接口
		/// </summary>
		/// <param name="pipenum"></param>
		/// <param name="sendbuffer"></param>
		/// <param name="len"></param>
		/// <param name="waittime"></param>
		/// <returns></returns>
		[DllImport("..\\..\\EasyUSB214x.dll", EntryPoint = "WriteData214x")]
		private static extern int WriteData214x(int pipenum, byte[] sendbuffer, int len, int waittime);
		/// <summary>
		/// EasyUSB214x.dll 提供的USB232接收命令接口
		/// </summary>
		/// <param name="pipenum"></param>
		/// <param name="recbuffer"></param>
		/// <param name="len"></param>
		/// <param name="waittime"></param>
		/// <returns></returns>
		[DllImport("..\\..\\EasyUSB214x.dll", EntryPoint = "ReadData214x")]
		private static extern int ReadData214x(int pipenum, byte[] recbuffer, int len, int waittime);

		/// <summary>
		/// GetSdkVersion returns this string or the four byte parts below, so the two forms have to
		/// be edited together to stay in agreement.
		/// </summary>
		const string SDK_VERSION = "1.0.0.2";
		const byte SDK_VERSION_FLAG = 1;
		const byte SDK_VERSION_MAJOR = 0;
		const byte SDK_VERSION_MINOR = 0;
		const byte SDK_VERSION_RELEASE = 2;

		private static Version myVersion = new Version();//阅读器当前软件版本
		private static Version sdkVersion = new Version();//sdk版本

		/// <summary>
		/// Packit returns this when the USB library writes fewer bytes than the frame length. In
		/// that case nothing is read.
		/// </summary>
		const int SendError = 0x30;//发送错误

		// state
		const int state_active = 0x40;
		const int state_inactive = 0x41;
		const int state_sending = 0x42;
		const int state_reading = 0x43;


		//20140711 更新数据文档rev说明 添加新的tag类型
		const byte TAG_TYPE_1 = 1;
		const byte TAG_TYPE_2 = 2;	//新增
		const byte TAG_TYPE_3 = 3;	//新增
		const byte TAG_TYPE_4 = 4;	//新增
		const byte TAG_TYPE_5 = 5;	//新增
		const byte TAG_TYPE_6 = 6;	//新增
		const byte TAG_TYPE_7 = 7;	//新增
		const byte TAG_TYPE_8 = 8;	//新增
		const byte TAG_TYPE_9 = 9;	//新增
		const byte TAG_TYPE_10 = 10;	//新增

		//20180410 串口清空buffer
		const int PURGE_RXABORT = 0x00000002;
		const int PURGE_RXCLEAR = 0x00000008;
		const int PURGE_TXABORT = 0x00000001;
		const int PURGE_TXCLEAR = 0x00000004;

		/// <summary>
		/// Sets the size of Packit's frame and reply buffers and the modulus that CheckPack tests
		/// the byte sum against.
		/// </summary>
		const int MAX_PACKAGE_LENGTH = 256;//讯息包的最大长度

		const int USB_OK = (0);//表示未错误

		/// <summary>
		/// Packit and every command return this zero on success. Any other value is either one of
		/// the codes below or a status byte taken from the reader's reply.
		/// </summary>
		const int NFC_OK = (0);//表示一切操作正常（禁用）
		const int NFC_INVALID_PARAMETER = (1);

		const int nfc_command_error = (2);//发送不被识别的指令

		const int nfc_timeout = (-1);//通讯端口操作超时
		const int nfc_invalid_input  =  (-2); //输入的参数不在有效围内
		const int nfc_rs232_err  =  (-3);//232通讯清除通讯端口缓冲区错误
		/// <summary>
		/// Packit returns this when no reply is recognised. GetParameter also returns it when the
		/// reply does not echo the requested address.
		/// </summary>
		const int nfc_rx_aborted  =  (-15);//数据传输过程中有错误,字节数不正确	,CRC校验错误，序列号不正确等
		const int nfc_baud_returndefault  =  (-16);//返回时波特率修改为默认值
		const int nfc_buffer_overflow  =  (-17);//指向通讯端口串口接收缓冲区的指针为空，或空间不足
		const int nfc_ascii_mode_error  =  (-18);//ASCII模式不能执行该函数
		const int nfc_scanner_not_found  =  (-19);//未传入分配工产生的指针

		/// <summary>
		/// These are the only first reply bytes Packit accepts. Any other value at recv[0] makes
		/// Packit return nfc_rx_aborted.
		/// </summary>
		const byte RESPONSE = 0xE5;//应答标志
		const byte COMPLETED = 0xE9;//完成标志

		/// <summary>
		/// Each command code goes into send[1]. Packit copies it to frame byte 3 and compares it
		/// with byte 3 of a RESPONSE reply.
		/// </summary>
		const byte PID_SET_TAG_PARAMETER = 0x21;//配置标签的参数
		const byte PID_GET_TAG_PARAMETER = 0x22;//获取标签的参数
		const byte PID_SET_TAG_PARAMETER_WITH_ID = 0x23;//配置指定标签的参数
		const byte PID_GET_TAG_PARAMETER_WITH_ID = 0x24;//购取指定标签的参数
		const byte PID_SET_TAG_PASSWORD = 0x25;//设置标签的密码
		const byte PID_ENTER_TAG_PASSWORD = 0x26;//输入标签的密码
		const byte PID_READ_TAG_USER = 0x27;//读标签的用户数据
		const byte PID_WRITE_TAG_USER = 0x28;//写标签的用户数据
		const byte PID_READ_TAG_USER_WITH_ID = 0x29;//读标签的用户数据
		const byte PID_WRITE_TAG_USER_WITH_ID = 0x2a;//写指定标签的用户数据
		const byte PID_WRITE_TAG_ID_WITH_PARAMETER = 0x2b;//修改指定标签的ID
		const byte PID_WRITE_TAG_ID = 0x2c;//修改标签的ID

		//ISO15693 Logon
		const byte PID_OL_ENABLE = 0x39; //开启或关闭状态

		//collect device and set up main device
		const byte PID_COLLECT_DEVICE = 0x4e;//搜集身份的哨兵
		const byte PID_GET_DEVICE = 0x4f;//获取身份哨兵

		//身份匹配指令
		const byte PID_IDMATCH_START = 0x40;//开始身份批配
		const byte PID_IDMATCH_DATA = 0x41;//传输身份批配数据
		const byte PID_IDMATCH_END = 0x42;//结束身份批配

		const byte PID_IDM_GET_DATA_START = 0x43;//读取身份批配结果指令.新增此指令
		const byte PID_IDM_GET_DATA = 0x44;//读取身份批配结果指令
		const byte PID_OL_GET_DATA = 0x45;//读取离线上传结果指令
		const byte PID_OL_END_DATA = 0x46;//结束离线数据上传
		const byte PID_OL_ACK_DATA = 0x47;//确认离线数据上传		
		const byte PID_SET_DATE_TIME = 0x48;//设置系统日期时间
		const byte PID_GET_DATE_TIME = 0x49;//读取系统日期时间

		const byte PID_STOP_RFWORK = 0x60;//停止场强
		const byte PID_START_RFWORK = 0x62;//开启场强


		const byte PID_GET_BUFF_DATA = 0x3c;//读取阅读器缓存区的标签数据。用于实时监控
		const byte PID_GET_TRIGER_STATE = 0x56;//获取阅读器触发输入的状态。用于实时监控
		const byte PID_SET_RELAY_STATE = 0x57;//设置阅读器继电器的状态
		const byte PID_GET_RELAY_STATE = 0x58;//读取阅读器继电器的状态。用于实时监控

		const byte PID_SET_PARAMETER = 0x72;//设置阅读器的参数
		const byte PID_GET_PARAMETER = 0x73;//读取阅读器参数
		const byte PID_SET_BAUDRATE = 0x74;//设置波特率
		const byte PID_RESET_READER = 0x75;//复位阅读器
		const byte PID_GET_FIRMWARE_VERSION = 0x7A;//读取阅读器固件的版本信息（GET_VERSION）


		//版本结构体
		public class Version
		{
			/// <summary>
			/// The four bytes of a dotted version. GetFirmwareVersion fills them from reply data
			/// bytes 2 to 5, and GetSdkVersion fills them from the SDK constants.
			/// </summary>
			private byte flag;
			private byte major;
			private byte minor;
			private byte release; 

			public byte Flag
			{
				get
				{
					return flag;
				}
				set
				{
					flag = value;
				}
			}

			public byte Major
			{
				get
				{
					return major;
				}
				set
				{
					major = value;
				}
			}

			public byte Minor
			{
				get
				{
					return minor;
				}
				set
				{
					minor = value;
				}
			}

			public byte Release
			{
				get
				{
					return release;
				}
				set
				{
					release = value;
				}
			}
		}

		//获取所有标签时，检查CRC校验和
		static int CheckPack(byte[] Pack)
		{

			// Sums the first Pack[2] + 3 bytes (start byte, station, length byte and body) and
			// returns 0 when the sum is a multiple of 256, otherwise 1. A frame built by Packit
			// passes, because its checksum byte brings the total to a multiple of 256.
			int loop = 0;
			int checkSum = 0;
			int len;

			len = Pack[2] + 3;

			while (loop < (len))
			{
				checkSum += Pack[loop++];
			}

			if (checkSum % MAX_PACKAGE_LENGTH == 0)
				return 0;
			return 1;
		}

		/// <summary>
		/// 获取阅读器所有获取以上标签类型
		/// </summary>
		public class TagIds
		{
			private byte tagType;//0x01 ISO14443A 符合PICCA类型；0x02 ISO14443B 符合PICCB类型
			private byte length;//ID的字节数
			/// <summary>
			/// GetTagIds tests bits of this byte to decide which optional bytes (battery, RSSI,
			/// temperature) follow the ID in a record.
			/// </summary>
			private byte flag;//通讯状态，随机干扰，高温度，低温度
			private byte rssi;//信号强度
			private byte battery;//电池电量
			private Int16 temperature;//温度（C）
			private byte[] id;//标签的ID值

			public byte TagType
			{
				get
				{
					return tagType;
				}
				set
				{
					tagType = value;
				}
			}

			public byte Length
			{
				get
				{
					return length;
				}
				set
				{
					length = value;
				}
			}

			public byte Flag
			{
				get
				{
					return flag;
				}
				set
				{
					flag = value;
				}
			}

			public byte RSSI
			{
				get
				{
					return rssi;
				}
				set
				{
					rssi = value;
				}
			}
			public byte Battery
			{
				get
				{
					return battery;
				}
				set
				{
					battery = value;
				}
			}
			public Int16 Temperature
			{
				get
				{
					return temperature;
				}
				set
				{
					temperature = value;
				}
			}
			public byte[] Id
			{
				get
				{
					return id;
				}
				set
				{
					id = value;
				}
			}

			/// <summary>
			/// Id starts as a zero-filled 8-byte array so the parsers can fill it in place. Flag,
			/// RSSI and Temperature keep their zero defaults when the reply has no such bytes.
			/// </summary>
			public TagIds()
			{
				tagType = 0;
				length = 0;
				battery = 0;
				id = new byte[ID_LENGTH];
			}
		}

		/// <summary>
		/// OL数据信息
		/// </summary>
		public class OLTagId
		{
			private DateTime dateTime;
			private byte tagType;
			private byte[] id;

			public DateTime DateTime
			{
				get
				{
					return dateTime;
				}
				set
				{
					dateTime = value;
				}
			}

			public byte TagType
			{
				get
				{
					return tagType;
				}
				set
				{
					tagType = value;
				}
			}

			public byte[] Id
			{
				get
				{
					return id;
				}
				set
				{
					id = value;
				}
			}

			public OLTagId()
			{
				// new DateTime() is midnight on 1 January of year 1. GetOLData builds the record's
				// time by adding decoded offsets to this value.
				dateTime = new DateTime();
				tagType = 0;
				id = new byte[ID_LENGTH];
			}
		}

		/// <summary>
		/// 身份匹配设备数据结构
		/// </summary>
		public class Device
		{
			private int Id;//设备的ID号
			private int SuperiorDeviceId;//上级设备的ID号，若为主设备该值为255
			private byte Flag;//当前设备的状态标志，包括离线数据、标签少于250枚，等等
			private byte NetworkFlag;//网络状态标志0：网络正常，1：断线，2：连接设备故障
			private byte BatteryValue;//电池电量，以百分数表示
			private int AntennaValue;//当前天线能量值，0~2779（单位mV）
		}

		/// <summary>
		/// 发信与收信合样片
		/// </summary>
		/// <param name="recv"></param>
		/// <param name="receive"></param>
		private static void CopyResponse(byte[] recv, byte[] receive)
		{
			// Copies reply bytes from index 2 onward, so receive[0] is the length byte, receive[1]
			// the byte after it, and receive[2] the first data byte. The count is recv[2], clipped
			// to receive's length and to recv's length minus 2. Example: recv[2] = 6 copies
			// recv[2..7], which leaves out recv[8], the checksum.
			int n = Math.Min(recv[2], Math.Min(receive.Length, recv.Length - 2));
			for (int i = 0; i < n; i++)
				receive[i] = recv[i + 2];
		}

		/// <summary>
		/// Performs one request/reply exchange on the link chosen by linkType. send[0] must be at
		/// most 253 and send[send[0]] should be zero, because that byte is added to the checksum
		/// before the checksum overwrites it. The ref on receive is never reassigned; the reply is
		/// copied into the caller's array. Returns 0 for a RESPONSE reply, the status byte for a
		/// COMPLETED reply, and 1, SendError or nfc_rx_aborted on failure.
		/// </summary>
		static int Packit(byte[] send, ref byte[] receive)//发送Pack数据包
		{

			byte sum = 0;
			byte[] cmd = new byte[MAX_PACKAGE_LENGTH];
			byte[] recv = new byte[MAX_PACKAGE_LENGTH];
			// The frame is the start byte, the station byte, the length byte and then send[0] more
			// bytes. Example: send[0] = 2 gives five bytes: A5, station, 02, PID, checksum.
			int Framelen = 3 + send[0];
			int checkloop = send[0];

			cmd[0] = 0xA5;			
			cmd[1] = stationNum;

			sum += cmd[0];
			sum += cmd[1];
			// Walks from index send[0] down to 0, copying send into cmd[2..] and summing into a
			// byte that wraps modulo 256.
			while (checkloop >= 0)
			{
				cmd[checkloop + 2] = send[checkloop];
				sum += send[checkloop];
				checkloop--;
			}
			// Writes the two's complement of the byte sum, so all frame bytes add up to a multiple
			// of 256. Example: ResetReader at station 0xFF sums to 0x1B, giving a checksum of
			// 0xE5.
			cmd[send[0] + 2] = (byte)((sum ^ 0xff) + 1);

			int len = 0;
			switch (linkType)
			{
				case 1://采用COM口（串口）
					commPort.Write(cmd, 0, Framelen);

					// Waits 64 ms before reading. The first Read asks for up to 3 header bytes and
					// blocks up to ReadTimeout (4 s, set in OpenReader); it throws
					// TimeoutException if nothing arrives.
					Thread.Sleep(0x40);
					int count = 0;
					len = commPort.Read(recv, 0, 3);
					count = len;

					// Allows up to five more 64 ms waits to complete the 3-byte header, because
					// Read can return fewer bytes than requested.
					for (int loopTimes = 0; loopTimes < 5; loopTimes++)
					{
						Thread.Sleep(0x40);
						len = commPort.Read(recv, count, 3 - count);
						count += len;
						if (count >= 3)
							break;
					}
					// recv[2] covers every byte after the header, checksum included. A Read may
					// return fewer bytes than asked, so it is called until all of them are in.
					int bodyLength = Math.Min(recv[0x2], recv.Length - 3);
					for (count = 0; count < bodyLength; count += len)
						len = commPort.Read(recv, 0x3 + count, bodyLength - count);

					// A RESPONSE reply counts only if it echoes the PID sent (cmd[3]). A COMPLETED
					// reply is taken whatever its PID, and its status byte recv[4] becomes the
					// return value. If the reply is neither, the method falls through and returns
					// nfc_rx_aborted.
					if ((recv[0] == RESPONSE && recv[3] == cmd[3]) || (recv[0] == COMPLETED))//接收的数据有效
					{
						if (recv[0] == COMPLETED)//根据收发的指令是否有完成标志位返回正确数据
						{
							CopyResponse(recv, receive);
							return recv[0x4];

						}
						else//收到为RESPONSE时，
							//因未同步，有可能显示无效，导致无读写卡，严重，或读UID,写UID官无效
						{
							CopyResponse(recv, receive);
							return 0;
						}
					}
					break;
				case 2://采用网络连接的模式
					// Reconnects to the stored address on port 4001 if the link has dropped.
					// tcpPort must already exist, which OpenReader with link type 2 ensures.
					if (!tcpPort.Connected)
					{
						IPAddress targetIP = IPAddress.Parse(portName);
						tcpPort.Connect(targetIP, 4001);
					}
					NetworkStream sm = tcpPort.GetStream();
					// A stream that cannot be written or read returns 1, not one of the nfc_
					// codes.
					if (sm.CanWrite)
					{
						sm.Write(cmd, 0, Framelen);
					}
					else
						return 1;

					// Reads until the header and the recv[2] bytes after it are in, up to 256, as
					// a reply may come in several TCP segments. A closed link ends the reading.
					if (sm.CanRead)
					{
						int got = 0;
						// recv[2] is still zero until the header arrives, so the bound grows after
						// the first Read. Example: a first Read of 5 bytes with recv[2] = 6 gives
						// got = 5 < 9, so reading continues.
						while (got < 3 + recv[2] && (len = sm.Read(recv, got, MAX_PACKAGE_LENGTH - got)) > 0)
							got += len;
					}
					else
						return 1;

					if ((recv[0] == RESPONSE && recv[3] == cmd[3]) || (recv[0] == COMPLETED))
					{
						if (recv[0] == COMPLETED)
						{
							CopyResponse(recv, receive);
							return recv[4];

						}
						else//收到为RESPONSE时，
							//因未同步，有可能显示无效，导致无读写卡，严重，或读UID,写UID官无效
						{
							CopyResponse(recv, receive);
							return 0;
						}
					}
					break;
				case 3://采用USB连接的模式
					// Writes the whole frame to pipe 1 of the USB library. A short write returns
					// SendError before any read is attempted.
					len = WriteData214x(1, cmd, Framelen, 1000);
					if (len != Framelen)
					{
						return SendError;
					}

					// Reads up to 256 bytes from pipe 0 in a single call. The checks below then
					// look at recv's bytes.
					len = ReadData214x(0, recv, MAX_PACKAGE_LENGTH, 3000);

					if ((recv[0] == RESPONSE && recv[3] == cmd[3]) || (recv[0] == COMPLETED))
					{
						if (recv[0] == COMPLETED)
						{
							CopyResponse(recv, receive);
							return recv[4];
						}
						else
						{
							CopyResponse(recv, receive);
							return 0;
						}
					}
					break;
				default:
					break;
			}
			// Reached when linkType is unknown (including 0 before OpenReader is called) or when
			// the reply is neither an echoed RESPONSE nor a COMPLETED reply.
			return nfc_rx_aborted;
		}

		/// <summary>
		/// “选择”阅读器站地址
		/// </summary>
		/// <param name="StationNum"></param>
		/// <returns></returns>
		public static int SelectStation(byte StationNum)
		{
			// The new byte goes into cmd[1] of every later frame and into its checksum. Until this
			// is called, the station is 0xFF.
			stationNum = StationNum;
			return NFC_OK;
		}

		/// <summary>
		/// 打开阅读器 链接通道
		/// </summary>
		/// <param name="LinkType"></param>
		/// <param name="PortName"></param>
		/// <returns></returns>
		public static int OpenReader(byte LinkType, string PortName)
		{
			// linkType is stored even when it is not 1, 2 or 3. Packit then takes its default
			// branch and returns nfc_rx_aborted.
			linkType = LinkType;
			switch (linkType)
			{
				case 1:
					// Serial link: 9600 baud and 8 data bits, with other settings left at the
					// SerialPort defaults. Open throws if the port name does not exist or the port
					// is already in use.
					commPort.PortName = PortName;//将端口参数传入端口名称
					commPort.BaudRate = 9600;//设置波特率
					commPort.ReadBufferSize = 2048;
					commPort.DataBits = 8;//数据位为八位  
					commPort.ReadTimeout = 4000;//20131209-Modify Datebase->100 to 10xs
					commPort.Open();//打开串口
					break;
				case 2:
					// portName keeps the address for Packit's reconnects. IPAddress.Parse throws
					// on text that is not an IP address, and Connect throws if the reader cannot
					// be reached.
					portName = PortName;
					tcpPort = new TcpClient();
					if (!tcpPort.Connected)
					{
						IPAddress targetIP = IPAddress.Parse(PortName);
						tcpPort.Connect(targetIP, 4001);
					}
					break;
				// The USB link needs no opening here, because Packit calls the library directly.
				// NFC_OK is returned whatever the link type.
				case 3:
					break;
			}
			return NFC_OK;
		}

		/// <summary>
		/// 关闭阅读器
		/// </summary>
		/// <returns></returns>
		public static int CloseReader()
		{
			// Closes only the channel of the current link type. Link type 2 requires that
			// OpenReader has already created tcpPort.
			switch (linkType)
			{
				case 1:
					commPort.Close();
					break;
				case 2:
					tcpPort.Close();
					break;
				case 3:
					break;
			}
			return NFC_OK;
		}

		/// <summary>
		/// 修改设备波特率
		/// </summary>
		/// <param name="BaudRate"></param>
		/// <returns></returns>
		public static int SetBaudRate(int BaudRate)
		{
			byte[] send = new byte[5];
			send[0] = 0x03;
			send[1] = PID_SET_BAUDRATE;

			byte[] receive = new byte[128];
			int rate;

			// Accepts either a code from 0 to 7 or the baud value itself, and both map to the same
			// code and rate. Example: 3 or 19200 sends code 0x03 and later sets 19200 on the host
			// port. Any other value returns nfc_invalid_input without sending anything.
			switch (BaudRate)
			{
				case 0:
				case 2400:
					rate = 2400;
					send[2] = 0x00;
					break;
				case 1:
				case 4800:
					rate = 4800;
					send[2] = 0x01;
					break;
				case 2:
				case 9600:
					rate = 9600;
					send[2] = 0x02;
					break;
				case 3:
				case 19200:
					rate = 19200;
					send[2] = 0x03;
					break;
				case 4:
				case 38400:
					rate = 38400;
					send[2] = 0x04;
					break;
				case 5:
				case 57600:
					rate = 57600;
					send[2] = 0x05;
					break;
				case 6:
				case 115200:
					rate = 115200;
					send[2] = 0x06;
					break;
				case 7:
				case 230400:
					rate = 230400;
					send[2] = 0x07;
					break;
				default:
					return nfc_invalid_input;
			}

			int status;
			status = Packit(send, ref receive);

			if (status != NFC_OK)
				return status;

			// The host port changes only after the reader has accepted the command, so both ends
			// switch together. commPort is changed whatever the link type.
			commPort.BaudRate = rate;
			// The first data byte of the reply is returned as the status.
			status = receive[2];
			return status;
		}

		/// <summary>
		/// 设置阅读器的参数区
		/// </summary>
		/// <param name="Addr"></param>
		/// <param name="Count"></param>
		/// <param name="Parameters"></param>
		/// <returns></returns>
		public static int SetParameter(int Addr, byte Count, byte[] Parameters)
		{
			// Count must be at most 63, because Packit also reads send[Count + 5], and for Count =
			// 64 that index is past this 69-byte buffer.
			byte[] send = new byte[5 + 64];
			// The length byte counts the PID, Count, two address bytes, the data and the checksum.
			// Example: Count 4 gives 9.
			send[0] = (byte)(Count + 5);
			send[1] = PID_SET_PARAMETER;
			send[2] = Count;
			// The address is sent high byte first and only its low 16 bits are used. Example:
			// 0x0123 sends 0x01 then 0x23.
			send[3] = (byte)(Addr >> 8);
			send[4] = (byte)Addr;

			int loop = 0;
			while (loop < Count)
			{
				send[loop + 5] = Parameters[loop];
				loop++;
			}

			byte[] receive = new byte[128];

			int status;
			status = Packit(send, ref receive);

			if (status != NFC_OK)
				return status;
			
			return receive[2];
		}

		/// <summary>
		/// 读取阅读器的参数。
		/// </summary>
		/// <param name="Addr">表示参数存放的首地址</param>
		/// <param name="Count">表示需要读出的参数的字节数</param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static int GetParameter(int Addr, byte Count, ref byte[] value)
		{
			byte[] send = new byte[6];
			// The length 5 covers the PID, Count, two address bytes and the checksum.
			send[0] = 5;
			send[1] = PID_GET_PARAMETER;
			send[2] = Count;
			send[3] = (byte)(Addr >> 8);
			send[4] = (byte)Addr;

			byte[] receive = new byte[128];

			int status;
			status = Packit(send, ref receive);
			if (status != NFC_OK)
				return status;

			// The reply must echo both address bytes in receive[3] and receive[4]; otherwise no
			// data is copied.
			if ((byte)(Addr >> 8) != receive[3])
				return nfc_rx_aborted;
			if ((byte)Addr != receive[4])
				return nfc_rx_aborted;
			// Data starts at receive[5]. value must hold Count bytes, and Count can be at most 123
			// before receive's 128 bytes run out.
			for (int loop = 0; loop < Count; loop++)
			{
				value[loop] = receive[loop + 5];
			}
			return NFC_OK;
		}

		/// <summary>
		/// 重置阅读器
		/// </summary>
		/// <returns></returns>
		public static int ResetReader()
		{
			byte[] send = new byte[5];
			send[0] = 0x02;
			send[1] = PID_RESET_READER;

			byte[] receive = new byte[128];

			int status;
			status = Packit(send, ref receive);

			if (status != NFC_OK)
			{
				return status;
			}

			// After a reset, a serial link is returned to 9600 baud and closed, so OpenReader must
			// run again before the next command. A TCP link is left open.
			switch (linkType)
			{
				case 1:
					commPort.BaudRate = 9600;
					commPort.Close();
					break;
			}
			return NFC_OK;
		}

		//set RF off(stop RFWORK)
		public static int StopRFwork()
		{
			// Only Packit's status is returned. The reply's data is not read.
			byte[] send = new byte[5];
			send[0] = 0x02;
			send[1] = PID_STOP_RFWORK;

			byte[] receive = new byte[128];

			int status;
			status = Packit(send, ref receive);

			if (status != NFC_OK)
			{
				return status;
			}

			return NFC_OK;
		}

		//set RF on(start RFWORK)
		public static int StartRFwork()
		{
			// Only Packit's status is returned. The reply's data is not read.
			byte[] send = new byte[5];
			send[0] = 0x02;
			send[1] = PID_START_RFWORK;

			byte[] receive = new byte[128];

			int status;
			status = Packit(send, ref receive);

			if (status != NFC_OK)
			{
				return status;
			}

			return NFC_OK;
		}

		/// <summary>
		/// 得到阅读器的版本信息
		/// </summary>
		/// <param name="version"></param>
		/// <returns></returns>
		public static int GetFirmwareVersion(ref Version version)
		{
			// version must be an existing object, because it is filled in place from reply data
			// bytes 2 to 5.
			byte[] send = new byte[128];
			send[0] = 2;
			send[1] = PID_GET_FIRMWARE_VERSION;

			byte[] receive = new byte[256];
			int status = NFC_OK;

			status = Packit(send, ref receive);
			
			if (status != NFC_OK)
				return status;

			version.Flag = receive[2];
			version.Major = receive[3];
			version.Minor = receive[4];
			version.Release = receive[5];

			return status;
		}

		/// <summary>
		/// 得到阅读器的版本信息
		/// </summary>
		/// <param name="version"></param>
		/// <returns></returns>
		public static int GetFirmwareVersion(ref string version)
		{
			byte[] send = new byte[128];
			send[0] = 2;
			send[1] = PID_GET_FIRMWARE_VERSION;

			byte[] receive = new byte[256];
			int status = NFC_OK;

			status = Packit(send, ref receive);
			
			if (status != NFC_OK)
				return status;

			Version V = new Version();
			V.Flag = receive[2];
			V.Major = receive[3];
			V.Minor = receive[4];
			V.Release = receive[5];
			
			version = V.Flag + "." + V.Major + "." + V.Minor + "." + V.Release;
			return NFC_OK;
		}

		/// <summary>
		/// 调用sdk版本信息 返回string
		/// </summary>
		/// <param name="version"></param>
		/// <returns>internal version for SDK</returns>
		public static int GetSdkVersion(ref string version)
		{
			// Needs no reader link and always succeeds.
			version = SDK_VERSION;
			return NFC_OK;
		}

		/// <summary>
		/// 调用sdk版本信息 返回Version结构数据
		/// </summary>
		/// <param name="version"></param>
		/// <returns></returns>
		public static int GetSdkVersion(ref Version version)
		{
			// version must be an existing object, because its four parts are overwritten.
			version.Flag = SDK_VERSION_FLAG;
			version.Major = SDK_VERSION_MAJOR;
			version.Minor = SDK_VERSION_MINOR;
			version.Release = SDK_VERSION_RELEASE;
			return NFC_OK;
		}

		/// <summary>
		/// 读取阅读器缓冲区标签数据。
		/// 返回的数据的最大个数取决于阅读器缓存器的大小。
		/// 返回数据的个数不超过缓存器数据个数。
		/// 当用户不能确定缓存器的大小，可使用本命令与自循环命令。
		/// </summary>
		/// <param name="dataFlag"></param>
		/// <param name="count"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static int GetTagIds(ref byte dataFlag, ref uint count, ref List<TagIds> value)
		{
			byte[] send = new byte[5];
			// The length 4 covers the PID, the two fixed argument bytes 0x02 and 0xFF, and the
			// checksum.
			send[0] = 0x04;
			send[1] = PID_GET_BUFF_DATA;
			send[2] = 0x02;
			send[3] = 0xff;

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];
			byte notEmptyflag = 1;
			uint received = 0;

			int status;
			// Repeats the request while the reader reports more data and fewer than count records
			// have arrived. If count is 0, nothing is sent and dataFlag comes from the untouched
			// zero buffer.
			while (notEmptyflag > 0 && received < count)
			{
				status = Packit(send, ref receive);
				if (status != NFC_OK)
				{
					return status;
				}
				// receive[3] is the number of records in this packet and receive[4] the more-data
				// flag. Records start at receive[5].
				received += receive[0x3];
				notEmptyflag = receive[0x4];
				int iLoop = 5;
				// Each record is a type byte, 8 ID bytes, a flag byte and then the optional bytes
				// the flag selects. The loop stops early if the next fixed part would run past the
				// buffer.
				for (int i = 0; i < receive[0x3] && iLoop + ID_LENGTH + 2 <= receive.Length; i++)
				{
					TagIds temp = new TagIds();
					temp.TagType = receive[iLoop];
					temp.Length = ID_LENGTH;
					temp.Flag = receive[iLoop + ID_LENGTH + 1];

					for (int jloop = 0; jloop < temp.Length; jloop++)
					{
						temp.Id[jloop] = receive[iLoop + jloop + 1];
							
					}
					iLoop += ID_LENGTH + 2;
					// A battery byte follows only if both top bits (0xC0) are set, then an RSSI
					// byte for bit 0x10, then a two-byte temperature for bit 0x08, in that order.
					// Example: flag 0xD8 sets all three, so the record is 10 + 1 + 1 + 2 = 14
					// bytes.
					if ((temp.Flag & 0xc0) == 0xc0 && iLoop < receive.Length)
					{
						temp.Battery = receive[iLoop++];
					}
					if ((temp.Flag & 0x10) == 0x10 && iLoop < receive.Length)
					{
						temp.RSSI = receive[iLoop++];
					}
					if ((temp.Flag & 0x08) == 0x08 && iLoop + 1 < receive.Length)
					{
						// The high byte comes first, and C# evaluates left to right. Example:
						// 0x01, 0x2C gives 300. The cast to short makes raw values above 32767
						// negative.
						temp.Temperature = (short)((receive[iLoop++] * 256) + receive[iLoop++]);
					}
					value.Add(temp);
				}
			}

			// count returns the total the reader reported, which can exceed the requested count by
			// part of the last packet.
			count = received;
			dataFlag = receive[0x4];

			return NFC_OK;
		}

		/// <summary>
		/// 设置标签的参数
		/// </summary>
		/// <param name="ID"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static int SetTagParameter(ref byte[] ID, byte[] value)
		{
			// Sends six parameter bytes with no ID (length 8: PID, 6 bytes, checksum). The first
			// four reply data bytes are then written into ID, which must hold at least four.
			byte[] sendbuf = new byte[16];
			sendbuf[0] = 0x08;
			sendbuf[1] = PID_SET_TAG_PARAMETER;

			for (int i = 0; i < 6; i++)//设置值    
			{
				sendbuf[2 + i] = value[i];
			}

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];
			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			for (int loop = 0; loop < 4; loop++)
			{
				ID[loop] = receive[2 + loop];
			}

			return NFC_OK;
		}

		/// <summary>
		/// 设置指定标签的参数
		/// </summary>
		/// <param name="ID"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static int SetTagParameter(byte[] ID, byte[] value)
		{
			byte[] sendbuf = new byte[16];

			// The length 0x0C covers the PID, 4 ID bytes, 6 parameter bytes and the checksum.
			sendbuf[0] = 0x0c;
			sendbuf[1] = PID_SET_TAG_PARAMETER_WITH_ID;

			for (int j = 0; j < 4; j++)//ID号作为第 3-6个byte
			{
				sendbuf[2 + j] = ID[j];
			}

			for (int i = 0; i < 6; i++)//设置值
			{
				sendbuf[6 + i] = value[i];
			}

			// CopyResponse clips the reply to this 16-byte buffer.
			byte[] receive = new byte[16];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;
			
			return NFC_OK;
		}

		/// <summary>
		/// 获取指定标签的参数
		/// </summary>
		/// <param name="ID"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static int GetTagParameter(ref byte[] ID, ref byte[] value)
		{
			byte[] sendbuf = new byte[16];
			sendbuf[0] = 0x02;
			sendbuf[1] = PID_GET_TAG_PARAMETER;

			byte[] receive = new byte[16];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			// In the reply, the 4 ID bytes come first and the 6 parameter bytes follow at
			// receive[6..11].
			for (int j = 0; j < 4; j++)
			{
				ID[j] = receive[2 + j];
			}
			for (int i = 0; i < 6; i++)
			{
				value[i] = receive[6 + i];
			}
			return NFC_OK;
		}

		/// <summary>
		/// 获取指定标签的参数
		/// </summary>
		/// <param name="ID"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static int GetTagParameter(byte[] ID, ref byte[] value)
		{
			byte[] sendbuf = new byte[16];

			// The length 6 covers the PID, 4 ID bytes and the checksum. The reply carries only the
			// 6 parameter bytes, starting at receive[2].
			sendbuf[0] = 0x06;
			sendbuf[1] = PID_GET_TAG_PARAMETER_WITH_ID;

			for (int j = 0; j < 4; j++)//ID号作为第 3-6个byte
			{
				sendbuf[2 + j] = ID[j];
			}

			byte[] receive = new byte[16];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;
			for (int i = 0; i < 6; i++)
			{
				value[i] = receive[2 + i];
			}
			return NFC_OK;
		}

		/// <summary>
		/// 读取指定标签内指定地址的数据内容
		/// </summary>
		/// <param name="ID">指定标签的ID</param>
		/// <param name="Addr">读标签的首地址</param>
		/// <param name="length">要读标签的字节数</param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static int ReadTagUser(byte[] ID, uint Addr, byte length, ref byte[] value)
		{
			byte[] sendbuf = new byte[128];
			// The length 9 covers the PID, 4 ID bytes, the byte count, two address bytes and the
			// checksum.
			sendbuf[0] = 0x09;
			sendbuf[1] = PID_READ_TAG_USER_WITH_ID;

			for (int j = 0; j < 4; j++)
			{
				sendbuf[2 + j] = ID[j];//ID号作为第 3-6个byte
			}
			sendbuf[6] = length;
			sendbuf[7] = (byte)(Addr >> 8);
			sendbuf[8] = (byte)(Addr);

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			// value must hold length bytes, which are copied from the first data byte on.
			for (int i = 0; i < length; i++)
			{
				value[i] = receive[2 + i];
			}

			return NFC_OK;
		}

		/// <summary>
		/// 读取指定标签内指定地址的数据内容
		/// </summary>
		/// <param name="ID"></param>
		/// <param name="Addr"></param>
		/// <param name="length"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static int ReadTagUser(ref byte[] ID, uint Addr, byte length, ref byte[] value)
		{
			byte[] sendbuf = new byte[128];

			// The length 5 covers the PID, the byte count, two address bytes and the checksum. The
			// reply identifies the tag that answered.
			sendbuf[0] = 0x05;
			sendbuf[1] = PID_READ_TAG_USER;
			sendbuf[2] = length;
			sendbuf[3] = (byte)(Addr >> 8);
			sendbuf[4] = (byte)(Addr);

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;
			for (int j = 0; j < 4; j++)
			{
				ID[j] = receive[2 + j];
			}
			// The data starts at receive[9]. Bytes 6 to 8 of receive, between the ID and the data,
			// are not read.
			for (int i = 0; i < length; i++)
			{
				value[i] = receive[9 + i];
			}
			return NFC_OK;
		}

		/// <summary>
		/// 写指定标签内指定地址的数据内容。
		/// </summary>
		/// <param name="ID"></param>
		/// <param name="Addr"></param>
		/// <param name="length"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static int WriteTagUser(byte[] ID, uint Addr, byte length, byte[] value)
		{
			byte[] sendbuf = new byte[128];

			// The length byte counts the PID, 4 ID bytes, the count, two address bytes, the data
			// and the checksum. Because Packit reads sendbuf[9 + length], length must be at most
			// 118.
			sendbuf[0] = (byte)(9 + length);
			sendbuf[1] = PID_WRITE_TAG_USER_WITH_ID;

			for (int j = 0; j < 4; j++)
			{
				sendbuf[2 + j] = ID[j];
			}
			sendbuf[6] = length;
			sendbuf[7] = (byte)(Addr >> 8);
			sendbuf[8] = (byte)(Addr);

			for (int i = 0; i < length; i++)
			{
				sendbuf[9 + i] = value[i];
			}

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			return NFC_OK;
		}

		/// <summary>
		/// 写指定标签内指定地址的数据内容。
		/// </summary>
		/// <param name="ID"></param>
		/// <param name="Addr"></param>
		/// <param name="length"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static int WriteTagUser(ref byte[] ID, uint Addr, byte length, byte[] value)
		{
			byte[] sendbuf = new byte[128];

			// The length byte counts the PID, the count, two address bytes, the data and the
			// checksum. Because Packit reads sendbuf[5 + length], length must be at most 122.
			sendbuf[0] = (byte)(5 + length);
			sendbuf[1] = PID_WRITE_TAG_USER;
			sendbuf[2] = length;
			sendbuf[3] = (byte)(Addr >> 8);
			sendbuf[4] = (byte)(Addr);

			for (int i = 0; i < length; i++)
			{
				sendbuf[5 + i] = value[i];
			}

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			// The ID of the tag that was written comes back as the first four data bytes.
			for (int j = 0; j < 4; j++)
			{
				ID[j] = receive[2 + j];
			}

			return NFC_OK;
		}

		/// <summary>
		/// 写标签的ID
		/// </summary>
		/// <param name="ID"></param>
		/// <returns></returns>
		public static int WriteTagID(byte[] ID)
		{
			byte[] sendbuf = new byte[16];

			// The length 6 covers the PID, 4 ID bytes and the checksum.
			sendbuf[0] = 0x06;
			sendbuf[1] = PID_WRITE_TAG_ID;

			for (int j = 0; j < 4; j++)//ID作为第 3-6个byte
			{
				sendbuf[2 + j] = ID[j];
			}

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			return NFC_OK;
		}

		/// <summary>
		/// 写指定标签的ID
		/// </summary>
		/// <param name="ID"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static int WriteTagID(byte[] ID, byte[] value)
		{
			byte[] sendbuf = new byte[16];

			// The length 0x0C covers the PID, 4 ID bytes, 6 value bytes and the checksum.
			sendbuf[0] = 0x0C;
			sendbuf[1] = PID_WRITE_TAG_ID_WITH_PARAMETER;

			for (int j = 0; j < 4; j++)
			{
				sendbuf[2 + j] = ID[j];
			}

			for (int i = 0; i < 6; i++)
			{
				sendbuf[6 + i] = value[i];
			}

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			return NFC_OK;
		}

		/// <summary>
		/// 输入要操作的标签的密码
		/// </summary>
		/// <param name="Password"></param>
		/// <returns></returns>
		public static int EnterTagPassword(uint Password)
		{
			byte[] sendbuf = new byte[10];

			sendbuf[0] = 0x06;
			sendbuf[1] = PID_ENTER_TAG_PASSWORD;

			// The password is sent high byte first. Example: 0x12345678 sends 12, 34, 56, 78.
			sendbuf[2] = (byte)(Password >> 24);
			sendbuf[3] = (byte)(Password >> 16);
			sendbuf[4] = (byte)(Password >> 8);
			sendbuf[5] = (byte)(Password);

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			return NFC_OK;
		}

		/// <summary>
		/// 设置标签的密码
		/// </summary>
		/// <param name="Id"></param>
		/// <param name="NewPasswrd"></param>
		/// <returns></returns>
		public static int SetTagPassword(byte[] Id, uint NewPasswrd)
		{
			int loop = 0;
			byte[] sendbuf = new byte[15];

			// The length 0x0A covers the PID, 4 ID bytes, 4 password bytes (high byte first) and
			// the checksum.
			sendbuf[0] = 0x0A;
			sendbuf[1] = PID_SET_TAG_PASSWORD;

			for (loop = 0; loop < 4; loop++)//ID作为第 3-6个byte
			{
				sendbuf[2 + loop] = Id[loop];
			}
			sendbuf[6] = (byte)(NewPasswrd >> 24);
			sendbuf[7] = (byte)(NewPasswrd >> 16);
			sendbuf[8] = (byte)(NewPasswrd >> 8);
			sendbuf[9] = (byte)(NewPasswrd);

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			return NFC_OK;
		}

		/// <summary>
		/// 读取阅读器触发器的电平状态。
		/// </summary>
		/// <param name="State"></param>
		/// <returns></returns>
		public static int GetTriggerState(ref byte State)
		{
			// Sends just the PID and the checksum.
			byte[] sendbuf = new byte[5];

			sendbuf[0] = 0x02;
			sendbuf[1] = PID_GET_TRIGER_STATE;

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			// The trigger state is the first data byte of the reply.
			State = receive[2];

			return NFC_OK;
		}

		/// <summary>
		/// 设置阅读器继电器的状态。
		/// </summary>
		/// <param name="Mask"></param>
		/// <param name="State"></param>
		/// <returns></returns>
		public static int SetRelayState(byte Mask, byte State)
		{
			byte[] sendbuf = new byte[5];
			// The length 4 covers the PID, the mask byte, the state byte and the checksum.
			sendbuf[0] = 0x04;
			sendbuf[1] = PID_SET_RELAY_STATE;
			sendbuf[2] = Mask;
			sendbuf[3] = State;

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			return NFC_OK;
		}

		/// <summary>
		/// 读取继电器的状态
		/// </summary>
		/// <param name="State"></param>
		/// <returns></returns>
		public static int GetRelayState(ref byte State)
		{
			byte[] sendbuf = new byte[5];
			sendbuf[0] = 0x02;
			sendbuf[1] = PID_GET_RELAY_STATE;

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			// The relay state is the first data byte of the reply.
			State = receive[2];

			return NFC_OK;
		}

		/// <summary>
		/// 离线上传指令
		/// </summary>
		/// <param name="order"></param>
		/// <param name="length"></param>
		/// <param name="count"></param>
		/// <returns></returns>
		static int IdmatchStart(byte order, byte length, uint count)
		{
			byte[] sendbuf = new byte[12];

			// The length 8 covers the PID, order, length, count as four bytes high byte first, and
			// the checksum.
			sendbuf[0] = 0x08;
			sendbuf[1] = PID_IDMATCH_START;
			sendbuf[2] = order;
			sendbuf[3] = length;
			sendbuf[4] = (byte)(count >> 24);
			sendbuf[5] = (byte)(count >> 16);
			sendbuf[6] = (byte)(count >> 8);
			sendbuf[7] = (byte)(count);

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			// The reply's first data byte is the result, so a nonzero byte stops SetIdmData.
			return receive[2];
		}

		/// <summary>
		/// 得到身份认证的数据
		/// </summary>
		/// <param name="count"></param>
		/// <param name="length"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		static int IdmatchData(byte count, byte length, byte[] value)
		{
			byte[] sendbuf = new byte[MAX_PACKAGE_LENGTH];

			// The length byte covers the PID, the record count, the data and the checksum.
			// SetIdmData sends at most 80 data bytes here.
			sendbuf[0] = (byte)(length + 3);
			sendbuf[1] = PID_IDMATCH_DATA;
			sendbuf[2] = count;
			for (int i = 0; i < length; i++)
			{
				sendbuf[3 + i] = value[i];
			}

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			return receive[2];
		}

		/// <summary>
		/// 传输结束，得到身份认证数据结果
		/// </summary>
		/// <returns></returns>
		static int IdmatchEnd()
		{
			byte[] sendbuf = new byte[12];

			sendbuf[0] = 0x02;
			sendbuf[1] = PID_IDMATCH_END;

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			return receive[2];
		}

		/// <summary>
		/// 身份批配：将数据传送到端口
		/// 将批量匹配的数据，设置到阅读器主机
		/// </summary>
		/// <param name="order"></param>
		/// <param name="length"></param>
		/// <param name="count"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static int SetIdmData(byte order, byte length, uint count, List<TagIds> value)
		{
			byte chunkCount, chunkLength;

			int dataloop = 0, loop = 0;
			byte[] data = new byte[128];

			// The order of steps is IdmatchStart, the records in chunks of eight, then IdmatchEnd.
			// Any nonzero status stops midway, and then IdmatchEnd is not sent.
			int status = IdmatchStart(order, length, count);
			if (status != NFC_OK)
				return status;
			// Waits 3 s after the start command before sending any records.
			Thread.Sleep(3000);

			// Each full chunk is 8 records of 10 bytes (type, ID_LENGTH, 8 ID bytes), 80 bytes in
			// all. value must hold at least count entries. Example: count 20 sends two full chunks
			// and then a chunk of 4.
			while (count >= 8)
			{
				dataloop = 0;
				chunkLength = 0;
				chunkCount = 0;

				while (chunkCount < 8)
				{
					data[dataloop] = value[loop].TagType;
					data[dataloop + 1] = ID_LENGTH;
					for (int i = 0; i < ID_LENGTH; i++)
						data[dataloop + 2 + i] = value[loop].Id[i];
					loop++;
					dataloop += (ID_LENGTH + 2);
					chunkLength += (ID_LENGTH + 2);
					chunkCount++;
				}

				status = IdmatchData(0x08, chunkLength, data);
				if (status != NFC_OK)
					return status;
				// Pauses 30 ms between chunks.
				Thread.Sleep(30);
				count -= 8;

			}

			// The remainder goes as one chunk carrying its true record count. Example: count 16
			// leaves nothing, so no partial chunk is sent.
			if (count > 0)
			{
				dataloop = 0;
				chunkLength = 0;
				chunkCount = 0;
				while (chunkCount < count)
				{
					data[dataloop] = value[loop].TagType;
					data[dataloop + 1] = ID_LENGTH;
					for (int i = 0; i < ID_LENGTH; i++)
						data[dataloop + 2 + i] = value[loop].Id[i];
					loop++;
					dataloop += (ID_LENGTH + 2);
					chunkLength += (ID_LENGTH + 2);
					chunkCount++;
				}

				status = IdmatchData((byte)count, chunkLength, data);
				if (status != NFC_OK)
					return status;
			}

			status = IdmatchEnd();
			if (status != NFC_OK)
				return status;

			return NFC_OK;
		}

		/// <summary>
		/// 开始传输匹配结果数据批配
		/// </summary>
		/// <returns></returns>
		static int IdmGetDataStart()
		{
			byte[] sendbuf = new byte[12];

			sendbuf[0] = 0x02;
			sendbuf[1] = PID_IDM_GET_DATA_START;

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			return receive[2];
		}

		/// <summary>
		/// 匹配结果数据批配
		/// </summary>
		/// <param name="more"></param>
		/// <param name="count"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		static int IdmGetData(ref byte more, ref byte count, ref byte[] data)
		{
			// The length 2 covers just the PID and the checksum.
			byte[] sendbuf = new byte[12];

			sendbuf[0] = 0x02;
			sendbuf[1] = PID_IDM_GET_DATA;

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];
			int status;

			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			more = receive[2];
			count = receive[3];

			// Copies a fixed 124 bytes starting at receive[4], so data must hold at least 124,
			// whatever the record count.
			for (int i = 0; i < 124; i++)
				data[i] = receive[4 + i];

			return NFC_OK;
		}

		/// <summary>
		/// 得到匹配离线数据
		/// </summary>
		/// <param name="moreFlag"></param>
		/// <param name="count"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static int GetIdmData(ref byte moreFlag, ref uint count, ref List<TagIds> value)
		{
			byte[] data = new byte[128];
			byte dataloop = 0;//data数组的下标
			// count is cleared first, so after an error it reports 0 rather than the caller's
			// value.
			count = 0;

			int status = IdmGetDataStart();
			if (status != NFC_OK)
				return status;

			byte more = 1;//表示还有离线数据没有上传
			byte batchCount = 0;//表示此包数据包含的离线数据条数
			uint received = 0;//表示已经收上来的离线数据数量
			// Keeps fetching until the reader sends more == 0. Every packet holds up to batchCount
			// 10-byte records: type, a byte that is skipped, then the 8-byte ID.
			while (more > 0)
			{
				status = IdmGetData(ref more, ref batchCount, ref data);
				if (status != NFC_OK)
					return status;
				dataloop = 0;
				// At most 12 records fit per packet, because 12 × 10 = 120 ≤ 128.
				for (int i = 0; i < batchCount && dataloop + ID_LENGTH + 2 <= data.Length; i++)
				{
					TagIds temp = new TagIds();
					temp.TagType = data[dataloop];
					for (int j = 0; j < ID_LENGTH; j++)
						temp.Id[j] = data[dataloop + 2 + j];
					value.Add(temp);

					dataloop += (ID_LENGTH + 2);
				}
				// received adds the reader's batch count even when fewer records fitted into data.
				received += batchCount;
			}
			count = received;
			// Because the loop ends only when more is 0, moreFlag is always 0 on success.
			moreFlag = more;
			return NFC_OK;
		}

		/// <summary>
		/// 设置离线上传
		/// </summary>
		/// <param name="flag"></param>
		/// <returns></returns>
		public static int SetOLEnable(byte flag)
		{
			byte[] sendbuf = new byte[10];

			// The length 3 covers the PID, the flag byte and the checksum.
			sendbuf[0] = 0x03;
			sendbuf[1] = PID_OL_ENABLE;
			sendbuf[2] = flag;

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			return NFC_OK;
		}

		/// <summary>
		/// 离线上传离线数据
		/// </summary>
		/// <param name="more"></param>
		/// <param name="count"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		static int OLGetData(ref byte more, ref byte count, ref byte[] data)
		{
			byte[] sendbuf = new byte[7];

			sendbuf[0] = 0x02;
			sendbuf[1] = PID_OL_GET_DATA;

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];
			int status;

			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			more = receive[2];
			count = receive[3];

			// Copies a fixed 136 bytes starting at receive[4], so data must hold at least 136.
			for (int loop = 0; loop < 136; loop++)
				data[loop] = receive[4 + loop];

			return NFC_OK;
		}

		/// <summary>
		/// 结束传输
		/// </summary>
		/// <returns></returns>
		static int OLEndData()
		{
			byte[] sendbuf = new byte[7];

			sendbuf[0] = 0x02;
			sendbuf[1] = PID_OL_END_DATA;

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			return receive[2];
		}

		static int OLAckData()
		{
			byte[] sendbuf = new byte[7];

			sendbuf[0] = 0x02;
			sendbuf[1] = PID_OL_ACK_DATA;

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			return receive[2];
		}

		/// <summary>
		/// 离线上传数据
		/// 得到离线数据
		/// </summary>
		/// <param name="moreFlag"></param>
		/// <param name="count"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static int GetOLData(ref byte moreFlag, ref uint count, ref List<OLTagId> value)
		{
			// Each offline record is 13 bytes: type, one unread byte, three packed date bytes and
			// the 8-byte ID.
			byte[] data = new byte[144];
			byte batchCount = 0;
			byte dataloop = 0;//data数组的下标
			int status;
			byte more = 1;//表示还有离线数据没有上传
			uint received = 0;

			// count is the caller's limit on records, and 0 sends no request. The loop ends when
			// the reader clears more or when the total reaches count.
			while (more > 0 && received < count)
			{
				status = OLGetData(ref more, ref batchCount, ref data);
				if (status != NFC_OK)
					return status;
				received += batchCount;
				dataloop = 0;
				// At most 11 records per packet fit, because 11 × 13 = 143 ≤ 144.
				for (int i = 0; i < batchCount && dataloop + 13 <= data.Length; i++)
				{
					OLTagId temp = new OLTagId();
					temp.TagType = data[dataloop];

					// The date bytes are read as follows. Byte 2's high nibble is the year offset
					// (from year 1 this gives 2008 + n) and its low nibble the month. Byte 3's top
					// 5 bits are the day, and its low 3 bits join byte 4's top 2 bits to form the
					// hour. Byte 4's low 6 bits are the minutes. Example: 0x63, 0x5A, 0x9E decode
					// to 2014-03-11 10:30.
					temp.DateTime = temp.DateTime.AddYears(((data[dataloop + 2] >> 4) & 0x0f) + 2007);
					temp.DateTime = temp.DateTime.AddMonths((data[dataloop + 2] & 0x0f) - 1);
					temp.DateTime = temp.DateTime.AddDays(((data[dataloop + 3] >> 3) & 0x1f) - 1);
					temp.DateTime = temp.DateTime.AddHours(((data[dataloop + 3] << 2) & 0x1c) + ((data[dataloop + 4] >> 6) & 0x03));
					temp.DateTime = temp.DateTime.AddMinutes(data[dataloop + 4] & 0x3f);
					temp.DateTime = temp.DateTime.AddSeconds(0);

					for (int j = 0; j < ID_LENGTH; j++)
						temp.Id[j] = data[dataloop + 5 + j];
					value.Add(temp);
					dataloop += 13;
				}
				// Each nonempty batch is acknowledged before the next fetch; an empty batch is
				// not.
				if (batchCount > 0)
				{
					status = OLAckData();
					if (status != NFC_OK)
						return status;
				}

			}
			// The end command is sent only when the reader reports no more data. If the loop
			// stopped on count, the end command is not sent and moreFlag returns a nonzero value.
			if (more == 0)
			{
				status = OLEndData();
				if (status != NFC_OK)
					return status;
			}
			// On return count holds the number of records received and moreFlag the last more flag.
			count = received;
			moreFlag = more;
			return NFC_OK;
		}

		/// <summary>
		/// 设置系统时间
		/// </summary>
		/// <param name="dateTime"></param>
		/// <returns></returns>
		public static int SetReaderDateTime(DateTime dateTime)
		{
			byte[] sendbuf = new byte[10];

			sendbuf[0] = 0x08;
			sendbuf[1] = PID_SET_DATE_TIME;
			// The year is sent as an offset from 2008. Example: 2014 sends 6. Years outside 2008
			// to 2263 wrap in the byte cast.
			sendbuf[2] = (byte)(dateTime.Year - 2008);
			sendbuf[3] = (byte)(dateTime.Month);
			sendbuf[4] = (byte)(dateTime.Day);
			sendbuf[5] = (byte)(dateTime.Hour);
			sendbuf[6] = (byte)(dateTime.Minute);
			sendbuf[7] = (byte)(dateTime.Second);

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			// The reply's first data byte is returned as the status.
			return receive[2];
		}

		/// <summary>
		/// 读取系统时间
		/// </summary>
		/// <param name="dateTime"></param>
		/// <returns></returns>
		public static int GetReaderDateTime(ref DateTime dateTime)
		{
			byte[] sendbuf = new byte[7];

			sendbuf[0] = 0x02;
			sendbuf[1] = PID_GET_DATE_TIME;

			byte[] receive = new byte[MAX_PACKAGE_LENGTH];

			int status;
			status = Packit(sendbuf, ref receive);

			if (status != NFC_OK)
				return status;

			// dateTime is replaced, whatever the caller passes: starting from year 1, receive[2] = 5
			// gives year 1 + 5 + 2007 = 2013, matching SetReaderDateTime, which sends Year - 2008.
			dateTime = new DateTime().AddYears(receive[2] + 2007);
			// The month and day in the reply start at 1, so one is subtracted from each when they
			// are added to 1 January.
			dateTime = dateTime.AddMonths(receive[3] - 1);
			dateTime = dateTime.AddDays(receive[4] - 1);
			dateTime = dateTime.AddHours(receive[5]);
			dateTime = dateTime.AddMinutes(receive[6]);
			dateTime = dateTime.AddSeconds(receive[7]);

			return NFC_OK;
		}
  
    }
}
