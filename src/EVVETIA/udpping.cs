/*
 * Measures UDP round-trip time to a host, or, when the host argument is SERVER in any letter case,
 * echoes each received datagram back to its sender. The client sends a 4-byte counter, waits for
 * the same 4 bytes back and prints the elapsed milliseconds. The server binds one socket per
 * non-loopback unicast address and polls them in turn. Arguments are host, port and an optional
 * ping count, where 0 means run until ESC. UdpClientList is shared by opening, serving and
 * closing, so sockets opened before a failure still get closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Teltavan;
using Arg = EVVETIA.Args;

namespace EVVETIA
{
	public class udpping : ICommand
	{
		// Variables.

		private const int MaxLoop = 999999999;
		
		private string ArgHost;
		private int    PortNumber;
		/// <summary>
		/// Defaults to 4 pings; 0 keeps pinging until ESC.
		/// </summary>
		private int    NumLoop;
		private List<UdpClient> UdpClientList;

		// Methods.

		public int CmdExe()
		{
			StartUp();
			Keyb.Flush();

			if (ArgHost.ToUpperInvariant() == "SERVER")
			{
				// Cleared before Server so the finally block knows whether the list was created;
				// clients added before a bind failure are then closed too.
				UdpClientList = null;
				
				try { Server(); }
				finally { if (UdpClientList != null) CloseServerUdpClients(); }
			}
			else Client();

			return 0;
		}

		//---------------------------------------

		private void Client()
		{
			IPEndPoint rem = Teltavan.SockExt.GetHostIpEndPoint(ArgHost, PortNumber);
			// Receive overwrites this with the sender's endpoint; it starts as the any-address of
			// the target's family.
			IPEndPoint returned = new IPEndPoint((rem.AddressFamily == AddressFamily.InterNetworkV6) ? IPAddress.IPv6Any : IPAddress.Any, 0);
			
			Console.WriteLine("Udp Ping " + rem.Address.ToString() + " Port " + PortNumber.ToString());
			Console.WriteLine();

			using (UdpClient udpClient = new UdpClient(rem.AddressFamily))
			{
				// With a 9-second receive timeout, a lost reply makes Receive throw a
				// SocketException instead of blocking forever.
				udpClient.Client.ReceiveTimeout = 9000;
				udpClient.Client.SendTimeout = 9000;
				udpClient.Connect(rem);

				int loopCount = 0;
				bool doBreak = false;

				while (doBreak == false)
				{
					++loopCount;

					// After 999999999 the counter wraps to 0; because NumLoop is at most MaxLoop,
					// a counted run stops before it wraps.
					if (loopCount > MaxLoop)
						loopCount = 0;
					
					byte[] send = BitConverter.GetBytes(loopCount);
					int lenSend = send.Length;
					
					if (lenSend < 4)
						throw new InternalException();
					
					// BitConverter gives 4 bytes for an int; only those are sent, and the reply
					// must match them exactly.
					if (lenSend > 4)
						lenSend = 4;

					// The timing covers only Send and Receive; for example, with Frequency
					// 10,000,000 a difference of 25,000 ticks prints 2.50 ms.
					long ticks = Stopwatch.GetTimestamp();

					if (udpClient.Send(send, lenSend) != lenSend)
						throw new UserException("Unable to send UDP data.");

					byte[] recv = udpClient.Receive(ref returned);
					ticks = Stopwatch.GetTimestamp() - ticks;
					
					double millisec = 1000.0 * ticks / Stopwatch.Frequency;

					if (recv.Length != lenSend)
						throw new UserException("Reply has wrong number of data byte.");
					
					// The reply is checked only against the current counter, so a late reply to an
					// earlier ping stops the loop with a mismatch.
					if (BitConverter.ToInt32(recv, 0) != loopCount)
						throw new UserException("Reply data mismatch.");
					
					Console.WriteLine("{0,9:D}: {1,7:F2} ms", loopCount, millisec);

					if ((NumLoop > 0) && (loopCount >= NumLoop))
						doBreak = true;
					
					if (Keyb.FlushIsEsc())
						doBreak = true;
				}

				udpClient.Close();
			}
		}

		//---------------------------------------

		private void Server()
		{
			Console.WriteLine("Udp Ping Server Port " + PortNumber.ToString() + " (press ESC to terminate)");
			OpenServerUdpClients();
			Console.WriteLine();

			int count = UdpClientList.Count;

			// An empty list after OpenServerUdpClients means no usable address was found.
			if (count <= 0)
				throw new UserException("No network interface found.");
			
			int index = 0;
			DateTime idt;
			string pf = "yyyy'-'MM'-'dd HH':'mm':'ss'.'fffffff";

			// Sockets are polled round-robin without blocking. Receive is called only when
			// Available reports queued data, so a quiet address never stalls the others and ESC is
			// checked on each pass.
			while (Keyb.FlushIsEsc() == false)
			{
				if (index >= count)
					index = 0;

				UdpClient udpClient = UdpClientList[index++];

				if (udpClient.Available > 0)
				{
					// Arrival time is taken before Receive and printed with seven fractional
					// digits in invariant culture.
					idt = DateTime.Now;
					IPEndPoint returned = new IPEndPoint((udpClient.Client.LocalEndPoint.AddressFamily == AddressFamily.InterNetworkV6) ? IPAddress.IPv6Any : IPAddress.Any, 0);

					byte[] recv = udpClient.Receive(ref returned);
					Console.WriteLine(idt.ToString(pf, CultureInfo.InvariantCulture) + "  " + returned.ToString());
					// Each socket is bound to one address, so the echo leaves from the address the
					// request reached and goes to the sender's endpoint.
					udpClient.Send(recv, recv.Length, returned);
				}
			}
		}

		//---------------------------------------

		private void OpenServerUdpClients()
		{
			UdpClientList = new List<UdpClient>(8);
			bool IPv6Support = Socket.OSSupportsIPv6;

			System.Net.NetworkInformation.NetworkInterface[] niList;
			niList = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
			System.Net.NetworkInformation.IPInterfaceProperties ipProp;
			System.Net.NetworkInformation.UnicastIPAddressInformationCollection ipCol;

			foreach (System.Net.NetworkInformation.NetworkInterface ni in niList)
			{
				ipProp = ni.GetIPProperties();
				ipCol = ipProp.UnicastAddresses;

				foreach (System.Net.NetworkInformation.IPAddressInformation ipi in ipCol)
				{
					if (IPAddress.IsLoopback(ipi.Address))
						continue;

					// IPv4 addresses are always used, and IPv6 ones only when the OS supports
					// IPv6.
					if ((ipi.Address.AddressFamily != AddressFamily.InterNetwork) && ((IPv6Support == false) || (ipi.Address.AddressFamily != AddressFamily.InterNetworkV6)))
						continue;

					IPEndPoint port = new IPEndPoint(ipi.Address, PortNumber);
					Console.WriteLine("Server IP " + port.Address.ToString());
					// Binding can throw, for example when the port is in use; clients already in
					// the list are then closed by CmdExe.
					UdpClient udpClient = new UdpClient(port);
					udpClient.Client.ReceiveTimeout = 9000;
					udpClient.Client.SendTimeout = 9000;
					UdpClientList.Add(udpClient);
				}
			}

			UdpClientList.TrimExcess();
		}

		//---------------------------------------

		private void CloseServerUdpClients()
		{
			int count = UdpClientList.Count;
			UdpClient udpClient;

			for (int i = 0; i < count; ++i)
			{
				udpClient = UdpClientList[i];
				
				// Each entry is set to null before Close, so a second pass skips clients already
				// closed.
				if (udpClient != null)
				{
					UdpClientList[i] = null;
					udpClient.Close();
				}
			}
		}

		//---------------------------------------

		private void StartUp()
		{
			int iArg = 0;
			int nPar = 0;

			NumLoop = 4;

			string arg;
			int lenArg;
			
			while ((arg = Arg.GetNext()) != null)
			{
				++iArg;

				lenArg = arg.Length;
				if (lenArg <= 0)
					goto errArg;
				
				// This command takes no options, so any argument starting with / is an error.
				if (arg[0] == '/')
					goto errArg;
				
				if (nPar == 0)
				{
					ArgHost = arg;
					goto nextArg;
				}

				if (nPar == 1)
				{
					if (Format.Int32TryParseArgOptHex(arg, out PortNumber) == false)
						goto errArg;

					if ((PortNumber < 1) || (PortNumber > 65535))
						goto errArg;
					
					goto nextArg;
				}

				// The argument at nPar 2 is the ping count, from 0 to MaxLoop; a fourth argument
				// is rejected.
				if (nPar > 2)
					goto errArg;
				
				if (Format.Int32TryParseArgOptHex(arg, out NumLoop) == false)
					goto errArg;

				if (NumLoop < 0)
					goto errArg;
				
				if (NumLoop > MaxLoop)
					goto errArg;
				
				nextArg:
				++nPar;
			}

			// Host and port are required, and the count is optional.
			if (nPar >= 2)
				return;
			
			throw new UserException("Missing arguments.");
			
			errArg:
			throw new UserException("Error in argument #" + iArg + " \"" + arg + "\".");
		}

	}
}
