/*
 * Tests CANL2Channel against a driver whose channels keep their state across the process. Each
 * test opens a channel through Started and disposes it in a using block, so the next test can open
 * the same name again. Sent frames come back into the same channel's receive FIFO, which lets the
 * tests check filtering, loss counting, event delivery and message objects without a second
 * device.
 */
using System.Collections.Generic;
using System.Threading;
using Xunit;


namespace CANL2dotNET.Tests
{
	/// <summary>
	/// What the library does, on the stand-in driver, whose one state for the process keeps these
	/// tests in one class, run one at a time.
	/// </summary>
	public class CANL2ChannelTests
	{
		/// <summary>
		/// Lets the tests write byte arrays inline; Data() gives an empty array.
		/// </summary>
		static byte[] Data(params byte[] bytes)
		{
			return(bytes);
		}

		/// <summary>
		/// Opens the named channel and starts it, asserting 0 for each step. The caller must
		/// dispose the channel, or the name stays taken for later tests.
		/// </summary>
		static CANL2Channel Started(string name = "CAN_1")
		{
			CANL2Channel ch = new CANL2Channel();
			Assert.Equal(0, ch.INIL2_intitialize_channel(name));
			Assert.Equal(0, ch.CANL2_start_chip());
			return(ch);
		}

		[Fact]
		public void OpensAndClosesByName()
		{
			using (CANL2Channel ch = new CANL2Channel())
			using (CANL2Channel other = new CANL2Channel())
			{
				// An unknown name fails, and start_chip fails while nothing is open.
				Assert.True(ch.INIL2_intitialize_channel("CAN_9") < 0);
				Assert.True(ch.CANL2_start_chip() < 0);
				Assert.Equal(0, ch.INIL2_intitialize_channel("CAN_1"));
				// A second open on an already open instance returns -1, and a second instance
				// can't take a name that is held.
				Assert.Equal(-1, ch.INIL2_intitialize_channel("CAN_2"));
				Assert.True(other.INIL2_intitialize_channel("CAN_1") < 0);
				Assert.Equal(0, other.INIL2_intitialize_channel("CAN_2"));
				Assert.Equal(0, ch.CANL2_start_chip());
				Assert.Equal(0, ch.CANL2_send_data(1, 0, 0, Data()));
				// The frame sent on ch arrives in ch's own FIFO, not in other's.
				Assert.Equal(1, ch.CANL2_read_rcv_fifo_level());
				Assert.Equal(0, other.CANL2_read_rcv_fifo_level());
				Assert.Equal(0, ch.INIL2_close_channel());
				Assert.True(ch.CANL2_start_chip() < 0);
				// Dispose after close is allowed, and the same instance can open CAN_1 again.
				ch.Dispose();
				Assert.Equal(0, ch.INIL2_intitialize_channel("CAN_1"));
			}
		}

		[Fact]
		public void ListsChannels()
		{
			using (CANL2Channel ch = Started("CAN_2"))
			{
				// Three slots go in and two channels come back; the unused third slot's name is
				// empty.
				uint count = 3;
				CHDSNAPSHOT[] snapshot = new CHDSNAPSHOT[count];
				Assert.Equal(0, ch.CANL2_get_all_CAN_channels(ref count, ref snapshot));
				Assert.Equal(2u, count);
				Assert.Equal(new[] { "CAN_1", "CAN_2", "" }, new[] { snapshot[0].name, snapshot[1].name, snapshot[2].name });
				// CAN_2 shows as open because Started opened it.
				Assert.Equal(new[] { 0, 1 }, new[] { snapshot[0].is_open, snapshot[1].is_open });
			}
		}

		[Fact]
		public void SetsUpTheController()
		{
			using (CANL2Channel ch = Started())
			{
				Assert.Equal(0, ch.CANL2_reset_chip());
				// After reset_chip, sending fails until start_chip runs again.
				Assert.True(ch.CANL2_send_data(0x123, 0, 0, Data()) < 0);
				// Each call returns 0 on success, so the sum is 0 when all of them succeed.
				Assert.Equal(0, ch.CANL2_initialize_chip(1, 1, 4, 3, 0) + ch.CANL2_set_acceptance(0x100, 0x700, 0, 0)
					+ ch.CANL2_set_output_control(0xDA) + ch.CANL2_initialize_interface(1, 0, 1, 1, 0, 0, 0, 1, 1, 1)
					+ ch.CANL2_set_rcv_fifo_size(16) + ch.CANL2_enable_fifo() + ch.CANL2_enable_fifo_transmit_ack()
					+ ch.CANL2_enable_dyn_obj_buf() + ch.CANL2_enable_error_frame_detection() + ch.CANL2_set_interrupt_event(0)
					+ ch.CANL2_start_chip());
				ch.CANL2_send_data(0x123, 0, 0, Data());
				ch.CANL2_send_data(0x223, 0, 0, Data());
				// A frame passes when its identifier ANDed with the mask equals the code ANDed
				// with the mask: 0x123 & 0x700 = 0x100 passes, while 0x223 & 0x700 = 0x200 is
				// dropped.
				Assert.Equal(1, ch.CANL2_read_rcv_fifo_level());

				L2CONFIG config = new L2CONFIG();
				config.AccCodeXtd = 0x1000;
				config.AccMaskXtd = 0xF000;
				Assert.Equal(0, ch.CANL2_initialize_fifo_mode(config));
				ch.CANL2_send_data(0x1234, 1, 0, Data());
				ch.CANL2_send_data(0x2234, 1, 0, Data());
				ch.CANL2_send_data(0x223, 0, 0, Data());
				// The standard mask is 0, so 0x223 passes. 0x1234 & 0xF000 = 0x1000 passes and
				// 0x2234 is dropped. The count of 3 includes the 0x123 frame still queued from
				// before.
				Assert.Equal(3, ch.CANL2_read_rcv_fifo_level());
				Assert.Equal(0, ch.CANL2_reinitialize());
				// reinitialize empties the receive FIFO.
				Assert.Equal(0, ch.CANL2_read_rcv_fifo_level());
			}
		}

		[Fact]
		public void SendsAndPollsFrames()
		{
			using (CANL2Channel ch = Started())
			{
				PARAM_CLASS param = new PARAM_CLASS();
				Assert.Equal(0, ch.CANL2_send_data(0x1ABCDE, 1, 3, Data(9, 8, 7)));
				Assert.Equal(0, ch.CANL2_send_remote(0x55, 0, 2));
				// Nine data bytes are refused; a frame carries at most eight.
				Assert.True(ch.CANL2_send_data(0x55, 0, 9, new byte[9]) < 0);
				Assert.Equal(2, ch.CANL2_read_rcv_fifo_level());
				Assert.Equal(0, ch.CANL2_read_xmt_fifo_level() + ch.CANL2_reset_xmt_fifo());
				// read_ac returns 2 for the extended data frame, 3 for the remote frame and 0 once
				// the FIFO is empty. RCV_data always has eight bytes, zero past the length.
				Assert.Equal(2, ch.CANL2_read_ac(param));
				Assert.Equal(0x1ABCDEu, param.Ident);
				Assert.Equal(Data(9, 8, 7, 0, 0, 0, 0, 0), param.RCV_data);
				Assert.Equal(3, ch.CANL2_read_ac(param));
				Assert.Equal(0x55u, param.Ident);
				Assert.Equal(0, ch.CANL2_read_ac(param));

				// With room for one frame, three sends keep the first and lose two. reset_rcv_fifo
				// empties the FIFO but leaves the lost count at 2, which the next read_ac reports
				// until reset_lost_msg_counter clears it.
				ch.CANL2_set_rcv_fifo_size(1);
				for (uint ident = 1; ident <= 3; ident++)
					ch.CANL2_send_data(ident, 0, 0, Data());
				Assert.Equal(0, ch.CANL2_reset_rcv_fifo());
				Assert.Equal(0, ch.CANL2_read_rcv_fifo_level());
				ch.CANL2_send_data(4, 0, 0, Data());
				ch.CANL2_read_ac(param);
				Assert.Equal(2, param.RCV_fifo_lost_msg);
				Assert.Equal(0, ch.CANL2_reset_lost_msg_counter());
				ch.CANL2_send_data(5, 0, 0, Data());
				ch.CANL2_read_ac(param);
				Assert.Equal(0, param.RCV_fifo_lost_msg);
			}
		}

		[Fact]
		public void ReceivesByEvent()
		{
			List<string> frames = new List<string>();
			using (CANL2Channel ch = Started())
			{
				ch.CANL2_send_data(0x42, 0, 0, Data());
				Thread.Sleep(50);
				// With no handler, call_delegate consumes nothing; the frame stays queued even
				// after the event thread has had time to run.
				Assert.Equal(0, ch.CANL2_call_delegate());
				Assert.Equal(1, ch.CANL2_read_rcv_fifo_level());

				// The handler runs on the event thread, so the list is locked. The queued 0x42
				// (66) arrives first, then 0x10 (16) and 0x20 (32), all as type 1.
				ch.CANEvent += (param, type) => { lock (frames) frames.Add(type + ":" + param.Ident + ":" + param.RCV_data[0]); };
				for (byte i = 1; i <= 2; i++)
					ch.CANL2_send_data(0x10u * i, 0, 1, Data(i));
				for (int wait = 0; frames.Count < 3 && wait < 200; wait++)
					Thread.Sleep(10);
				lock (frames)
					Assert.Equal(new[] { "1:66:0", "1:16:1", "1:32:2" }, frames);
			}
		}

		[Fact]
		public void WorksWithMessageObjects()
		{
			using (CANL2Channel ch = Started())
			{
				int rx = 0, tx = 0, len = 0;
				uint time = 0;
				byte[] data = new byte[3];
				// Both objects use identifier 0x321: rx is created with type 0, tx with type 1 and
				// AutoRemoteEnable set. The driver writes each object's number through the ref.
				Assert.Equal(0, ch.CANL2_define_object(0x321, ref rx, 0, 0, 0, 0));
				Assert.Equal(0, ch.CANL2_define_object(0x321, ref tx, 1, 0, 1, 0));
				// Writing tx delivers to rx, and the third byte is still 0 because only two were
				// sent.
				Assert.Equal(0, ch.CANL2_write_object(tx, 2, Data(1, 2)));
				Assert.Equal(1, ch.CANL2_read_rcv_data(rx, data, ref time));
				Assert.Equal(Data(1, 2, 0), data);
				// A second read returns 0 because there is no new data.
				Assert.Equal(0, ch.CANL2_read_rcv_data(rx, data, ref time));

				// supply_object_data stores the bytes without sending them, which read_xmt_data
				// confirms with a length of 3.
				Assert.Equal(0, ch.CANL2_supply_object_data(tx, 3, Data(4, 5, 6)));
				Assert.Equal(0, ch.CANL2_read_xmt_data(tx, ref len, data));
				Assert.Equal(3, len);
				Assert.Equal(0, ch.CANL2_supply_rcv_object_data(rx, 3, Data(0, 0, 0)));
				// The remote request from rx makes tx answer with the bytes supplied to it.
				Assert.Equal(0, ch.CANL2_send_remote_object(rx, 3));
				Assert.Equal(1, ch.CANL2_read_rcv_data(rx, data, ref time));
				Assert.Equal(Data(4, 5, 6), data);
				Assert.Equal(0, ch.CANL2_send_object(tx, 1));
				ch.CANL2_reset_rcv_fifo();
				// Three cycles put three frames in the emptied FIFO.
				Assert.Equal(0, ch.CANL2_define_cyclic(tx, 10, 3));
				Assert.Equal(3, ch.CANL2_read_rcv_fifo_level());
				// An object number that was never defined fails.
				Assert.True(ch.CANL2_send_object(tx + 5, 1) < 0);
			}
		}

		[Fact]
		public void ReadsDeviceAndBusState()
		{
			using (CANL2Channel ch = Started())
			{
				int sw = 0, fw = 0, hw = 0, license = 0, chip = 0;
				uint serial = 0, before = 0, after = 0;
				Assert.Equal(0, ch.CANL2_get_version(ref sw, ref fw, ref hw, ref license, ref chip));
				Assert.True(sw > 0);
				Assert.Equal(0, ch.CANL2_get_serial_number(ref serial));
				Assert.NotEqual(0u, serial);
				Assert.Equal(0, ch.CANL2_get_time(ref before));
				Thread.Sleep(20);
				ch.CANL2_get_time(ref after);
				// The subtraction is unsigned, so a counter that wraps between the reads still
				// gives the elapsed amount.
				Assert.InRange(after - before, 20000u, 2000000u);
				Assert.Equal(0, ch.CANL2_get_bus_state());
			}
		}

		[Fact]
		public void SetsLedPatterns()
		{
			using (CANL2Channel ch = Started())
			{
				LED_FEATURE feature = new LED_FEATURE();
				feature.number_of_substates = 2;
				feature.substates[0].live_time = 10;
				feature.substates[0].is_led_on = 1;
				Assert.Equal(0, ch.CANL2_set_red_led_feature(feature) + ch.CANL2_set_green_led_feature(feature));
				// Seventeen is one more than the 16 substate slots, so it is refused.
				feature.number_of_substates = feature.substates.Length + 1;
				Assert.True(ch.CANL2_set_red_led_feature(feature) < 0);
			}
		}

		[Fact]
		public void WritesAndReadsSignals()
		{
			using (CANL2Channel ch = Started())
			{
				uint read = 0;
				// The outputs start at 0xF5; masked by the direction 0x0F, reading gives 0x05.
				Assert.Equal(0, ch.CANL2_init_signals(0x0F, 0xF5));
				Assert.Equal(0, ch.CANL2_read_signals(ref read));
				Assert.Equal(0x05u, read);
				// (0xF5 & ~0x33) | (0xF2 & 0x33) = 0xC4 | 0x32 = 0xF6, which masked by 0x0F reads
				// as 0x06.
				Assert.Equal(0, ch.CANL2_write_signals(0xF2, 0x33));
				ch.CANL2_read_signals(ref read);
				Assert.Equal(0x06u, read);
			}
		}
	}
}
