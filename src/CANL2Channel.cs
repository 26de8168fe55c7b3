/*
 * Wraps one native CAN layer-2 channel: each public method forwards to a static CANL2 function
 * with the stored channel handle and returns the native return code unchanged. The handle field
 * holds UInt32.MaxValue while no channel is open. INIL2_intitialize_channel creates the event
 * through CANThread, opens the channel and starts the thread, and INIL2_close_channel or Dispose
 * tears both down again. CANL2_call_delegate reads a message with CANL2_read_ac and raises
 * CANEvent with it. Out-parameters and structures pass through temporary unmanaged buffers
 * (UM_INT, UM_STRING or CoTaskMem) that are read back and released after each call.
 */
using System;
using System.Runtime.InteropServices;


namespace CANL2dotNET
{
	#region utiliies
	public class CANL2Channel : IDisposable
	{

		/// <summary>
		/// The int argument is the nonzero return code of CANL2_read_ac that came with the message
		/// in the PARAM_CLASS.
		/// </summary>
		public delegate void CANEventDelegate(PARAM_CLASS param , int type);
		public event CANEventDelegate CANEvent;

		internal CANL2 channel = new CANL2();
		
		private string chName;
		/// <summary>
		/// UInt32.MaxValue means no channel is open; open, close and Dispose test and reset this
		/// value.
		/// </summary>
		private uint m_channelHandle;
		/// <summary>
		/// Created in the constructor and given this instance; its event handle is the one
		/// registered by CANL2_reset_chip and placed into the FIFO-mode configuration.
		/// </summary>
		private CANThread m_Thread;

		public CANL2Channel()
		{
			m_channelHandle = UInt32.MaxValue;
			// Only the thread object is built here; its event is created when the channel is
			// initialized.
			m_Thread = new CANThread(this);			
		}

		~CANL2Channel()
		{
			// call the overload class to dispose of all resources
			Dispose(false);
		}

		//OVERLOADED DISPOSE METHOD
		protected virtual void Dispose(bool disposing)
		{
			// Runs for both Dispose and the finalizer, whatever the disposing flag says.
			m_Thread.Dispose();
			
			// Resetting the handle to the sentinel below means later Dispose or close calls skip
			// the native close.
			if (m_channelHandle != UInt32.MaxValue)
			{
				CANL2.INIL2_close_channel(m_channelHandle);
				m_channelHandle = UInt32.MaxValue;
			}
		}

		//IDisposable:
		public void Dispose()
		{
			// Dispose of the resources for THIS class
			Dispose(true);
			// Tell the GC not to finalize since the destructor runs only once
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Returns 0 without reading anything when no handler is attached, so queued messages stay
		/// with the driver until someone subscribes. With a handler, a zero code from CANL2_read_ac
		/// also raises no event.
		/// </summary>
		public int CANL2_call_delegate()
		{            
			PARAM_CLASS param = new PARAM_CLASS();
			int retCode = 0;

			if (CANEvent != null)
			{
				//call CANL2_read_ac to obtain the received message
				retCode = CANL2_read_ac(param);

				if (retCode != 0)
				{
					// pass the CANL2_read_ac return params as an argument in our delegate
					// call the method which has been assigned this CANEventDelegate
					// note: that this is synchronous - we wait for it to return
					CANEvent(param,retCode);
				}
			}

			// return Transactions Code 
			return(retCode);
		}
#endregion utiliies
		
#region Functions


		/*********************************/
		/* Low level CANL2 channel functions */
		/*********************************/


		public int INIL2_intitialize_channel (string ChannelName)
		{
			int retCode = 0;
			// The native side writes the new handle into this buffer; M_INT() later yields that
			// value.
			UM_INT ChanHandle = new UM_INT(0);
			UM_STRING mString = new UM_STRING(ChannelName);             

			// A second open while a handle is held returns -1 and leaves the existing channel and
			// thread untouched.
			if (m_channelHandle == UInt32.MaxValue)
			{
				chName = ChannelName;

				//initialize the delegate thread
				if (m_Thread.CreateEvent())
				{
					// An exception from the native call, such as the library failing to load,
					// becomes return code -702 instead of propagating.
					try
					{
						retCode = CANL2.INIL2_initialize_channel(ChanHandle.pInt, mString.pString);
					}
					catch (Exception)
					{
						m_channelHandle = UInt32.MaxValue;
						
						//dispose the CANThread
						if (m_Thread != null)
							m_Thread.Dispose();	
						
						retCode = -702;
						
					}
					
					// Any nonzero result from the native call, including -702, leaves through this
					// early return after disposing the thread and releasing both buffers. The else
					// branch further down is therefore reached only when CreateEvent fails.
					if (retCode != 0)
					{
						//clean up and return error
						if (m_Thread != null)
							m_Thread.Dispose();
						ChanHandle.M_INT();
						mString.M_STRING();
						return(retCode);
					}
				}
				else
					//error occured in CreateEvent
					retCode = -1;
				
				
				if (retCode == 0)
				{
					// The handle is stored only on success, converted from the int the buffer
					// returns.
					m_channelHandle = (UInt32) ChanHandle.M_INT();
					m_Thread.startThread();
				}
				else
				{
					if (m_Thread != null)
						m_Thread.Dispose();

					//reclaim the ChanHandle memory
					ChanHandle.M_INT();										
				}					
			}
			else
			{
				ChanHandle.M_INT();

				//can't open a second time
				retCode = -1;
			}

			// Releases the name buffer on the success and already-open paths.
			mString.M_STRING();
			return(retCode);
		}

		/// <summary>
		/// Disposes the thread even when no channel is open; returns 0 in that case.
		/// </summary>
		public int INIL2_close_channel()
		{
			int retCode = 0;
			

			//dispose
			if (m_Thread != null)
				m_Thread.Dispose();	

			if (m_channelHandle != UInt32.MaxValue)
			{
				retCode = CANL2.INIL2_close_channel(m_channelHandle);
				m_channelHandle = UInt32.MaxValue;
			}

			return(retCode);
		}

		public int CANL2_reset_chip()
		{
			int retCode = 0;

			retCode = CANL2.CANL2_reset_chip(m_channelHandle);
			if (retCode != 0)
				return(retCode);

			// The thread's event is registered again only after a reset that returned 0; a failed
			// reset returns its own code and skips this.
			retCode = CANL2_set_interrupt_event(m_Thread.get_CANEventHandle());
		
			return(retCode);
		}

		public int CANL2_start_chip()
		{
			int retCode = 0;

			retCode = CANL2.CANL2_start_chip(m_channelHandle);
			return(retCode);
		}

		public int CANL2_initialize_chip(int presc, int sjw, int tseg1, int tseg2, int sam)
		{
			int retCode = 0;

			retCode = CANL2.CANL2_initialize_chip(m_channelHandle, presc, sjw,tseg1 , tseg2 , sam);
			return(retCode);
		}


		public int CANL2_set_acceptance(uint AccCodeStd, uint AccMaskStd , uint AccCodeXtd, uint AccMaskXtd)
		{
			int retCode = 0;

			retCode = CANL2.CANL2_set_acceptance(m_channelHandle, AccCodeStd, AccMaskStd,AccCodeXtd, AccMaskXtd
				);
			return(retCode);
		}

		public int CANL2_set_output_control(int OutputControl)
		{
			int retCode = 0;

			retCode = CANL2.CANL2_set_output_control(m_channelHandle, OutputControl);
			return(retCode);
		}

		public int CANL2_initialize_interface(int ReceiveFifoEnable, int ReceivePollAll, int ReceiveEnableAll,
			int ReceiveIntEnableAll, int AutoRemoteEnable
			, int TransmitReqFifoEnable, int TransmitPollAll
			, int TransmitAckEnableAll, int TransmitAckFifoEnable, int TransmitRmtFifoEnable)
		{
			int retCode = 0;

			retCode = CANL2.CANL2_initialize_interface(m_channelHandle, ReceiveFifoEnable, ReceivePollAll, ReceiveEnableAll,
				ReceiveIntEnableAll, AutoRemoteEnable, TransmitReqFifoEnable,
				TransmitPollAll,
				TransmitAckEnableAll, TransmitAckFifoEnable , TransmitRmtFifoEnable);

			return(retCode);
		}

		/// <summary>
		/// The native side writes the assigned object number into a temporary buffer, which is
		/// copied to ObjectNumber even when retCode is nonzero.
		/// </summary>
		public int CANL2_define_object(uint Ident, ref int ObjectNumber, int Type, int ReceiveIntEnable
			, int AutoRemoteEnable, int TransmitAckEnable)
		{
			int retCode = 0;

			UM_INT objNumber = new UM_INT(0);

			retCode = CANL2.CANL2_define_object(m_channelHandle, Ident, objNumber.pInt, Type, ReceiveIntEnable, AutoRemoteEnable, TransmitAckEnable);
       
			ObjectNumber = objNumber.M_INT();

			return(retCode);
		}

		public int CANL2_define_cyclic(int ObjectNumber, uint Rate, uint Cycles)
		{
			int retCode = 0;


			retCode = CANL2.CANL2_define_cyclic(m_channelHandle, ObjectNumber, Rate, Cycles);

			return(retCode);
		}

		public int CANL2_set_rcv_fifo_size(int FifoSize)
		{
			int retCode = 0;


			retCode = CANL2.CANL2_set_rcv_fifo_size(m_channelHandle, FifoSize);
			return(retCode);
		}

		public int CANL2_enable_fifo()
		{
			int retCode = 0;

			retCode = CANL2.CANL2_enable_fifo(m_channelHandle);

			return(retCode);
		}

		public int CANL2_enable_dyn_obj_buf()
		{
			int retCode = 0;

			retCode = CANL2.CANL2_enable_dyn_obj_buf(m_channelHandle);
			return(retCode);
		}

		public int CANL2_enable_fifo_transmit_ack()
		{
			int retCode = 0;

			retCode = CANL2.CANL2_enable_fifo_transmit_ack(m_channelHandle);
			return(retCode);
		}


		public int CANL2_initialize_fifo_mode(L2CONFIG pUserCfg)
		{
			int retCode = 0;


			// The caller's hEvent is overwritten with the thread's event handle before the
			// structure is copied to unmanaged memory. Changes the native side makes to that copy
			// are not read back.
			pUserCfg.hEvent = m_Thread.get_CANEventHandle();

			IntPtr ip1 = Marshal.AllocCoTaskMem(Marshal.SizeOf(pUserCfg));
			Marshal.StructureToPtr(pUserCfg,ip1,false);

			retCode = CANL2.CANL2_initialize_fifo_mode(m_channelHandle, ip1);
			Marshal.FreeCoTaskMem(ip1);

			return(retCode);
		}

		public int CANL2_get_version(ref int sw_version, ref int fw_version, ref int hw_version
			, ref int license, ref int can_chip_type)
		{
			int retCode = 0;

			UM_INT p1 = new UM_INT(0);
			UM_INT p2 = new UM_INT(0);
			UM_INT p3 = new UM_INT(0);
			UM_INT p4 = new UM_INT(0);
			UM_INT p5 = new UM_INT(0);

			// Each version value comes back through its own temporary buffer and is copied out
			// whatever retCode is.
			retCode = CANL2.CANL2_get_version(m_channelHandle, p1.pInt, p2.pInt, p3.pInt, p4.pInt, p5.pInt);

			sw_version = p1.M_INT();
			fw_version = p2.M_INT();
			hw_version = p3.M_INT();
			license = p4.M_INT();
			can_chip_type = p5.M_INT();

			return(retCode);

		}

		public int CANL2_get_serial_number(ref uint ser_number)
		{
			int retCode = 0;

			UM_INT p1 = new UM_INT(0);

			retCode = CANL2.CANL2_get_serial_number(m_channelHandle, p1.pInt);

			// The value read as int is reinterpreted as uint.
			ser_number = (uint) p1.M_INT();

			return(retCode);
		}

		public int CANL2_send_remote_object(int ObjectNumber, int DataLength)
		{
			int retCode = 0;
			

			retCode = CANL2.CANL2_send_remote_object(m_channelHandle, ObjectNumber, DataLength);

			return(retCode);
		}

		public int CANL2_supply_object_data(int ObjectNumber, int DataLength, byte [] pData)
		{
			int retCode = 0;

			retCode = CANL2.CANL2_supply_object_data(m_channelHandle, ObjectNumber, DataLength, pData);

			return(retCode);
		}

		public int CANL2_supply_rcv_object_data(int ObjectNumber, int DataLength, byte [] pData)
		{
			int retCode = 0;

			retCode = CANL2.CANL2_supply_rcv_object_data(m_channelHandle, ObjectNumber, DataLength, pData);
			return(retCode);
		}

		public int CANL2_send_object(int ObjectNumber, int DataLength)
		{
			int retCode = 0;

			retCode = CANL2.CANL2_send_object(m_channelHandle, ObjectNumber, DataLength);

			return(retCode);
		}

		public int CANL2_write_object(int ObjectNumber, int DataLength, byte [] pData)
		{
			int retCode = 0;

			retCode = CANL2.CANL2_write_object(m_channelHandle, ObjectNumber, DataLength, pData);

			return(retCode);
		}

		public int CANL2_read_rcv_data(int ObjectNumber, byte [] pRCV_Data, ref uint Time)
		{
			int retCode = 0;

			retCode = CANL2.CANL2_read_rcv_data(m_channelHandle, ObjectNumber, pRCV_Data, ref Time);

			return(retCode);
		}

		public int CANL2_read_xmt_data(int ObjectNumber, ref int pDataLength, byte [] pXMT_Data)
		{
			int retCode = 0;

			// Passing a reference to element 0 hands the native side the array's address, so
			// pXMT_Data must have at least one element.
			retCode = CANL2.CANL2_read_xmt_data(m_channelHandle, ObjectNumber, ref pDataLength, ref pXMT_Data[0] );

			return(retCode);
		}

		/// <summary>
		/// snapshot must already hold at least pu32NumOfChannels slots. Each slot gets a fresh
		/// CHDSNAPSHOT marshalled into its own CoTaskMem block before the call.
		/// </summary>
		public int CANL2_get_all_CAN_channels(ref uint pu32NumOfChannels , ref CHDSNAPSHOT[] snapshot)
		{
			int retCode = 0;
			uint i = 0;

			// The native call may change pu32NumOfChannels through ref. The saved count makes sure
			// every allocated block is copied back and freed: with 4 passed in and 2 reported, all
			// 4 blocks are still handled, and the caller sees 2.
			uint Temp_pu32NumOfChannels = pu32NumOfChannels;
			IntPtr[] ip1 = new IntPtr[pu32NumOfChannels];
			for (i=0; i < pu32NumOfChannels; ++i)
			{
				snapshot[i] = new CHDSNAPSHOT();
				ip1[i] = Marshal.AllocCoTaskMem(Marshal.SizeOf(snapshot[i]));
				Marshal.StructureToPtr(snapshot[i],ip1[i],false);
			}

			// Wrap with an try/catch, because this can fail if kvaser not installed on msft XP
			try 
			{
				retCode = CANL2.CANL2_get_all_CAN_channels_dot_net(ref pu32NumOfChannels , ip1);
			}		
			catch (Exception) 
			{
			    // Same code that channel initialization uses when the native call throws.
			    retCode = -702;
			}

			// On failure the snapshots are not copied back; the buffers are still freed.
			if (retCode != 0)
			{
				for (i=0; i < Temp_pu32NumOfChannels; ++i)
					Marshal.FreeCoTaskMem(ip1[i]);
				return(retCode);
			}

			for (i=0; i < Temp_pu32NumOfChannels; ++i)
			{
				// Fills the existing object in place from the buffer, then frees the buffer.
				Marshal.PtrToStructure(ip1[i],snapshot[i]);
				Marshal.FreeCoTaskMem(ip1[i]);
				
			}

			return(retCode);
		}

		public int CANL2_set_red_led_feature(LED_FEATURE pFeature)
		{
			int retCode = 0;

			// The structure is copied into unmanaged memory for the call only and freed right
			// after; nothing is copied back.
			IntPtr ip1 = Marshal.AllocCoTaskMem(Marshal.SizeOf(pFeature));
			Marshal.StructureToPtr(pFeature,ip1,false);

			retCode = CANL2.CANL2_set_red_led_feature(m_channelHandle, ip1);
			Marshal.FreeCoTaskMem(ip1);

			return(retCode);
		}

		public int CANL2_set_green_led_feature(LED_FEATURE pFeature)
		{
			int retCode = 0;

			IntPtr ip1 = Marshal.AllocCoTaskMem(Marshal.SizeOf(pFeature));
			Marshal.StructureToPtr(pFeature,ip1,false);

			retCode = CANL2.CANL2_set_green_led_feature(m_channelHandle, ip1);
			Marshal.FreeCoTaskMem(ip1);

			return(retCode);
		}

		
		/*********************************/
		/* Low level transmit/receive functions */
		/*********************************/

		public int CANL2_read_ac(PARAM_CLASS param)
		{
			IntPtr ip1;
			int retCode = 0;
			// The internal form has eight separate data byte fields. It is marshalled to unmanaged
			// memory, filled by the native read and copied back before its fields move into the
			// caller's PARAM_CLASS.
			PARAM_CLASS_INTERNAL p = new PARAM_CLASS_INTERNAL();

			ip1 = Marshal.AllocCoTaskMem(Marshal.SizeOf(p));
			Marshal.StructureToPtr(p,ip1,false);

			retCode = CANL2.CANL2_read_ac(m_channelHandle,ip1);
			// Copied back whatever retCode is, so on failure the caller receives whatever the
			// buffer then holds.
			Marshal.PtrToStructure(ip1,p);
			Marshal.FreeCoTaskMem(ip1);

			
			param.AckOverrun_flag = p.AckOverrun_flag;
			param.Bus_state = p.Bus_state;
			param.Can = p.Can;
			param.DataLength = p.DataLength;
			param.Error_state = p.Error_state;
			param.RCV_fifo_lost_msg = p.RCV_fifo_lost_msg;
			param.RecOverrun_flag = p.RecOverrun_flag;
			param.Time = p.Time;
			param.XMT_ack_fifo_lost_acks = p.XMT_ack_fifo_lost_acks;
			param.XMT_rmt_fifo_lost_remotes = p.XMT_rmt_fifo_lost_remotes;
			param.Ident = p.Ident;
			// All eight bytes are copied regardless of DataLength, so param.RCV_data needs at
			// least eight elements.
			param.RCV_data[0] = p.RCV_data1;
			param.RCV_data[1] = p.RCV_data2;
			param.RCV_data[2] = p.RCV_data3;
			param.RCV_data[3] = p.RCV_data4;
			param.RCV_data[4] = p.RCV_data5;
			param.RCV_data[5] = p.RCV_data6;
			param.RCV_data[6] = p.RCV_data7;
			param.RCV_data[7] = p.RCV_data8;
			
			return(retCode);
		}

		public int CANL2_send_data(uint Ident, int Xtd, int DataLength, byte [] pData)
		{
			int retCode = 0;

			// Xtd is passed through as given.
			retCode = CANL2.CANL2_send_data(m_channelHandle, Ident, Xtd, DataLength, pData);
			return(retCode);
		}

		public int CANL2_send_remote(uint Ident, int Xtd, int DataLength)
		{
			int retCode = 0;

			retCode = CANL2.CANL2_send_remote(m_channelHandle, Ident, Xtd, DataLength);

			return(retCode);
		}

		


		/******************************/
		/* Miscellaneous Functions    */
		/******************************/
		public int CANL2_reinitialize()
		{
			int retCode = 0;

			retCode = CANL2.CANL2_reinitialize(m_channelHandle);

			return(retCode);
		}


		public int CANL2_get_time(ref uint time)
		{
			int retCode = 0;

			retCode = CANL2.CANL2_get_time(m_channelHandle,ref time);
			return(retCode);
		}

		public int CANL2_get_bus_state()
		{
			int retCode = 0;

			// The native return value is returned as is; the caller interprets it as a state or an
			// error.
			retCode = CANL2.CANL2_get_bus_state(m_channelHandle);

			return(retCode);
		}

		public int CANL2_reset_rcv_fifo()
		{
			int retCode = 0;

			retCode = CANL2.CANL2_reset_rcv_fifo(m_channelHandle);

			return(retCode);
		}

		public int CANL2_reset_xmt_fifo()
		{
			int retCode = 0;

			retCode = CANL2.CANL2_reset_xmt_fifo(m_channelHandle);

			return(retCode);
		}

		public int CANL2_reset_lost_msg_counter()
		{
			int retCode = 0;

			retCode = CANL2.CANL2_reset_lost_msg_counter(m_channelHandle);

			return(retCode);
		}

		public int CANL2_read_rcv_fifo_level()
		{
			int retCode = 0;

			// The level comes back as the return value itself, not through an out-parameter.
			retCode = CANL2.CANL2_read_rcv_fifo_level(m_channelHandle);

			return(retCode);
		}

		public int CANL2_read_xmt_fifo_level()
		{
			int retCode = 0;

			retCode = CANL2.CANL2_read_xmt_fifo_level(m_channelHandle);

			return(retCode);
		}

		public int CANL2_enable_error_frame_detection()
		{
			int retCode = 0;

			retCode = CANL2.CANL2_enable_error_frame_detection(m_channelHandle);

			return(retCode);
		}

		public int CANL2_init_signals(uint ulChannelDirectionMask, uint ulChannelOutputDefaults)
		{
			int retCode = 0;

			retCode = CANL2.CANL2_init_signals(m_channelHandle, ulChannelDirectionMask, ulChannelOutputDefaults);

			return(retCode);
		}

		public int CANL2_read_signals(ref uint pulChannelRead)
		{
			int retCode = 0;
			retCode = CANL2.CANL2_read_signals(m_channelHandle, ref pulChannelRead);
			return(retCode);
		}

		public int CANL2_write_signals(uint pulChannelWrite, uint ulCareMask)
		{
			int retCode = 0;

			retCode = CANL2.CANL2_write_signals(m_channelHandle, pulChannelWrite, ulCareMask);
			return(retCode);
		}
		
		/// <summary>
		/// hEvent is the int handle supplied by CANThread.get_CANEventHandle in CANL2_reset_chip.
		/// </summary>
		public int CANL2_set_interrupt_event(int hEvent)
		{
			int retCode = 0;

			retCode = CANL2.CANL2_set_interrupt_event(m_channelHandle, hEvent);
			return(retCode);
		}
#endregion


	}

	/// <summary>
	/// Pack=1 removes the padding between the byte and the uint, so the marshalled layout is 5
	/// bytes.
	/// </summary>
	[	StructLayout(LayoutKind.Sequential, Pack=1)	]
		public struct LED_SUBSTATE
	{
		public byte live_time;
		public uint is_led_on;
	}
}
