using System;
using System.Runtime.InteropServices;


namespace CANL2dotNET
{
	/// <summary>
	/// One received frame, as CANL2_read_ac gives it to the caller and to the CANEvent handlers.
	/// </summary>
	public class PARAM_CLASS
	{
		public uint Ident;
		public int DataLength;
		public int RecOverrun_flag;
		public int RCV_fifo_lost_msg;
		public int AckOverrun_flag;
		public int XMT_ack_fifo_lost_acks;
		public int XMT_rmt_fifo_lost_remotes;
		public int Bus_state;
		public int Error_state;
		public uint Can;
		public uint Time;
		public byte[] RCV_data = new byte[8];
	}

	/// <summary>
	/// PARAM_CLASS as the driver writes it, the eight data bytes as separate fields.
	/// </summary>
	[	StructLayout(LayoutKind.Sequential, Pack=1)	]
	internal class PARAM_CLASS_INTERNAL
	{
		public uint Ident;
		public int DataLength;
		public int RecOverrun_flag;
		public int RCV_fifo_lost_msg;
		public int AckOverrun_flag;
		public int XMT_ack_fifo_lost_acks;
		public int XMT_rmt_fifo_lost_remotes;
		public int Bus_state;
		public int Error_state;
		public uint Can;
		public uint Time;
		public byte RCV_data1;
		public byte RCV_data2;
		public byte RCV_data3;
		public byte RCV_data4;
		public byte RCV_data5;
		public byte RCV_data6;
		public byte RCV_data7;
		public byte RCV_data8;
	}

	/// <summary>
	/// One channel of the driver: its name, to open it by, and whether it is open (1) or not (0).
	/// </summary>
	[	StructLayout(LayoutKind.Sequential, Pack=1, CharSet=CharSet.Ansi)	]
	public class CHDSNAPSHOT
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=20)]
		public string name;
		public int is_open;
	}

	/// <summary>
	/// The FIFO-mode set-up: the values of CANL2_initialize_chip, CANL2_set_acceptance and
	/// CANL2_set_output_control; CANL2_initialize_fifo_mode fills in hEvent.
	/// </summary>
	[	StructLayout(LayoutKind.Sequential, Pack=1)	]
	public struct L2CONFIG
	{
		public int presc;
		public int sjw;
		public int tseg1;
		public int tseg2;
		public int sam;
		public uint AccCodeStd;
		public uint AccMaskStd;
		public uint AccCodeXtd;
		public uint AccMaskXtd;
		public int OutputControl;
		public int hEvent;
	}

	/// <summary>
	/// A LED's blink pattern: the first number_of_substates steps of substates are played in turn.
	/// </summary>
	[	StructLayout(LayoutKind.Sequential, Pack=1)	]
	public class LED_FEATURE
	{
		public int number_of_substates;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=16)]
		public LED_SUBSTATE[] substates = new LED_SUBSTATE[16];
	}
}
