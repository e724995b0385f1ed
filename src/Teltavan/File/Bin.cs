using System;
using System.IO;
using System.Text;

namespace Teltavan.File
{
	/// <summary>
	/// Binary little-endian reader and writer that goes straight through to the stream:
	/// it buffers nothing, so the caller may move the stream's position between calls.
	/// </summary>
	public class Bin : IDisposable
	{
		private Stream m_Stream;
		private Encoding m_Encoding;
		private Decoder m_Decoder;
		private Encoder m_Encoder;
		private byte[] m_Buffer = new byte[8];

		public Bin(Stream stream)
		{
			m_Stream = stream;
		}

		public void Dispose()
		{
			m_Stream = null;
		}

		/// <summary>The encoding of strings, with a decoder when reading and an encoder when writing.</summary>
		public void SetEncoding(Encoding encoding, bool Read, bool Write)
		{
			m_Encoding = encoding;
			m_Decoder = Read ? encoding.GetDecoder() : null;
			m_Encoder = Write ? encoding.GetEncoder() : null;
		}

		private void ReadBytes(byte[] Buffer, int Count)
		{
			if (!m_Stream.ReadAll(Buffer, 0, Count))
				throw new EndOfStreamException("Unexpected end of file.");
		}

		public int ReadInt32()
		{
			ReadBytes(m_Buffer, 4);
			return m_Buffer[0] | (m_Buffer[1] << 8) | (m_Buffer[2] << 16) | (m_Buffer[3] << 24);
		}

		/// <summary>Reads ByteCount bytes and returns the text before the first Terminator.</summary>
		public string ReadString(int ByteCount, char Terminator)
		{
			byte[] Bytes = new byte[ByteCount];
			ReadBytes(Bytes, ByteCount);
			char[] Chars = new char[m_Decoder.GetCharCount(Bytes, 0, ByteCount, true)];
			int n = m_Decoder.GetChars(Bytes, 0, ByteCount, Chars, 0, true);
			string s = new string(Chars, 0, n);
			int End = s.IndexOf(Terminator);
			return (End < 0) ? s : s.Substring(0, End);
		}

		public int GetNumEncodingBytes(string s)
		{
			return m_Encoding.GetByteCount(s);
		}

		public void Write(byte Value)
		{
			m_Stream.WriteByte(Value);
		}

		public void Write(int Value)
		{
			m_Buffer[0] = (byte)Value;
			m_Buffer[1] = (byte)(Value >> 8);
			m_Buffer[2] = (byte)(Value >> 16);
			m_Buffer[3] = (byte)(Value >> 24);
			m_Stream.Write(m_Buffer, 0, 4);
		}

		/// <summary>Writes the encoded string, cut at MaxBytes and filled up to MinBytes.</summary>
		public void Write(string s, int MinBytes, int MaxBytes, byte Fill)
		{
			char[] Chars = s.ToCharArray();
			byte[] Bytes = new byte[m_Encoder.GetByteCount(Chars, 0, Chars.Length, true)];
			int n = Math.Min(m_Encoder.GetBytes(Chars, 0, Chars.Length, Bytes, 0, true), MaxBytes);
			m_Stream.Write(Bytes, 0, n);
			for (; n < MinBytes; n++)
				m_Stream.WriteByte(Fill);
		}
	}
}
