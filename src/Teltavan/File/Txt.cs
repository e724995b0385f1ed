using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Teltavan.File
{
    /// <summary>
    /// Txt files management.
    /// </summary>
	public class Txt
	{
        /// <summary>
        /// Bom code.
        /// </summary>
        public enum BomCode
        {
            None = 0,
            UTF8 = 1,
            UTF16LE = 2,
            UTF16BE = 3,
            UTF32LE = 4,
            UTF32BE = 5,
        }

        // stream object
        private Stream m_Stream = null;


        // current encoding object for visible characters
        private Encoding m_Encoding = null;

        // encoder object: used to get bytes from chars
        private Encoder m_Encoder = null;

        // decoder object: used to get chars from bytes
        private Decoder m_Decoder = null;

        // byte buffer used to read and write
        private byte[] m_BufBytes = null;

        // char buffer used to read and write
        private char[] m_BufChars = null;

        // position within the local char buffer
        private int m_BufPos = 0;

        // end position within the local char buffer
        private int m_BufEnd = 0;

        // string builder
        private StringBuilder m_StringBuild = null;


        // stream position after the byte order mark, set by BomRead and BomWrite
        private long m_BomPosition = 0;


        /// <summary>
        /// Newline string that is used in the generated text.
        /// '\r\n' type: CR + LF = 13 + 10
        /// </summary>
        public string NewLine = "\r\n";
         

        /// <summary>
        /// Base stream.
        /// </summary>
		public Stream BaseStream
		{
			get { return m_Stream; }
		}

        /// <summary>
        /// Encoding of the text stream to manage.
        /// </summary>
        public Encoding Encoding
        {
            get { return m_Encoding; }
        }

        /// <summary>
        /// Byte order mark start position in bytes. Valid after the call of BomRead function.
        /// The BomWrite function writes zero bytes for the BomCode.None value.
        /// </summary>
        public long BomPosition
        {
            get { return m_BomPosition; }
        }


        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="stream">stream with open file</param>
        public Txt(Stream stream)
        {
            // fields initialization
            m_Encoding = null;
            m_Encoder = null;
            m_Decoder = null;
            m_BufBytes = null;
            m_BufChars = null;
            m_StringBuild = null;


            // parameter check
            m_Stream = stream;
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
         }


        /// <summary>
        /// Dispose and release memory of the class instance.
        /// </summary>
        public void Dispose()
        {
            // save buffer content of a writer and flush the stream, if necessary
            if (m_Encoder != null)
            {
                WriteBuffer(true);
                m_Stream.Flush();
            }

            m_Encoder = null;
            m_Decoder = null;
            m_Encoding = null;
            m_Stream = null;
            m_BufBytes = null;
            m_BufChars = null;
            m_StringBuild = null;
        }



        /// <summary>
        /// Find the byte order mark (BOM) to determine the encoding type of the txt file.
        /// The function positions the file stream to the start of the first data byte.
        /// </summary>
        /// <returns>bom signature value or code</returns>
        public BomCode BomRead()
        {
            // check the stream object properties
            if (!m_Stream.CanRead || !m_Stream.CanSeek || m_Stream.Position != 0)
                throw new InternalException();

            int c;

            // detect the byte order mark
            // file stream position is set relatively to the bom to the first visible characters
            c = m_Stream.ReadByte();
            if (c == 0xEF)  // UTF8 = 0xEF, 0xBB, 0xBF
            {
                if (m_Stream.ReadByte() == 0xBB && m_Stream.ReadByte() == 0xBF)
                {
                    m_BomPosition = 3;
                    return BomCode.UTF8;
                }
            }
            else if (c == 0xFF) // UTF16LE = 0xFF, 0xFE  or  UTF32LE = 0xFF, 0xFE, 0x00, 0x00
            {
                if (m_Stream.ReadByte() == 0xFE)
                {
                    if (m_Stream.ReadByte() == 0 && m_Stream.ReadByte() == 0)
                    {
                        m_BomPosition = 4;
                        return BomCode.UTF32LE;
                    }
                    else
                    {
                        m_Stream.Position = 2;
                        m_BomPosition = 2;
                        return BomCode.UTF16LE;
                    }
                }
            }
            else if (c == 0xFE) // UTF16BE = 0xFE, 0xFF
            {
                if (m_Stream.ReadByte() == 0xFF)
                {
                    m_BomPosition = 2;
                    return BomCode.UTF16BE;
                }
            }
            else if (c == 0x00) // UTF32BE = 0x00, 0x00, 0xFE, 0xFF
            {
                if (m_Stream.ReadByte() == 0x00 && m_Stream.ReadByte() == 0xFE && m_Stream.ReadByte() == 0xFF)
                {
                    m_BomPosition = 4;
                    return BomCode.UTF32BE;
                }
            }

            // reset to start position
            m_Stream.Position = 0;
            m_BomPosition = 0;
            return BomCode.None;
        }


        /// <summary>
        /// Write a byte order mark, if given. Writing will start on position 0, eventually existing bytes are overwritten.
        /// </summary>
        /// <param name="Bom">byte order mark code</param>
        public void BomWrite(BomCode Bom)
        {
            // check the stream object properties
            if (!m_Stream.CanWrite || m_Stream.Position != 0)
                throw new InternalException();

            byte[] preamble = GetBomPreamble(Bom);
            if (preamble != null)  // Bom != BomCode.None
            {
                m_Stream.Write(preamble, 0, preamble.Length);
                m_BomPosition = preamble.Length;
                return;
            }

            // reset the bom position
            m_BomPosition = 0;
        }


        /// <summary>
        /// Get the bom bytes of the encoding, if given.
        /// </summary>
        /// <param name="Bom">byte order mark code</param>
        /// <returns>byte array with the BOM bytes or NULL if Bom == BomCode.None</returns>
        public static Byte[] GetBomPreamble(BomCode Bom)
        {
            Byte[] preamble = null;

            switch (Bom)
            {
                // byte order mark bytes of the unicode encodings
                case BomCode.UTF8:
                    preamble = new byte[] { 0xEF, 0xBB, 0xBF };
                    break;
                case BomCode.UTF16LE:
                    preamble = new byte[] { 0xFF, 0xFE };
                    break;
                case BomCode.UTF16BE:
                    preamble = new byte[] { 0xFE, 0xFF };
                    break;
                case BomCode.UTF32LE:
                    preamble = new byte[] { 0xFF, 0xFE, 0x00, 0x00 };
                    break;
                case BomCode.UTF32BE:
                    preamble = new byte[] { 0x00, 0x00, 0xFE, 0xFF };
                    break;

                case BomCode.None:
                    break;
                default:
                    throw new InternalException();
            }
            return preamble;
        }


        /// <summary>
        /// Create an encoding object.
        /// </summary>
        /// <param name="Bom">byte order mark type for unicode text files</param>
        /// <param name="CodePage">windows code page for character tables</param>
        /// <returns>encoding for stream reader or writer</returns>
        static public System.Text.Encoding BomCreateEncoding(BomCode Bom, int CodePage)
        {
            switch (Bom)
            {
                case BomCode.None:      return System.Text.Encoding.GetEncoding(Ext.CodePageUse(CodePage));  // visible characters in byte array
                case BomCode.UTF8:      return new System.Text.UTF8Encoding(false, true);
                case BomCode.UTF16LE:   return new System.Text.UnicodeEncoding(false, false, true);
                case BomCode.UTF16BE:   return new System.Text.UnicodeEncoding(true, false, true);
                case BomCode.UTF32LE:   return new System.Text.UTF32Encoding(false, false, true);
                case BomCode.UTF32BE:   return new System.Text.UTF32Encoding(true, false, true);
                default: throw new InternalException();
            }
        }


        /// <summary>
        /// Set new text encoding.
        /// </summary>
        /// <param name="encoding">encoding type</param>
        public void SetEncoding(Encoding encoding)
        {
            // write or flush buffer from previent encoding, if necessary
            if (m_Encoder != null)
            {
                WriteBuffer(true);
                m_Stream.Flush();
            }
            m_Encoder = null;
            m_Decoder = null;

            // check the parameter, own the new encoding object
            if (encoding == null)
            {
                throw new ArgumentNullException("encoding");
            }
            m_Encoding = encoding;
        }


        /// <summary>
        /// Start read sequence.
        /// </summary>
        public void StartRead()
        {
            if (!m_Stream.CanRead)
                throw new InternalException();
            
            Flush();  // if m_Encoder != null
            m_Encoder = null;

            // decoder reset is done in file.Flush()
            if (m_Decoder == null)
                m_Decoder = m_Encoding.GetDecoder();

            // set buffer to initial values
            m_BufPos = 0;
            m_BufEnd = 0;
            m_BufBytes = new byte[1024];
            m_BufChars = new Char[m_Encoding.GetMaxCharCount(m_BufBytes.Length)];
        }


        /// <summary>
        /// Start write sequence.
        /// </summary>
        public void StartWrite()
        {
            if (!m_Stream.CanWrite)
                throw new InternalException();

            Flush();  // if m_Decoder != null
            m_Decoder = null;

            // encoder reset is done in file.Flush()
            if (m_Encoder == null)
                m_Encoder = m_Encoding.GetEncoder();

            // set buffer to initial values
            m_BufPos = 0;
            m_BufEnd = 1024;
            m_BufChars = new Char[m_BufEnd];
            m_BufBytes = new byte[m_Encoding.GetMaxByteCount(m_BufChars.Length)];
        }


        /// <summary>
        /// Manage byte order mark, prepare for next write operation.
        /// </summary>
        /// <param name="BomDefault">default byte order mark code to use, if not detectable from content</param>
        /// <param name="CodePage">windows code page for character tables</param>
        /// <param name="BomNew">byte order mark code to use after MaxSize reached</param>
        /// <param name="WriteBom">true: byte-order-mark is written if required</param>
        /// <param name="MaxSize">file size limit with automatic replacement</param>
        /// <returns>true: bom mark needs to be changed</returns>
        public bool BomReadWriteEncodingAppend(BomCode BomDefault, int CodePage, BomCode BomNew, bool WriteBom, long MaxSize)
        {
            bool BlankContent = false;
            BomCode Bom = BomRead();  // detect the bom type, if present, update file.BomLength

            if (Bom == BomCode.None)  // keep the position after the bom mark or at the start of stream
            {
                Bom = BomDefault;
            }

            // set the file stream position to the end at index 0 also for '{append]'
            m_Stream.Seek(0, SeekOrigin.End);

            // check for exceeded maximum size, create new file contents
            // a specialized reader must be used, which supports byte order mark detectioin, Note: the code below supports only simple cases
            if (MaxSize > 0 && m_Stream.Position > MaxSize)
            {
                if (MaxSize < 1024)
                    throw new InternalException();

                // set encoder new to the original state
                SetEncoding(Txt.BomCreateEncoding(Bom, CodePage));

                // position at the last 1/5 part of the file
                m_Stream.Seek((MaxSize / 5) - MaxSize, SeekOrigin.End);

                // open a reader and read all lines of the file
                this.StartRead();
                List<string> ErrorLines = new List<string>(1024);
                string line;
                while ((line = this.ReadLine(null)) != null)
                    ErrorLines.Add(line);
                this.Flush();

                // set the file starting position and truncate the old text
                m_Stream.Seek(0, SeekOrigin.Begin);
                m_Stream.SetLength(0);

                // write new Unicode BOM mark and set the new Unicode type for future output
                if (WriteBom)
                    BomWrite(BomNew);
                SetEncoding(Txt.BomCreateEncoding(BomNew, CodePage));

                // create a file writer with maximum length limitation and write the collected lines
                this.StartWrite();
                int ListLength = ErrorLines.Count;
                for (int ListPos = 1; ListPos < ListLength; ListPos++)
                    this.WriteLine(ErrorLines[ListPos]);
            }
            else
            {
                // create a new file, write the byte order mark if required and override the position after the optional BOM mark
                if (m_Stream.Position == 0)
                {
                    BlankContent = true;

                    // for 'created' and 'blankuni' parameter mode the
                    // byte order mark shall be used also when appending data
                    Bom = BomNew;

                    if (WriteBom)
                        BomWrite(Bom);
                }
                
                // now write, file stream position is at the correct location, the file object position set is optional only
                SetEncoding(Txt.BomCreateEncoding(Bom, CodePage));
                this.StartWrite(); // position must be set !!!
            }

            return BlankContent;
        }


        /// <summary>
        /// Clear read or write buffer and flush encoder and decoder.
        /// </summary>
        public void Flush()
        {
            if (m_Encoder != null)
            {
                WriteBuffer(true);
                m_Stream.Flush();
                m_Encoder.Reset();
            }
            if (m_Decoder != null)
                m_Decoder.Reset();
        }


        /// <summary>
        /// Does the buffer contain another char value?
        /// </summary>
        public bool EndOfStream
        {
            get
            {
                if (m_BufPos < m_BufEnd)
                    return false;
                return ! ReadBuffer();
            }
        }


        /// <summary>
        /// Read the current character without advancing the data stream position.
        /// </summary>
        /// <returns>character value, or -1 if all chars are used</returns>
        public int Peek()
        {
            if (m_BufPos >= m_BufEnd && ! ReadBuffer())
            {
                return -1;
            }
            return m_BufChars[m_BufPos];
        }


        /// <summary>
        /// Read the next character and advance the data stream position.
        /// </summary>
        /// <returns>character value, or -1 if all chars are used</returns>
        public int Read()
        {
            if (m_BufPos >= m_BufEnd && ! ReadBuffer())
            {
                return -1;
            }
            return m_BufChars[m_BufPos++];
        }


        /// <summary>
        /// Read a maximum of 'count' characters from the stream and write the data to 'buffer', beginning at 'index'.
        /// </summary>
        /// <param name="buffer">target buffer for characters</param>
        /// <param name="index">start index in target buffer</param>
        /// <param name="count">number of characters to read</param>
        /// <returns>number or read characters</returns>
        public int Read([In, Out] char[] buffer, int index, int count)
        {
            // check parameters
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            if (buffer.Length - index < count)
            {
                throw new IndexOutOfRangeException("buffer.Length");
            }
            if (count == 0)
            {
                return 0;
            }

            int read = 0;
            do
	        {
                if (m_BufPos >= m_BufEnd && !ReadBuffer())
                {
                    break;
                }
                buffer[index + read++] = m_BufChars[m_BufPos++];
	        }
            while (read < count);

            return read;
        }


         /// <summary>
        /// Read all remaining characters in the data stream until the end.
        /// </summary>
        /// <returns>String object</returns>
        public string ReadToEnd()
        {
            if (m_StringBuild == null)
                m_StringBuild = new StringBuilder(1024);
            else
                m_StringBuild.Length = 0;

            if (m_BufPos < m_BufEnd)
                m_StringBuild.Append(m_BufChars, m_BufPos, m_BufEnd - m_BufPos);

            while (ReadBuffer())
            {
                m_StringBuild.Append(m_BufChars, 0, m_BufEnd);
            }

            return m_StringBuild.ToString();
        }


        /// <summary>
        /// Fills the buffer with maximum the size of the buffer.
        /// This function does not return false for empty buffers,
        /// access can be continued in the new buffer.
        /// </summary>
        /// <returns>false: all bytes read from the current stream</returns>
        private bool ReadBuffer()
        {
            m_BufPos = 0;
            m_BufEnd = 0;

            int bytes;
            while ((bytes = m_Stream.Read(m_BufBytes, 0, m_BufBytes.Length)) != 0)
            {
                m_BufEnd = m_Decoder.GetChars(m_BufBytes, 0, bytes, m_BufChars, 0);
                if (m_BufEnd > 0)
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Read the next line form the data stream, filtered characters are replaced by blanks.
        /// </summary>
        /// <param name="IsFilterCharMethod">optional filter method</param>
        /// <returns>null in the case of empty buffer</returns>
        public string ReadLine(Chr.IsCharTypeDelegate IsFilterCharMethod = null)
        {

            // char check
            if (m_BufPos >= m_BufEnd && !ReadBuffer())
                return null;  // reader is at the end of stream

            bool DoCharCheck = (IsFilterCharMethod != null);

            // set new string builder object
            if (m_StringBuild == null)
                m_StringBuild = new StringBuilder(1024);
            else
                m_StringBuild.Length = 0;


            // read a new line or the rest of characters
            do
            {
                int pos = m_BufPos;

                // read the visible chars of the line, m_BufPos, pos
                do
                {
                    char ch = m_BufChars[pos];

                    if (ch == 13 || ch == 10)
                    {
                        string s;
                        if (m_StringBuild.Length > 0)
                        {
                            m_StringBuild.Append(m_BufChars, m_BufPos, pos - m_BufPos);
                            s = m_StringBuild.ToString();
                        }
                        else
                        {
                            s = new string(m_BufChars, m_BufPos, pos - m_BufPos);
                        }
                        m_BufPos = pos + 1;

                        // remove the next eventually following '\n', '\r' combination
                        if (m_BufPos < m_BufEnd || ReadBuffer())
                        {
                            if (ch == 13 && m_BufChars[m_BufPos] == 10 || ch == 10 && m_BufChars[m_BufPos] == 13)
                            {
                                m_BufPos++;
                            }
                        }
                        return s;
                    }

                    // apply user filter, don't change the blank char
                    if (DoCharCheck && ch != 32 && IsFilterCharMethod(ch))
                        m_BufChars[pos] = (char)32;

                    pos++;
                }
                while (pos < m_BufEnd);


                // read the rest of chars (no line end in current buffer)
                pos = m_BufEnd - m_BufPos;
                m_StringBuild.Append(m_BufChars, m_BufPos, pos);

            } 
            while (ReadBuffer());

            // return all visible chars up to the end
            return m_StringBuild.ToString();
         }


        /// <summary>
        /// Write the current buffer space content to the file and eventually flush the encoder.
        /// </summary>
        /// <param name="FlushEncoder"></param>
        private void WriteBuffer(bool FlushEncoder)
        {
            if (m_BufPos > 0 || FlushEncoder)
            {
                int bytes = m_Encoder.GetBytes(m_BufChars, 0, m_BufPos, m_BufBytes, 0, FlushEncoder);
                if (bytes > 0)
                {
                    m_Stream.Write(m_BufBytes, 0, bytes);
                }
                m_BufPos = 0;
            }
        }


        /// <summary>
        /// Write a character at the end of the buffer space.
        /// </summary>
        /// <param name="char"></param>
        public void Write(char value)
        {
            if (m_BufPos >= m_BufEnd)
                WriteBuffer(false);
            m_BufChars[m_BufPos++] = value;
        }


        /// <summary>
        /// Write an array of characters.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="index"></param>
        /// <param name="count"></param>
        public void Write(char[] buffer, int index, int count)
        {
            if (buffer == null)            
                throw new ArgumentNullException("buffer");
            if (index < 0)
                throw new ArgumentOutOfRangeException("index");
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");
            if (buffer.Length - index < count)
                throw new IndexOutOfRangeException("buffer.Length");

            for (int i = 0; i < count; i++)
            {
                if (m_BufPos >= m_BufEnd)
                    WriteBuffer(false);
                m_BufChars[m_BufPos++] = buffer[index + i];
            }
        }


        /// <summary>
        /// Write a character string.
        /// </summary>
        /// <param name="string"></param>
        public void Write(string value)
        {
            if (value != null)
            {
                int count = value.Length;
                int i = 0;

                while (count > 0)
                {
                    if (m_BufPos >= m_BufEnd)
                        WriteBuffer(false);

                    int size = m_BufEnd - m_BufPos;
                    if (size > count)
                        size = count;

                    value.CopyTo(i, m_BufChars, m_BufPos, size);
                    m_BufPos += size;
                    i += size;
                    count -= size;
                }
            }
        }


        /// <summary>
        /// Write a string with new line
        /// </summary>
        /// <param name="value">string to write</param>
        public void WriteLine(string value)
        {
            this.Write(value);
            this.Write(this.NewLine);
        }


        /// <summary>
        /// Write a new line
        /// </summary>
        public void WriteLine()
        {
            this.Write(this.NewLine);
        }
    

        /// <summary>
        /// Implements the stream text reader class.
        /// </summary>
		public class Reader : TextReader
		{
        	private Txt ts;


			/// <summary>
			/// Class constructor.
			/// </summary>
			public Reader(Txt TeltavanFileTxt)
			{
                ts = TeltavanFileTxt;
			}


            public override void Close()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            
            /// <summary>
            /// Frees memory, only internal class member functions can access the real object directly.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                try
                {
                    // Release managed resources
                    if (disposing && ts != null)
                    {
                        ts.Dispose();
                    }
                }
                    finally
                {
                    if (disposing) ts = null;
                    base.Dispose(disposing);
                }
            }


            public override int Peek()
            {
                // memory check
                if (ts == null) throw new ObjectDisposedException(null);

                return ts.Peek();
            }


            public override int Read()
            {
                // memory check
                if (ts == null) throw new ObjectDisposedException(null);

                return ts.Read();
            }

            public override int Read([In, Out] char[] buffer, int index, int count)
            {
                // memory check
                if (ts == null) throw new ObjectDisposedException(null);

                return ts.Read(buffer, index, count);
            }

            public override string ReadToEnd()
            {
                // memory check
                if (ts == null)
                {
                    throw new ObjectDisposedException(null);
                }

                return ts.ReadToEnd();
            }

            public override string ReadLine()
            {
                // memory check
                if (ts == null)
                {
                    throw new ObjectDisposedException(null);
                }

                return ts.ReadLine(null);
            }
        }


        /// <summary>
        /// Implements the stream text writer class.
        /// </summary>
		public class Writer : TextWriter
		{
        	private Txt ts;


			/// <summary>
			/// Class constructor.
			/// </summary>
			public Writer(Txt TeltavanFileTxt)
			{
                ts = TeltavanFileTxt;
                CoreNewLine = ts.NewLine.ToCharArray();
			}
            

            public override void Close()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }


            /// <summary>
            /// Dispose and release memory
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                try
                {
                    // Release managed resources
                    if (disposing && ts != null)
                    {
                        ts.Dispose();
                    }
                }
                finally
                {
                    if (disposing)
                        ts = null;
                    base.Dispose(disposing);
                }
            }


            public override void Flush()
            {
                // memory check
                if (ts == null) 
                    throw new ObjectDisposedException(null);

                ts.Flush();
            }


            public override Encoding Encoding
            {
                get
                {
                    // memory check
                    if (ts == null)
                        throw new ObjectDisposedException(null);

                    return ts.Encoding;
                }
            }


            public override String NewLine
            {
                get
                {
                    // memory check
                    if (ts == null)
                        throw new ObjectDisposedException(null);

                    return ts.NewLine;
                }
                set
                {
                    // memory check
                    if (ts == null)
                        throw new ObjectDisposedException(null);

                    ts.NewLine = (value == null ? "\r\n" : value);
                    CoreNewLine = ts.NewLine.ToCharArray();
                }
            }


            public override void Write(char value)
            {
                // memory check
                if (ts == null)
                    throw new ObjectDisposedException(null);

                ts.Write(value);
            }


            public override void Write(char[] buffer, int index, int count)
            {
                // memory check
                if (ts == null)
                    throw new ObjectDisposedException(null);

                ts.Write(buffer, index, count);
            }
             
            
            public override void Write(string value)
            {
                // memory check
                if (ts == null)
                    throw new ObjectDisposedException(null);

                ts.Write(value);
            }


            public override void WriteLine()
            {
                // memory check
                if (ts == null)
                    throw new ObjectDisposedException(null);

                ts.WriteLine();
            }


            public override void WriteLine(string value)
            {
                // memory check
                if (ts == null)
                    throw new ObjectDisposedException(null);

                ts.WriteLine(value);
            }
        }
    }
}
