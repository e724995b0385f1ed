using System;
using System.Net;
using System.Net.Sockets;

namespace Teltavan
{
	public static class SockExt
	{
		/// <summary>
		/// The end point of a host given by an IP address or a name.
		/// </summary>
		public static IPEndPoint GetHostIpEndPoint(string Host, int Port)
		{
			IPAddress Address;

			if (!IPAddress.TryParse(Host, out Address))
			{
				IPAddress[] List;
				try
				{
					List = Dns.GetHostAddresses(Host);
				}
				catch (Exception ex)
				{
					throw new UserException("Unknown host \"" + Host + "\": " + ex.Message);
				}
				if (List.Length <= 0)
					throw new UserException("Unknown host \"" + Host + "\".");
				Address = List[0];
				foreach (IPAddress a in List)
				{
					if (a.AddressFamily == AddressFamily.InterNetwork)
					{
						Address = a;
						break;
					}
				}
			}
			return new IPEndPoint(Address, Port);
		}

		/// <summary>
		/// A TCP socket connected to the host.
		/// </summary>
		public static Socket TcpConnect(string Host, int Port)
		{
			IPEndPoint ep = GetHostIpEndPoint(Host, Port);
			Socket s = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				s.Connect(ep);
			}
			catch (Exception)
			{
				s.Close();
				throw;
			}
			return s;
		}
	}
}
