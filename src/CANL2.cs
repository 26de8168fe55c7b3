/*
 * Declares the native canL2 driver's entry points for platform invoke, plus two helpers that place
 * an int or an ANSI string in unmanaged memory for the calls that take raw pointers. Each helper
 * allocates in its constructor, and the pointer is passed to the native call. Its M_ method must
 * then be called once to read the value back and free the memory. Skipping it leaks the memory,
 * and the pointer is invalid once it has run.
 */
using System;
using System.Runtime.InteropServices;


namespace CANL2dotNET
{
	/// <summary>
	/// The native driver's entry points; the channel handle comes first where a call takes one.
	/// </summary>
	internal class CANL2
	{
		/// <summary>
		/// Both arguments are raw pointers, the shape UM_INT and UM_STRING produce.
		/// </summary>
		[DllImport("canL2")] public static extern int INIL2_initialize_channel(IntPtr pChannelHandle, IntPtr pChannelName);
		[DllImport("canL2")] public static extern int INIL2_close_channel(uint handle);
		/// <summary>
		/// count is in and out: in the tests, 3 slots passed in come back as 2 channels found. Each
		/// array entry is a pointer to one snapshot entry.
		/// </summary>
		[DllImport("canL2")] public static extern int CANL2_get_all_CAN_channels_dot_net(ref uint pu32NumOfChannels, IntPtr[] snapshot);
		[DllImport("canL2")] public static extern int CANL2_reset_chip(uint handle);
		[DllImport("canL2")] public static extern int CANL2_start_chip(uint handle);
		/// <summary>
		/// The same five timing values as the first five fields of L2CONFIG.
		/// </summary>
		[DllImport("canL2")] public static extern int CANL2_initialize_chip(uint handle, int presc, int sjw, int tseg1, int tseg2, int sam);
		/// <summary>
		/// Separate code and mask pairs for standard and extended identifiers.
		/// </summary>
		[DllImport("canL2")] public static extern int CANL2_set_acceptance(uint handle, uint AccCodeStd, uint AccMaskStd, uint AccCodeXtd, uint AccMaskXtd);
		[DllImport("canL2")] public static extern int CANL2_set_output_control(uint handle, int OutputControl);
		[DllImport("canL2")] public static extern int CANL2_initialize_interface(uint handle, int ReceiveFifoEnable, int ReceivePollAll, int ReceiveEnableAll,
			int ReceiveIntEnableAll, int AutoRemoteEnable, int TransmitReqFifoEnable, int TransmitPollAll,
			int TransmitAckEnableAll, int TransmitAckFifoEnable, int TransmitRmtFifoEnable);
		/// <summary>
		/// ObjectNumber is a pointer the driver writes the new object's number through.
		/// </summary>
		[DllImport("canL2")] public static extern int CANL2_define_object(uint handle, uint Ident, IntPtr ObjectNumber, int Type, int ReceiveIntEnable,
			int AutoRemoteEnable, int TransmitAckEnable);
		[DllImport("canL2")] public static extern int CANL2_define_cyclic(uint handle, int ObjectNumber, uint Rate, uint Cycles);
		[DllImport("canL2")] public static extern int CANL2_set_rcv_fifo_size(uint handle, int FifoSize);
		[DllImport("canL2")] public static extern int CANL2_enable_fifo(uint handle);
		[DllImport("canL2")] public static extern int CANL2_enable_dyn_obj_buf(uint handle);
		[DllImport("canL2")] public static extern int CANL2_enable_fifo_transmit_ack(uint handle);
		[DllImport("canL2")] public static extern int CANL2_enable_error_frame_detection(uint handle);
		/// <summary>
		/// pUserCfg points at an L2CONFIG laid out with Pack=1.
		/// </summary>
		[DllImport("canL2")] public static extern int CANL2_initialize_fifo_mode(uint handle, IntPtr pUserCfg);
		/// <summary>
		/// hEvent is an int, the form CANThread.get_CANEventHandle gives the event's OS handle in.
		/// </summary>
		[DllImport("canL2")] public static extern int CANL2_set_interrupt_event(uint handle, int hEvent);
		/// <summary>
		/// Five pointers, each to an int the driver writes.
		/// </summary>
		[DllImport("canL2")] public static extern int CANL2_get_version(uint handle, IntPtr sw_version, IntPtr fw_version, IntPtr hw_version,
			IntPtr license, IntPtr can_chip_type);
		[DllImport("canL2")] public static extern int CANL2_get_serial_number(uint handle, IntPtr ser_number);
		[DllImport("canL2")] public static extern int CANL2_send_remote_object(uint handle, int ObjectNumber, int DataLength);
		[DllImport("canL2")] public static extern int CANL2_supply_object_data(uint handle, int ObjectNumber, int DataLength, byte[] pData);
		[DllImport("canL2")] public static extern int CANL2_supply_rcv_object_data(uint handle, int ObjectNumber, int DataLength, byte[] pData);
		[DllImport("canL2")] public static extern int CANL2_send_object(uint handle, int ObjectNumber, int DataLength);
		[DllImport("canL2")] public static extern int CANL2_write_object(uint handle, int ObjectNumber, int DataLength, byte[] pData);
		/// <summary>
		/// In the tests this returns 1 when the object holds new data and 0 when it does not.
		/// </summary>
		[DllImport("canL2")] public static extern int CANL2_read_rcv_data(uint handle, int ObjectNumber, byte[] pRCV_Data, ref uint Time);
		/// <summary>
		/// pXMT_Data is a ref byte, the address of one byte; given an array's first element, the
		/// driver writes into the array's storage.
		/// </summary>
		[DllImport("canL2")] public static extern int CANL2_read_xmt_data(uint handle, int ObjectNumber, ref int pDataLength, ref byte pXMT_Data);
		[DllImport("canL2")] public static extern int CANL2_set_red_led_feature(uint handle, IntPtr pFeature);
		[DllImport("canL2")] public static extern int CANL2_set_green_led_feature(uint handle, IntPtr pFeature);
		/// <summary>
		/// param points at a buffer laid out as PARAM_CLASS_INTERNAL. In the tests the return value
		/// is the frame's type, or 0 when the FIFO is empty.
		/// </summary>
		[DllImport("canL2")] public static extern int CANL2_read_ac(uint handle, IntPtr param);
		/// <summary>
		/// In the tests Xtd is 1 for a 29-bit identifier and 0 for a standard one.
		/// </summary>
		[DllImport("canL2")] public static extern int CANL2_send_data(uint handle, uint Ident, int Xtd, int DataLength, byte[] pData);
		[DllImport("canL2")] public static extern int CANL2_send_remote(uint handle, uint Ident, int Xtd, int DataLength);
		[DllImport("canL2")] public static extern int CANL2_reinitialize(uint handle);
		[DllImport("canL2")] public static extern int CANL2_get_time(uint handle, ref uint time);
		/// <summary>
		/// Returns the state itself rather than a status code; it is 0 for a started channel in the
		/// tests.
		/// </summary>
		[DllImport("canL2")] public static extern int CANL2_get_bus_state(uint handle);
		[DllImport("canL2")] public static extern int CANL2_reset_rcv_fifo(uint handle);
		[DllImport("canL2")] public static extern int CANL2_reset_xmt_fifo(uint handle);
		[DllImport("canL2")] public static extern int CANL2_reset_lost_msg_counter(uint handle);
		/// <summary>
		/// The two level calls return the frame count directly.
		/// </summary>
		[DllImport("canL2")] public static extern int CANL2_read_rcv_fifo_level(uint handle);
		[DllImport("canL2")] public static extern int CANL2_read_xmt_fifo_level(uint handle);
		/// <summary>
		/// The direction mask selects the output lines, and the defaults are their first values.
		/// </summary>
		[DllImport("canL2")] public static extern int CANL2_init_signals(uint handle, uint ulChannelDirectionMask, uint ulChannelOutputDefaults);
		[DllImport("canL2")] public static extern int CANL2_read_signals(uint handle, ref uint pulChannelRead);
		/// <summary>
		/// Only the lines set in ulCareMask take the written value.
		/// </summary>
		[DllImport("canL2")] public static extern int CANL2_write_signals(uint handle, uint pulChannelWrite, uint ulCareMask);
	}

	/// <summary>
	/// An int in unmanaged memory for a native call to write; M_INT() returns it and frees the memory.
	/// </summary>
	internal class UM_INT
	{
		/// <summary>
		/// Holds unmanaged memory owned by this object until M_INT frees it.
		/// </summary>
		public IntPtr pInt;

		public UM_INT(int value)
		{
			// Unmanaged memory is not moved by the garbage collector, so the pointer stays valid
			// for the native call.
			pInt = Marshal.AllocHGlobal(sizeof(int));
			Marshal.WriteInt32(pInt, value);
		}

		/// <summary>
		/// Reads the value and frees the memory, so call it only once, after the native call has
		/// written.
		/// </summary>
		public int M_INT()
		{
			int value = Marshal.ReadInt32(pInt);
			Marshal.FreeHGlobal(pInt);
			return(value);
		}
	}

	/// <summary>
	/// An ANSI string in unmanaged memory; M_STRING() returns it and frees the memory.
	/// </summary>
	internal class UM_STRING
	{
		public IntPtr pString;

		/// <summary>
		/// StringToHGlobalAnsi writes null-terminated ANSI bytes, matching the ANSI channel names
		/// in CHDSNAPSHOT.
		/// </summary>
		public UM_STRING(string value)
		{
			pString = Marshal.StringToHGlobalAnsi(value);
		}

		/// <summary>
		/// Reads the string and frees the memory, so call it only once.
		/// </summary>
		public string M_STRING()
		{
			string value = Marshal.PtrToStringAnsi(pString);
			Marshal.FreeHGlobal(pString);
			return(value);
		}
	}
}
