/*
 * Gives one byte interface over either a SerialPort or a connected TCP Socket; Sock or Port is set
 * depending on which Start method ran. A read fills RxBuf in one call and hands it out a byte at a
 * time. Writes collect in TxBuf until it is full or FlushTraBuf is called. Line errors and breaks
 * arrive through SerialPort events and are OR-ed into ComErrors until ClearComErr runs.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using Teltavan.File;

namespace Teltavan.Serial
{
	/// <summary>
	/// A byte stream to a serial port (COMn) or a TCP socket, read without blocking.
	/// </summary>
	public class SerialStream : IDisposable
	{
		private Socket Sock;
		private SerialPort Port;
		private byte[] RxBuf, TxBuf;
		/// <summary>
		/// RxBuf[RxPos..RxEnd) holds bytes received but not yet returned; TxLen counts bytes
		/// waiting in TxBuf.
		/// </summary>
		private int RxPos, RxEnd, TxLen;
		private int ReadTimeout;
		/// <summary>
		/// Volatile because the SerialPort event handlers set it from the thread that raises the
		/// events.
		/// </summary>
		private volatile CE ComErrors;

		public SerialType Type;
		public string SerialName;
		/// <summary>
		/// Set at end of stream, on a read error under SilentRecTimeout, when the port is found
		/// closed, and by Close. Once buffered bytes run out, ReadByte then returns -1.
		/// </summary>
		public bool Finished;
		public int FlushTraDevTimeout;
		public bool SilentRecTimeout;

		public SerialStream(int RxBufferSize, int TxBufferSize)
		{
			RxBuf = new byte[RxBufferSize];
			TxBuf = new byte[TxBufferSize];
			Type = SerialType.None;
		}

		// ------- Start -------

		public void StartSerialTcp(Socket Socket, string Name)
		{
			Sock = Socket;
			// Without a given name, the remote endpoint's text is used.
			SerialName = Name ?? Socket.RemoteEndPoint.ToString();
			Type = SerialType.Tcp;
		}

		public void SetTcpUdpTimeout(int ReadTimeout, int WriteTimeout)
		{
			this.ReadTimeout = ReadTimeout;
			// Sock must already be set by StartSerialTcp. The read timeout is only stored here and
			// is used by ReadByte's Poll.
			Sock.SendTimeout = WriteTimeout;
		}

		/// <summary>Opens COMn; the Alt type and the Exclusive flag differ only on Windows' own comm API.</summary>
		public void StartSerialComm(bool Alt, int PortNumber, bool Exclusive, int BaudRate, int DataBits,
			Parity Parity, StopBits StopBits, bool CtsFlow, bool DsrFlow, RtsCtrl RtsCtrl, DtrCtrl DtrCtrl,
			int ReadTimeout, int WriteTimeout, int RxQueue, int TxQueue)
		{
			SerialName = "COM" + PortNumber;
			// Parity is cast by its number. Any stop-bit value other than Two or One5 becomes One.
			Port = new SerialPort(SerialName, BaudRate, (System.IO.Ports.Parity)Parity, DataBits,
				StopBits == StopBits.Two ? System.IO.Ports.StopBits.Two :
				StopBits == StopBits.One5 ? System.IO.Ports.StopBits.OnePointFive : System.IO.Ports.StopBits.One);
			// RTS/CTS handshake is on when either CTS flow or the RTS handshake mode is asked for.
			Port.Handshake = (CtsFlow || RtsCtrl == RtsCtrl.Handshake) ? Handshake.RequestToSend : Handshake.None;
			Port.RtsEnable = (RtsCtrl == RtsCtrl.Enable || RtsCtrl == RtsCtrl.Toggle);
			Port.DtrEnable = (DtrCtrl != DtrCtrl.Disable);
			Port.ReadBufferSize = RxQueue;
			Port.WriteBufferSize = TxQueue;
			// A timeout of 0 or less means the write waits without limit.
			Port.WriteTimeout = WriteTimeout > 0 ? WriteTimeout : SerialPort.InfiniteTimeout;
			// The handlers are attached before Open so that no event is missed.
			Port.ErrorReceived += OnErrorReceived;
			Port.PinChanged += OnPinChanged;
			this.ReadTimeout = ReadTimeout;
			Port.Open();
			// Type is set only after Open succeeds, so a failed Open leaves it as before.
			Type = Alt ? SerialType.ComAlt : SerialType.ComNet;
		}

		private void OnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
		{
			switch (e.EventType)
			{
				case SerialError.RXOver:   ComErrors |= CE.RxOver; break;
				case SerialError.Overrun:  ComErrors |= CE.Overrun; break;
				case SerialError.RXParity: ComErrors |= CE.RxParity; break;
				case SerialError.Frame:    ComErrors |= CE.Frame; break;
			}
		}

		private void OnPinChanged(object sender, SerialPinChangedEventArgs e)
		{
			if (e.EventType == SerialPinChange.Break)
				ComErrors |= CE.Break;
		}

		// ------- Status -------

		public void UpdateStatus(bool Wait)
		{
			// A closed port marks the stream as finished.
			if (Port != null && !Port.IsOpen)
				Finished = true;
		}

		public API.CommErr GetComErr()
		{
			return new API.CommErr(ComErrors);
		}

		public void ClearComErr()
		{
			ComErrors = 0;
		}

		// ------- Read and write -------

		/// <summary>The next byte, or -1 when none came within the read timeout.</summary>
		public int ReadByte()
		{
			// Buffered bytes are returned before Finished is checked, so data that arrived before
			// the end still comes out.
			if (RxPos < RxEnd)
				return RxBuf[RxPos++];
			if (Finished)
				return -1;
			try
			{
				if (Sock != null)
				{
					// Poll takes microseconds, so ReadTimeout 500 ms becomes 500000. Poll is also
					// true on a closed connection, and Receive then returns 0.
					if (!Sock.Poll(ReadTimeout * 1000, SelectMode.SelectRead))
						return -1;
					RxEnd = Sock.Receive(RxBuf);
					if (RxEnd <= 0)
					{
						Finished = true;
						return -1;
					}
				}
				else
				{
					// The serial side does not wait: an empty input queue returns -1 at once.
					if (Port.BytesToRead <= 0)
						return -1;
					// Reads no more than is queued, and no more than RxBuf holds.
					RxEnd = Port.Read(RxBuf, 0, Math.Min(RxBuf.Length, Port.BytesToRead));
				}
			}
			catch (Exception)
			{
				// With SilentRecTimeout, any read error ends the stream instead of throwing.
				if (!SilentRecTimeout)
					throw;
				Finished = true;
				return -1;
			}
			// RxPos is reset only after a successful fill.
			RxPos = 0;
			return RxBuf[RxPos++];
		}

		public void Write(byte[] Buffer, int Offset, int Count)
		{
			while (Count > 0)
			{
				// The buffer is flushed only when full, before more is copied. For example, with a
				// 4-byte TxBuf, writing 10 bytes copies 4, flushes, copies 4, flushes, and leaves
				// 2 waiting.
				if (TxLen >= TxBuf.Length)
					FlushTraBuf();
				int n = Math.Min(Count, TxBuf.Length - TxLen);
				Array.Copy(Buffer, Offset, TxBuf, TxLen, n);
				TxLen += n;
				Offset += n;
				Count -= n;
			}
		}

		public void FlushTraBuf()
		{
			if (TxLen <= 0)
				return;
			if (Sock != null)
			{
				int Sent = 0;
				while (Sent < TxLen)
					Sent += Sock.Send(TxBuf, Sent, TxLen - Sent, SocketFlags.None);
			}
			else
			{
				// FlushTraDevTimeout replaces the port's write timeout from then on, not just for
				// this write.
				if (FlushTraDevTimeout > 0)
					Port.WriteTimeout = FlushTraDevTimeout;
				Port.Write(TxBuf, 0, TxLen);
			}
			TxLen = 0;
		}

		public void Close()
		{
			if (Sock != null)
			{
				try
				{
					// Shutdown can throw when the peer is already gone; that error is ignored so
					// the socket still gets closed.
					Sock.Shutdown(SocketShutdown.Both);
				}
				catch (SocketException)
				{
				}
				Sock.Close();
				Sock = null;
			}
			if (Port != null)
			{
				Port.Close();
				Port = null;
			}
			// Finished lets ReadByte return -1 without touching the Sock or Port fields, which are
			// now null.
			Finished = true;
		}

		public void Dispose()
		{
			Close();
		}

		// ------- Port names -------

		public static string[] GetAllPortNames()
		{
			return SerialPort.GetPortNames();
		}

		/// <summary>The numbers of the valid COMn names, sorted, each once.</summary>
		public static int[] GetParsedPortNumbers(string[] PortNames)
		{
			List<int> Numbers = new List<int>(PortNames.Length);
			foreach (string Name in PortNames)
			{
				int n = Parse.SerialPortName(Name);
				// Names that Parse.SerialPortName rejects give 0 or less and are dropped; a number
				// seen twice is kept once.
				if (n > 0 && !Numbers.Contains(n))
					Numbers.Add(n);
			}
			Numbers.Sort();
			return Numbers.ToArray();
		}

		public static string[] GetParsedPortNames(int[] PortNumbers)
		{
			string[] Names = new string[PortNumbers.Length];
			for (int i = 0; i < PortNumbers.Length; i++)
				Names[i] = "COM" + PortNumbers[i];
			return Names;
		}
	}
}
