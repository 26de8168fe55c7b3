using System;
using System.Threading;


namespace CANL2dotNET
{
	/// <summary>
	/// The channel's event thread: it waits for the driver's event, or a short time-out for a driver
	/// that can't signal it, then passes each received frame to the channel's CANEvent handlers.
	/// </summary>
	internal class CANThread : IDisposable
	{
		private CANL2Channel m_Channel;
		private AutoResetEvent m_Event;
		private Thread m_Thread;
		private volatile bool m_Stop;

		public CANThread(CANL2Channel channel)
		{
			m_Channel = channel;
		}

		public bool CreateEvent()
		{
			if (m_Event == null)
				m_Event = new AutoResetEvent(false);
			return(true);
		}

		/// <summary>
		/// The event's OS handle, for the driver to signal; 0 while there is no event.
		/// </summary>
		public int get_CANEventHandle()
		{
			if (m_Event == null)
				return(0);
			return((int) m_Event.SafeWaitHandle.DangerousGetHandle().ToInt64());
		}

		public void startThread()
		{
			m_Stop = false;
			m_Thread = new Thread(Run);
			m_Thread.IsBackground = true;
			m_Thread.Start();
		}

		private void Run()
		{
			while (!m_Stop)
			{
				m_Event.WaitOne(10);
				while (!m_Stop && m_Channel.CANL2_call_delegate() > 0)
				{
				}
			}
		}

		public void Dispose()
		{
			m_Stop = true;
			if (m_Thread != null)
			{
				m_Thread.Join();
				m_Thread = null;
			}
			if (m_Event != null)
			{
				m_Event.Close();
				m_Event = null;
			}
		}
	}
}
