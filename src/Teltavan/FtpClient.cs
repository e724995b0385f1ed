/*
 * Speaks FTP over a control socket and reads the replies through a StreamReader on that same
 * socket. Connect must run before any other call. Send writes one command line and reads the
 * reply, and Command adds a check of the reply code. Expect throws an IOException that names the
 * command, with the password masked. TransmitFile opens a passive data socket, sends STOR, streams
 * the file, closes the data socket, and only then reads the final transfer reply.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Teltavan.File;

namespace Teltavan
{
	/// <summary>
	/// FTP client for sending files: passive data connections, remote folders made as needed.
	/// Every unexpected reply or socket error throws an exception with a readable message.
	/// </summary>
	public class FtpClient : IDisposable
	{
		/// <summary>When set, the dialogue with the server is written through it.</summary>
		public Action<string> VerboseOutput;

		/// <summary>
		/// Control and Reader are null before Connect and after Dispose, and Send throws while
		/// Control is null.
		/// </summary>
		private Socket Control;
		private StreamReader Reader;
		private Encoding Enc = new UTF8Encoding(false);
		/// <summary>
		/// 30 seconds, used for receive and send on the control socket and for send on the data
		/// socket.
		/// </summary>
		private const int Timeout = 30000;

		public void Connect(string Host, int Port)
		{
			Control = SockExt.TcpConnect(Host, Port);
			Control.ReceiveTimeout = Timeout;
			Control.SendTimeout = Timeout;
			// ownsSocket is false, so disposing Reader leaves the socket open; Dispose closes it
			// separately.
			Reader = new StreamReader(new NetworkStream(Control, false), Enc);
			// The server's greeting must be 220 before any command is sent.
			Expect(null, ReadReply(), 220);
		}

		public void Login(string User, string Password)
		{
			// 230 means logged in without a password; 331 asks for PASS, to which 230 or 202 is
			// accepted.
			int Code = Command("USER " + User, 230, 331);
			if (Code == 331)
				Command("PASS " + Password, 230, 202);
		}

		/// <summary>Goes to a remote folder given with '\' or '/' between its levels, making the levels that are missing.</summary>
		public void ChangeWorkingDirectory(string RemoteDir)
		{
			string Dir = RemoteDir.Replace('\\', '/');
			if (Dir.Length == 0)
				return;
			string Reply;
			// Send does no check here, so a failed CWD does not throw. The whole path is tried in
			// one step first, and level by level only when that fails.
			if (Send("CWD " + Dir, out Reply) == 250)
				return;
			// An absolute path restarts from the root before the step-by-step walk.
			if (Dir.StartsWith("/"))
				Command("CWD /", 250);
			foreach (string Level in Dir.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (Send("CWD " + Level, out Reply) == 250)
					continue;
				// A level that cannot be entered is made and then entered. For "a/b" where only a
				// exists: CWD a succeeds, CWD b fails, then MKD b and CWD b.
				Command("MKD " + Level, 257);
				Command("CWD " + Level, 250);
			}
		}

		public void SetBinaryMode(bool Binary)
		{
			Command(Binary ? "TYPE I" : "TYPE A", 200);
		}

		public void TransmitFile(string LocalPath, string RemoteName)
		{
			using (FileStream fs = Ext.Open(LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				using (Socket Data = OpenPassive())
				{
					// The data socket is connected before STOR is sent. 125 and 150 both mean the
					// server is ready for the data.
					Command("STOR " + RemoteName, 125, 150);
					byte[] Buffer = new byte[65536];
					int n;
					while ((n = fs.Read(Buffer, 0, Buffer.Length)) > 0)
					{
						int Sent = 0;
						// Socket.Send may take fewer bytes than asked, so the loop repeats until
						// the whole block is sent.
						while (Sent < n)
							Sent += Data.Send(Buffer, Sent, n - Sent, SocketFlags.None);
					}
					// Closing the data connection tells the server the file has ended. Only then
					// does it send its 226 or 250 on the control socket, which is read below.
					Data.Shutdown(SocketShutdown.Send);
					Data.Close();
				}
			}
			Expect("STOR " + RemoteName, ReadReply(), 226, 250);
		}

		public void DeleteFile(string RemoteName)
		{
			Command("DELE " + RemoteName, 250);
		}

		public void Quit()
		{
			Command("QUIT", 221);
		}

		public void Dispose()
		{
			if (Reader != null)
				Reader.Dispose();
			if (Control != null)
				Control.Close();
			Reader = null;
			Control = null;
		}

		// ------- Protocol -------

		private Socket OpenPassive()
		{
			string Reply;
			Send("PASV", out Reply);
			Expect("PASV", Reply, 227);
			// The reply carries "(h1,h2,h3,h4,p1,p2)". The text between the parentheses is split
			// on commas, and without parentheses the array is empty.
			int Open = Reply.IndexOf('('), Close = Reply.IndexOf(')');
			string[] Parts = (Open >= 0 && Close > Open) ? Reply.Substring(Open + 1, Close - Open - 1).Split(',') : new string[0];
			if (Parts.Length != 6)
				throw new IOException("Wrong FTP reply to \"PASV\": " + Reply);
			IPAddress Address = IPAddress.Parse(String.Join(".", Parts, 0, 4));
			// Port = p1 * 256 + p2. For example, 19 and 137 give 4864 + 137 = 5001.
			int Port = Int32.Parse(Parts[4].Trim()) * 256 + Int32.Parse(Parts[5].Trim());
			Socket Data = new Socket(Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			Data.SendTimeout = Timeout;
			Data.Connect(new IPEndPoint(Address, Port));
			return Data;
		}

		private int Command(string Line, params int[] Expected)
		{
			string Reply;
			Send(Line, out Reply);
			return Expect(Line, Reply, Expected);
		}

		private int Send(string Line, out string Reply)
		{
			if (Control == null)
				throw new IOException("Not connected to an FTP server.");
			if (VerboseOutput != null)
				VerboseOutput("> " + (Line.StartsWith("PASS ") ? "PASS ****" : Line));
			byte[] Bytes = Enc.GetBytes(Line + "\r\n");
			Control.Send(Bytes);
			Reply = ReadReply();
			return ReplyCode(Reply);
		}

		// A reply, all of its lines when it has several.
		private string ReadReply()
		{
			string Line = Reader.ReadLine();
			if (Line == null)
				throw new IOException("The FTP server closed the connection.");
			string Reply = Line;
			// A reply whose first line has '-' after the code goes on until a line that starts
			// with the same code and a space. A null line, meaning the connection closed, is
			// replaced by that end marker so the loop stops.
			if (Line.Length >= 4 && Line[3] == '-')
			{
				string End = Line.Substring(0, 3) + " ";
				while (!(Line = Reader.ReadLine() ?? End).StartsWith(End))
					Reply += "\r\n" + Line;
				Reply += "\r\n" + Line;
			}
			if (VerboseOutput != null)
				VerboseOutput(Reply);
			return Reply;
		}

		private static int ReplyCode(string Reply)
		{
			int Code;
			// A reply without a three-digit code gives 0. No caller expects 0, so Expect throws.
			if (Reply.Length < 3 || !Int32.TryParse(Reply.Substring(0, 3), out Code))
				return 0;
			return Code;
		}

		private static int Expect(string Line, string Reply, params int[] Expected)
		{
			int Code = ReplyCode(Reply);
			if (Array.IndexOf(Expected, Code) < 0)
			{
				// The password is also masked in the exception message.
				if (Line != null && Line.StartsWith("PASS "))
					Line = "PASS ****";
				throw new IOException((Line == null ? "Unexpected FTP reply: " : "Unexpected FTP reply to \"" + Line + "\": ") + Reply);
			}
			return Code;
		}
	}
}
