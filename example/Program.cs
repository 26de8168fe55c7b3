/*
 * Lists the driver's channels, opens the first in FIFO mode with a CANEvent handler, sends three
 * data frames and a remote request, then waits for the handler to count four frames or for about
 * five seconds to pass. Every driver call goes through Check, so the first negative return code
 * ends the run with an exception. The version and serial number are printed before the channel is
 * closed.
 */
using System;
using System.Threading;
using CANL2dotNET;


namespace Example
{
	/// <summary>
	/// Lists the channels, opens the first in FIFO mode, sends a few frames and prints each one as
	/// the channel's CANEvent handler receives it.
	/// </summary>
	class Program
	{
		/// <summary>
		/// The handler increments this on the channel's event thread while Main's wait loop reads
		/// it, which is why the increment goes through Interlocked.
		/// </summary>
		static int received = 0;

		static void OnFrame(PARAM_CLASS param, int type)
		{
			// Data bytes are printed only for types up to 2; a higher type, such as the remote
			// request's, prints an empty list.
			Console.WriteLine("received type {0} ident 0x{1:X} length {2} data [{3}] time {4}", type, param.Ident,
				param.DataLength, BitConverter.ToString(param.RCV_data, 0, type > 2 ? 0 : param.DataLength), param.Time);
			Interlocked.Increment(ref received);
		}

		static void Check(int retCode, string call)
		{
			// Zero and positive codes pass, since some calls return counts or types; only negative
			// codes count as failure.
			if (retCode < 0)
				throw new Exception(call + " answered " + retCode);
		}

		static void Main()
		{
			uint count = 4;
			CHDSNAPSHOT[] snapshot = new CHDSNAPSHOT[count];
			CANL2Channel channel = new CANL2Channel();

			Check(channel.CANL2_get_all_CAN_channels(ref count, ref snapshot), "CANL2_get_all_CAN_channels");
			// count comes back as the number of channels found, which can exceed the four slots
			// passed in, so the loop stops at the array length.
			for (int i = 0; i < Math.Min(count, snapshot.Length); i++)
				Console.WriteLine("channel {0}: {1}", snapshot[i].name, snapshot[i].is_open == 1 ? "open" : "closed");

			Check(channel.INIL2_intitialize_channel(snapshot[0].name), "INIL2_intitialize_channel");
			L2CONFIG config = new L2CONFIG();
			config.presc = 1;
			config.tseg1 = 4;
			config.tseg2 = 3;
			Check(channel.CANL2_initialize_fifo_mode(config), "CANL2_initialize_fifo_mode");
			Check(channel.CANL2_start_chip(), "CANL2_start_chip");
			channel.CANEvent += OnFrame;

			for (uint ident = 0x100; ident < 0x103; ident++)
			{
				// The first byte is the identifier's low byte, so frames 0x100 to 0x102 carry
				// 0x00, 0x01 and 0x02.
				byte[] data = { (byte) ident, 1, 2, 3 };
				Check(channel.CANL2_send_data(ident, 0, data.Length, data), "CANL2_send_data");
			}
			Check(channel.CANL2_send_remote(0x200, 0, 8), "CANL2_send_remote");
			// Four is the three data frames plus the remote request; 100 waits of 50 ms give up
			// after about 5 s.
			for (int wait = 0; received < 4 && wait < 100; wait++)
				Thread.Sleep(50);

			int sw = 0, fw = 0, hw = 0, license = 0, chip = 0;
			uint serial = 0;
			Check(channel.CANL2_get_version(ref sw, ref fw, ref hw, ref license, ref chip), "CANL2_get_version");
			Check(channel.CANL2_get_serial_number(ref serial), "CANL2_get_serial_number");
			Console.WriteLine("version: software {0}, firmware {1}, hardware {2}; serial number {3}", sw, fw, hw, serial);
			Check(channel.INIL2_close_channel(), "INIL2_close_channel");
		}
	}
}
