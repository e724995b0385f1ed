/*
 * Reads and writes a packed container format in two layouts, Frm0 and Frm1, which share one codec
 * in the static class Frm. The codec's Method value uses two bits. Bit 0 enables run-length coding
 * with a marker byte, and bit 1 XORs every byte with a key that advances by a fixed linear step
 * after each use. Writing a block sizes the output with CalcPackSize, encodes with EncodeData,
 * checks that both lengths agree and guards the data with a CRC32. Reading checks the CRC, sizes
 * the output with CalcUnpackSize and decodes with DecodeData. Headers and file records are
 * fixed-size little-endian buffers whose checks go through one shared CRC32 instance, and their
 * ReadFromFile methods report a failed check or an unexpected field value by returning false.
 */
using System;
using System.IO;

using Teltavan.Crc;

namespace Teltavan
  {
   namespace File
     {
      public static class Frm
        {
         /// <summary>
         /// Marker that starts a three-byte run code of marker, extra count and value. A literal
         /// byte equal to it must also be coded as a run, so the decoder does not mistake it for a
         /// code.
         /// </summary>
         private const int cFrmRle   = 0x000000a7;      //  167
         /// <summary>
         /// Multiplier of the XOR key step in NextXorByte.
         /// </summary>
         private const int cFrmMulc  = 0x0000009d;      //  157
         /// <summary>
         /// Addend of the XOR key step in NextXorByte.
         /// </summary>
         private const int cFrmAddc  = 0x000000ef;      //  239
         /// <summary>
         /// Key byte for the first coded byte of every buffer; each encode, size calculation and
         /// decode restarts from it.
         /// </summary>
         private const int cFrmSeed  = 0x00000093;      //  147

         /// <summary>
         /// Created on first use and shared by every header, record and data check. Each user
         /// restarts it, so one calculation must finish before another begins; the setter lets a
         /// caller supply a different instance.
         /// </summary>
         private static Crc32R m_CRC32 = null;

         public static Crc32R CRC32
           {
            get
              {
               if (m_CRC32 == null)
                 {
                  m_CRC32 = new Crc32R();
                 }

               return m_CRC32;
              }

            set
              {
               m_CRC32 = value;
              }
           }

         /// <summary>
         /// Ties a header and a file record to the data of one packed block. ReadData sizes its
         /// read from File.FrmBytes, so File.ReadFromFile must run first. WriteBlock writes the
         /// file record itself before the data.
         /// </summary>
         public interface IFrmN
           {
            Frm.IHead Head
              {
               get;
              }

            Frm.IFile File
              {
               get;
              }

            byte[] ReadData(Stream fsFrmSrc);

            void WriteBlock(Stream fsFrmDst, Stream fsFilSrc);
           }

         /// <summary>
         /// Container header; each layout checks and stores only the fields its own buffer holds.
         /// </summary>
         public interface IHead
           {
            uint FrmVers
              {
               get;
               set;
              }

            uint FrmCompId
              {
               get;
               set;
              }

            uint FrmProdId
              {
               get;
               set;
              }

            int FrmCount
              {
               get;
               set;
              }

            uint FrmRelease
              {
               get;
               set;
              }

            bool ReadFromFile(Stream fsFrmSrc);

            void WriteToFile(Stream fsFrmDst);
           }

         public interface IFile
           {
            uint FrmMethod
              {
               get;
               set;
              }

            uint FrmFileId
              {
               get;
               set;
              }

            int FrmBytes
              {
               get;
               set;
              }

            bool ReadFromFile(Stream fsFrmSrc);

            void WriteToFile(Stream fsFrmDst);
           }

         /// <summary>
         /// Advances the key as (157 * key + 239) mod 256; from the seed 147 this gives 23318 mod
         /// 256 = 22 as the second key byte.
         /// </summary>
         private static int NextXorByte(int cXorByte)
           {
            return ((cFrmMulc * cXorByte + cFrmAddc) & 0xff);
           }

         /// <summary>
         /// Predicts EncodeData's output length by running the same run detection without writing.
         /// XOR does not change the length, so only bit 0 matters. This scan must stay identical to
         /// EncodeData's, or WriteBlock throws.
         /// </summary>
         public static int CalcPackSize(byte[] SrcDecBuf, uint Method)
           {
            int BytesLeft = SrcDecBuf.Length;            
            
            if ((Method & 1) == 0)
              {
               return BytesLeft;
              }

            int SrcDecIdx = 0;
            int SrcDecByte;
            int RngBytes;
            int CntBytes = 0;

            while (BytesLeft > 0)
              {
               BytesLeft--;
               SrcDecByte = SrcDecBuf[SrcDecIdx++];

               // A run starts at a marker byte or at three equal bytes; BytesLeft > 1 keeps both
               // lookahead indices in range. Example: 5,5,5,5 costs 3 bytes as marker, 3, 5, while
               // 5,5 costs 2 literal bytes.
               if (SrcDecByte == cFrmRle ||
                   (BytesLeft > 1 && SrcDecByte == SrcDecBuf[SrcDecIdx] && SrcDecByte == SrcDecBuf[SrcDecIdx + 1]))
                 {
                  // Counts repeats after the first byte, capped at 255 so the count fits in one
                  // byte; a longer run continues as another run code.
                  for (RngBytes = 0; BytesLeft > 0 && RngBytes < 255 && SrcDecByte == SrcDecBuf[SrcDecIdx]; SrcDecIdx++, RngBytes++, BytesLeft--)
                    {
                    }

                  CntBytes += 3;                                                // 3 bytes = CodeRle + CountByte + SrcByte
                 }
               else
                 {
                  CntBytes++;
                 }
              }

            return CntBytes;
           }

         /// <summary>
         /// Writes the coded form of SrcDecBuf into DstEncBuf, which must be at least as long as
         /// CalcPackSize reports, and returns the number of bytes written. The key advances once
         /// per byte written, including marker and count bytes, and the decoder mirrors this byte
         /// for byte.
         /// </summary>
         public static int EncodeData(byte[] DstEncBuf, byte[] SrcDecBuf, uint Method)
           {
            int BytesLeft = SrcDecBuf.Length;
            int XorByte = Frm.cFrmSeed;

            bool DoRLE = ((Method & 1) != 0);
            bool DoXOR = ((Method & 2) != 0);

            int DstEncIdx = 0;
            int SrcDecIdx = 0;

            while (BytesLeft > 0)
              {
               BytesLeft--;
               int SrcDecByte = SrcDecBuf[SrcDecIdx++];

               if (DoRLE)
                 {
                  // A lone marker value becomes marker, 0, marker, which decodes back to a single
                  // byte.
                  if (SrcDecByte == Frm.cFrmRle || (BytesLeft > 1 && SrcDecByte == SrcDecBuf[SrcDecIdx] && SrcDecByte == SrcDecBuf[SrcDecIdx + 1]))
                    {
                     if (DoXOR)
                       {
                        // Marker, count and value each take the next key byte, in that order.
                        DstEncBuf[DstEncIdx++] = (byte)(Frm.cFrmRle ^ XorByte);
                        XorByte = NextXorByte(XorByte);
                       }
                     else
                       {
                        DstEncBuf[DstEncIdx++] = Frm.cFrmRle;
                       }

                     int RngBytes;

                     for (RngBytes = 0; BytesLeft > 0 && RngBytes < 255 && SrcDecByte == SrcDecBuf[SrcDecIdx]; SrcDecIdx++, RngBytes++, BytesLeft--)
                       {
                       }

                     if (DoXOR)
                       {
                        DstEncBuf[DstEncIdx++] = (byte)(RngBytes ^ XorByte);
                        XorByte = NextXorByte(XorByte);

                        DstEncBuf[DstEncIdx++] = (byte)(SrcDecByte ^ XorByte);
                        XorByte = NextXorByte(XorByte);
                       }
                     else
                       {
                        DstEncBuf[DstEncIdx++] = (byte)RngBytes;
                        DstEncBuf[DstEncIdx++] = (byte)SrcDecByte;
                       }

                     // Skips the literal path, since the run's bytes were already consumed.
                     continue;
                    }
                 }

               if (DoXOR)
                 {
                  DstEncBuf[DstEncIdx++] = (byte)(SrcDecByte ^ XorByte);
                  XorByte = NextXorByte(XorByte);
                 }
               else
                 {
                  DstEncBuf[DstEncIdx++] = (byte)SrcDecByte;
                 }
              }

            return DstEncIdx;
           }

         /// <summary>
         /// Walks the coded buffer and sums the decoded length: one per literal, and count + 1 per
         /// run code, so marker, 3, 5 adds 4. Returns -1 when a marker is followed by fewer than
         /// two bytes. Without bit 0 the length is unchanged.
         /// </summary>
         public static int CalcUnpackSize(byte[] SrcEncBuf, uint Method)
           {
            int BytesLeft = SrcEncBuf.Length;

            if ((Method & 1) == 0)
              {
               return BytesLeft;
              }

            bool DoXOR = ((Method & 2) != 0);
            int XorByte = Frm.cFrmSeed;

            int CntBytes = 0;
            int SrcEncIdx = 0;

            while (BytesLeft > 0)
              {
               BytesLeft--;
               int SrcEncByte;

               if (DoXOR)
                 {
                  SrcEncByte = SrcEncBuf[SrcEncIdx++] ^ XorByte;
                  XorByte = NextXorByte(XorByte);
                 }
               else
                 {
                  SrcEncByte = SrcEncBuf[SrcEncIdx++];
                 }

               // The marker test uses the value after removing the XOR, so with bit 1 set the key
               // must advance for every byte to stay aligned with the encoder.
               if (SrcEncByte == Frm.cFrmRle)                                   // If SrcByteAsInt == Frm.CodeRle, then it's an code...
                 {
                  if (BytesLeft < 2)
                    {
                     return -1;
                    }

                  BytesLeft -= 2;
                  int RngBytes;

                  if (DoXOR)
                    {
                     RngBytes = SrcEncBuf[SrcEncIdx++] ^ XorByte;
                     XorByte = NextXorByte(XorByte);

                     SrcEncIdx++;      // SrcByte := [...] ^ Seed : The SrcByte is not part of the CntBytes and will be read later...
                     // The key still advances over the skipped value byte.
                     XorByte = NextXorByte(XorByte);
                    }
                  else
                    {
                     RngBytes = SrcEncBuf[SrcEncIdx++];
                     
                     SrcEncIdx++;      // SrcByte := [...] : The SrcByte is not part of the CntBytes and will be read later...
                    }

                  CntBytes += RngBytes + 1;
                 }
               else
                 {
                  CntBytes++;
                 }
              }

            return CntBytes;
           }

         /// <summary>
         /// Decodes SrcEncBuf into DstDecBuf, whose length must be the exact decoded size. Returns
         /// false on a truncated run code, on output that would overflow DstDecBuf, or when the
         /// input ends before DstDecBuf is full. It applies XOR whenever bit 1 is set; without bit
         /// 0, a marker value is copied as a literal.
         /// </summary>
         public static bool DecodeData(byte[] DstDecBuf, byte[] SrcEncBuf, uint Method)
           {
            int BytesLeft = DstDecBuf.Length;
            int SrcInfLeft = SrcEncBuf.Length;
            int XorByte = Frm.cFrmSeed;

            bool DoRLE = ((Method & 1) != 0);
            bool DoXOR = ((Method & 2) != 0);

            int DstDecIdx = 0;
            int SrcEncIdx = 0;

            while (SrcInfLeft > 0)
              {
               SrcInfLeft--;
               int SrcEncByte;

               if (DoXOR)
                 {
                  SrcEncByte = SrcEncBuf[SrcEncIdx++] ^ XorByte;
                  XorByte = NextXorByte(XorByte);
                 }
               else
                 {
                  SrcEncByte = SrcEncBuf[SrcEncIdx++];
                 }

               if (DoRLE && SrcEncByte == cFrmRle)
                 {
                  // A run code needs two more bytes; fewer means the data is truncated.
                  if (SrcInfLeft < 2)
                    {
                     return false;
                    }

                  SrcInfLeft -= 2;
                  int RngBytes;
                  int RngByte;

                  if (DoXOR)
                    {
                     RngBytes = SrcEncBuf[SrcEncIdx++] ^ XorByte;
                     XorByte = NextXorByte(XorByte);

                     RngByte = SrcEncBuf[SrcEncIdx++] ^ XorByte;
                     XorByte = NextXorByte(XorByte);
                    }
                  else
                    {
                     RngBytes = SrcEncBuf[SrcEncIdx++];
                     RngByte = SrcEncBuf[SrcEncIdx++];
                    }

                  // Writes the value once plus RngBytes more times, count + 1 in all, so a zero
                  // count yields one byte.
                  do
                    {
                     // Post-decrement: stops with false as soon as no output room is left.
                     if (BytesLeft-- <= 0)
                       {
                        return false;
                       }
                     DstDecBuf[DstDecIdx++] = (byte)RngByte;
                    }
                  while (RngBytes-- > 0);
                 }
               else
                 {
                  if (BytesLeft-- <= 0)                                         // End of buffer reached ?
                    {
                     return false;
                    }

                  DstDecBuf[DstDecIdx++] = (byte)SrcEncByte;
                 }
              }

            // True only when every output byte was filled.
            return (BytesLeft == 0);
           }
        }

      /// <summary>
      /// Layout with a 64-byte header and a 64-byte record per block. The record carries the packed
      /// length, the unpacked length and the data CRC, and the packed data follows it.
      /// </summary>
      public class Frm0 : Frm.IFrmN
        {
         public Frm0.CHead0 Head0;
         public Frm0.CFile0 File0;

         public Frm.IHead Head
           {
            get { return Head0; }
           }

         public Frm.IFile File
           {
            get { return File0; }
           }

         public Frm0()
           {
            Head0 = new Frm0.CHead0();
            File0 = new Frm0.CFile0();
           }

         public byte[] ReadData(Stream fsFrmSrc)
           {
            byte[] SrcEncBuf = new byte[File0.FrmBytes];                        // Packed size (encoded).

            Ext.ReadAll(fsFrmSrc, SrcEncBuf, 0, File0.FrmBytes);

            Crc32R CRC32 = Frm.CRC32;
            CRC32.Start();
            CRC32.Add(SrcEncBuf, 0, File0.FrmBytes);                            // Packed size (encoded).
            uint ComputeData = CRC32.Crc();

            // A CRC mismatch, a size that differs from the stored FrmSize, or a decoding failure
            // each give null rather than an exception.
            if (File0.FrmCrc32Data != ComputeData)
              {
               return null;
              }

            if (File0.FrmSize != Frm.CalcUnpackSize(SrcEncBuf, File0.FrmMethod))
              {
               return null;
              }

            byte[] DstDecBuf = new byte[File0.FrmSize];                         // Unpacked size (decoded).

            if (!Frm.DecodeData(DstDecBuf, SrcEncBuf, File0.FrmMethod))
              {
               return null;
              }

            return DstDecBuf;
           }

         /// <summary>
         /// Reads the whole source stream, capped through Ext.LimitFileSizeMB, and packs it with
         /// the FrmMethod already set in File0. It then writes the record followed by the packed
         /// bytes. The CRC is computed before the record is written because the record stores it.
         /// </summary>
         public void WriteBlock(Stream fsFrmDst, Stream fsFilSrc)
           {
            // WriteBlock is called for every file to be packed/writen to the frm file.

            File0.FrmSize = Ext.LimitFileSizeMB(fsFilSrc.Length, 1 << 10);
            byte[] SrcDecBuf = new byte[File0.FrmSize];
            Ext.ReadAll(fsFilSrc, SrcDecBuf, 0, File0.FrmSize);

            File0.FrmBytes = Frm.CalcPackSize(SrcDecBuf, File0.FrmMethod);
            byte[] DstEncBuf = new byte[File0.FrmBytes];

            // CalcPackSize and EncodeData must agree; a mismatch means their scans have diverged.
            if (File0.FrmBytes != Frm.EncodeData(DstEncBuf, SrcDecBuf, File0.FrmMethod))
              {
               throw new InternalException();
              }

            Crc32R CRC32 = Frm.CRC32;
            CRC32.Start();
            CRC32.Add(DstEncBuf, 0, File0.FrmBytes);                            // Packed size (encoded).
            File0.FrmCrc32Data = CRC32.Crc();

            File0.WriteToFile(fsFrmDst);
            
            fsFrmDst.Write(DstEncBuf, 0, File0.FrmBytes);                       // Write packed size bytes.
           }

         /// <summary>
         /// Compares the first four bytes with the header magic value in little-endian order. It
         /// then rewinds to position 0 so the header can be read from the start, which needs a
         /// seekable stream.
         /// </summary>
         public static bool DetectFile(Stream fsFrmSrc)
           {
            byte[] buf = new byte[4];

            Ext.ReadAll(fsFrmSrc, buf, 0, 4);

            bool Found = (buf[3] == 0x4d && buf[2] == 0x52 && buf[1] == 0x49 && buf[0] == 0x46);

            fsFrmSrc.Position = 0;

            return Found;
           }

         /// <summary>
         /// Layout: magic at 0, version at 4, product id at 8, count at 12, then checked fields at
         /// 16, 20 and 24, with a CRC check over bytes 0 to 59. FrmCompId and FrmRelease are not
         /// part of this layout and are neither read nor written.
         /// </summary>
         public class CHead0 : Frm.IHead
           {
            public const int ByteSize = 64;

            public uint FrmVers
              {
               get;
               set;
              }

            public uint FrmProdId
              {
               get;
               set;
              }

            public int FrmCount
              {
               get;
               set;
              }

            public uint FrmCompId
              {
               get;
               set;
              }

            public uint FrmRelease
              {
               get;
               set;
              }

            public bool ReadFromFile(Stream fsFrmSrc)
              {
               byte[] buf;

               buf = new byte[Frm0.CHead0.ByteSize];

               Ext.ReadAll(fsFrmSrc, buf, 0, Frm0.CHead0.ByteSize);

               Crc32R CRC32 = Frm.CRC32;

               // The check runs over the raw buffer before any field is parsed; a false result
               // rejects the header.
               if (!CRC32.StartCalcComp(buf, 0, 60))
                 {
                  return false;
                 }

               // All fields are read little-endian, lowest byte first.
               uint MagicCode = (uint)(buf[ 0] | (buf[ 1] << 8) | (buf[ 2] << 16) | (buf[ 3] << 24));

               FrmVers        = (uint)(buf[ 4] | (buf[ 5] << 8) | (buf[ 6] << 16) | (buf[ 7] << 24));
               FrmProdId      = (uint)(buf[ 8] | (buf[ 9] << 8) | (buf[10] << 16) | (buf[11] << 24));
               FrmCount       = (int)(buf[12] | (buf[13] << 8) | (buf[14] << 16) | (buf[15] << 24));

               uint File1Vers = (uint)(buf[16] | (buf[17] << 8) | (buf[18] << 16) | (buf[19] << 24));
               uint File1Lang = (uint)(buf[20] | (buf[21] << 8) | (buf[22] << 16) | (buf[23] << 24));
               uint File1Id   = (uint)(buf[24] | (buf[25] << 8) | (buf[26] << 16) | (buf[27] << 24));

               if (MagicCode != 0x4D524946)
                 {
                  return false;
                 }

               if (FrmVers != 0x00000000)
                 {
                  return false;
                 }

               // The count must lie within 0..4096; WriteToFile throws for values outside the same
               // range.
               if (FrmCount < 0 || FrmCount > 4096)
                 {
                  return false;
                 }

               // Bytes 16 to 19 must hold all ones, which is the value WriteToFile stores there.
               // Bytes 20 to 27 must be zero, and WriteToFile leaves them at zero.
               if (File1Vers != 0xffffffff)
                 {
                  return false;
                 }

               if (File1Lang != 0x00000000)
                 {
                  return false;
                 }

               if (File1Id != 0x00000000)
                 {
                  return false;
                 }

               return true;
              }

            public void WriteToFile(Stream fsFrmDst)
              {
               byte[] buf;

               buf = new byte[Frm0.CHead0.ByteSize];

               uint MagicCode = 0x4D524946;
               // Written at bytes 16 to 19, the position ReadFromFile checks for all ones.
               uint File1Id   = uint.MaxValue;

               if (FrmVers != 0x00000000)
                 {
                  throw new InternalException();
                 }

               if (FrmCount < 0 || FrmCount > 4096)
                 {
                  throw new InternalException();
                 }

               buf[ 0] = (byte)MagicCode;
               buf[ 1] = (byte)(MagicCode >> 8);
               buf[ 2] = (byte)(MagicCode >> 16);
               buf[ 3] = (byte)(MagicCode >> 24);
               buf[ 4] = (byte)FrmVers;
               buf[ 5] = (byte)(FrmVers >> 8);
               buf[ 6] = (byte)(FrmVers >> 16);
               buf[ 7] = (byte)(FrmVers >> 24);
               buf[ 8] = (byte)FrmProdId;
               buf[ 9] = (byte)(FrmProdId >> 8);
               buf[10] = (byte)(FrmProdId >> 16);
               buf[11] = (byte)(FrmProdId >> 24);
               buf[12] = (byte)FrmCount;
               buf[13] = (byte)(FrmCount >> 8);
               buf[14] = (byte)(FrmCount >> 16);
               buf[15] = (byte)(FrmCount >> 24);
               buf[16] = (byte)File1Id;
               buf[17] = (byte)(File1Id >> 8);
               buf[18] = (byte)(File1Id >> 16);
               buf[19] = (byte)(File1Id >> 24);

               Crc32R CRC32 = Frm.CRC32;

               // Uses the same 0..59 range that ReadFromFile checks, so any change to the range
               // must be made in both.
               CRC32.StartCalcStore(buf, 0, 60);

               fsFrmDst.Write(buf, 0, Frm0.CHead0.ByteSize);
              }
           }

         /// <summary>
         /// Layout: method at 0, file id at 4, packed length at 8, data CRC at 12, unpacked length
         /// at 16, and two fields at 20 and 24 that must be zero, with a CRC check over bytes 0 to
         /// 59.
         /// </summary>
         public class CFile0 : Frm.IFile
           {
            public const int ByteSize = 64;

            /// <summary>
            /// CRC of the packed bytes, set by WriteBlock and checked by ReadData.
            /// </summary>
            public uint   FrmCrc32Data;
            /// <summary>
            /// Unpacked length; ReadData requires CalcUnpackSize to return exactly this value.
            /// </summary>
            public int    FrmSize;

            public uint FrmMethod
              {
               get;
               set;
              }

            public uint FrmFileId
              {
               get;
               set;
              }

            public int FrmBytes
              {
               get;
               set;
              }

            public bool ReadFromFile(Stream fsFrmSrc)
              {
               byte[] buf;

               buf = new byte[Frm0.CFile0.ByteSize];

               Ext.ReadAll(fsFrmSrc, buf, 0, Frm0.CFile0.ByteSize);

               Crc32R CRC32 = Frm.CRC32;

               if (!CRC32.StartCalcComp(buf, 0, 60))
                 {
                  return false;
                 }

               FrmMethod          = (uint)(buf[ 0] | (buf[ 1] << 8) | (buf[ 2] << 16) | (buf[ 3] << 24));
               FrmFileId          = (uint)(buf[ 4] | (buf[ 5] << 8) | (buf[ 6] << 16) | (buf[ 7] << 24));
               FrmBytes           = (int)(buf[ 8] | (buf[ 9] << 8) | (buf[10] << 16) | (buf[11] << 24));
               FrmCrc32Data       = (uint)(buf[12] | (buf[13] << 8) | (buf[14] << 16) | (buf[15] << 24));
               FrmSize            = (int)(buf[16] | (buf[17] << 8) | (buf[18] << 16) | (buf[19] << 24));
               uint AnimationType = (uint)(buf[20] | (buf[21] << 8) | (buf[22] << 16) | (buf[23] << 24));
               uint UnknownCount  = (uint)(buf[24] | (buf[25] << 8) | (buf[26] << 16) | (buf[27] << 24));

               // The codec uses only bits 0 and 1, so values above 3 are rejected.
               if (FrmMethod > 0x00000003)
                 {
                  return false;
                 }

               Ext.LimitFileSizeInt(FrmBytes);
               Ext.LimitFileSizeInt(FrmSize);

               // Zero packed bytes can only decode to zero bytes.
               if (FrmBytes == 0 && FrmSize != 0)
                 {
                  return false;
                 }

               if (AnimationType != 0x00000000)
                 {
                  return false;
                 }

               if (UnknownCount != 0x00000000)
                 {
                  return false;
                 }

               return true;
              }

            public void WriteToFile(Stream fsFrmDst)
              {
               byte[] buf;

               buf = new byte[Frm0.CFile0.ByteSize];

               if (FrmMethod > 0x00000003)
                 {
                  throw new InternalException();
                 }

               Ext.LimitFileSizeInt(FrmBytes);
               Ext.LimitFileSizeInt(FrmSize);

               buf[ 0] = (byte)FrmMethod;
               buf[ 1] = (byte)(FrmMethod >> 8);
               buf[ 2] = (byte)(FrmMethod >> 16);
               buf[ 3] = (byte)(FrmMethod >> 24);
               buf[ 4] = (byte)FrmFileId;
               buf[ 5] = (byte)(FrmFileId >> 8);
               buf[ 6] = (byte)(FrmFileId >> 16);
               buf[ 7] = (byte)(FrmFileId >> 24);
               buf[ 8] = (byte)FrmBytes;
               buf[ 9] = (byte)(FrmBytes >> 8);
               buf[10] = (byte)(FrmBytes >> 16);
               buf[11] = (byte)(FrmBytes >> 24);
               buf[12] = (byte)FrmCrc32Data;
               buf[13] = (byte)(FrmCrc32Data >> 8);
               buf[14] = (byte)(FrmCrc32Data >> 16);
               buf[15] = (byte)(FrmCrc32Data >> 24);
               buf[16] = (byte)FrmSize;
               buf[17] = (byte)(FrmSize >> 8);
               buf[18] = (byte)(FrmSize >> 16);
               buf[19] = (byte)(FrmSize >> 24);

               Crc32R CRC32 = Frm.CRC32;

               CRC32.StartCalcStore(buf, 0, 60);

               fsFrmDst.Write(buf, 0, Frm0.CFile0.ByteSize);
              }
           }
        }

      /// <summary>
      /// Layout with a 32-byte header and a 16-byte record per block. The record has no unpacked
      /// length or CRC, so the data is followed by its own 4-byte CRC, and the unpacked size is
      /// recomputed from the data.
      /// </summary>
      public class Frm1 : Frm.IFrmN
        {
         public Frm1.CHead1 Head1;
         public Frm1.CFile1 File1;

         public Frm.IHead Head
           {
            get { return Head1; }
           }

         public Frm.IFile File
           {
            get { return File1; }
           }

         public Frm1()
           {
            Head1 = new Frm1.CHead1();
            File1 = new Frm1.CFile1();
           }

         public byte[] ReadData(Stream fsFrmSrc)
           {
            byte[] SrcEncBuf = new byte[File1.FrmBytes];
            Ext.ReadAll(fsFrmSrc, SrcEncBuf, 0, File1.FrmBytes);

            // The 4-byte little-endian CRC sits right after the packed bytes, so reading it here
            // leaves the stream at the next record.
            byte[] buf = new Byte[4];
            Ext.ReadAll(fsFrmSrc, buf, 0, 4);

            Crc32R CRC32 = Frm.CRC32;
            CRC32.Start();
            CRC32.Add(SrcEncBuf, 0, File1.FrmBytes);
            uint crcData = (uint)(buf[0] | (buf[1] << 8) | (buf[2] << 16) | (buf[3] << 24));

            if (crcData != CRC32.Crc())
              {
               return null;
              }

            // The size comes from the data itself, and DecodeData then has to fill exactly that
            // many bytes.
            int Size = Frm.CalcUnpackSize(SrcEncBuf, File1.FrmMethod);
            Ext.LimitFileSizeInt(Size);
            byte[] DstDecBuf = new byte[Size];

            if (!Frm.DecodeData(DstDecBuf, SrcEncBuf, File1.FrmMethod))
              {
               return null;
              }

            return DstDecBuf;
           }

         /// <summary>
         /// Writes the record, the packed bytes and the trailing CRC in that order, matching
         /// ReadData's read order; FrmMethod must be set in File1 beforehand.
         /// </summary>
         public void WriteBlock(Stream fsFrmDst, Stream fsFilSrc)
           {
            // Unlike in Frm0, the unpacked length stays local here, since the record has no field
            // for it.
            int SrcDecBufSize = Ext.LimitFileSizeMB(fsFilSrc.Length, 1 << 10);
            byte[] SrcDecBuf = new byte[SrcDecBufSize];
            Ext.ReadAll(fsFilSrc, SrcDecBuf, 0, SrcDecBufSize);

            File1.FrmBytes = Frm.CalcPackSize(SrcDecBuf, File1.FrmMethod);
            byte[] DstEncBuf = new byte[File1.FrmBytes];

            if (File1.FrmBytes != Frm.EncodeData(DstEncBuf, SrcDecBuf, File1.FrmMethod))
              {
               throw new InternalException();
              }

            File1.WriteToFile(fsFrmDst);
            
            fsFrmDst.Write(DstEncBuf, 0, File1.FrmBytes);
            
            Crc32R CRC32 = Frm.CRC32;

            CRC32.Start();
            CRC32.Add(DstEncBuf, 0, File1.FrmBytes);

            uint FrmCrc32Data = CRC32.Crc();
            byte[] buf = new byte[4];

            buf[0] = (byte)FrmCrc32Data;
            buf[1] = (byte)(FrmCrc32Data >> 8);
            buf[2] = (byte)(FrmCrc32Data >> 16);
            buf[3] = (byte)(FrmCrc32Data >> 24);
            
            fsFrmDst.Write(buf, 0, 4);
           }

         /// <summary>
         /// Layout: all-ones field at 0, magic at 4, version at 8, FrmCompId at 12, product id at
         /// 16, count at 20 and FrmRelease at 24, with a CRC check over 24 bytes from offset 4.
         /// </summary>
         public class CHead1 : Frm.IHead
           {
            public const int ByteSize = 32;

            public uint FrmVers
              {
               get;
               set;
              }

            public uint FrmCompId
              {
               get;
               set;
              }

            public uint FrmProdId
              {
               get;
               set;
              }

            public int FrmCount
              {
               get;
               set;
              }

            public uint FrmRelease
              {
               get;
               set;
              }

            public bool ReadFromFile(Stream fsFrmSrc)
              {
               byte[] buf;

               buf = new byte[Frm1.CHead1.ByteSize];

               Ext.ReadAll(fsFrmSrc, buf, 0, Frm1.CHead1.ByteSize);

               Crc32R CRC32 = Frm.CRC32;

               // The check starts at offset 4, so the all-ones field at 0 is not covered.
               if (!CRC32.StartCalcComp(buf, 4, 24))
                 {
                  return false;
                 }

               uint HeadCrcPos = (uint)(buf[ 0] | (buf[ 1] << 8) | (buf[ 2] << 16) | (buf[ 3] << 24));
               uint MagicCode  = (uint)(buf[ 4] | (buf[ 5] << 8) | (buf[ 6] << 16) | (buf[ 7] << 24));
               FrmVers         = (uint)(buf[ 8] | (buf[ 9] << 8) | (buf[10] << 16) | (buf[11] << 24));
               FrmCompId       = (uint)(buf[12] | (buf[13] << 8) | (buf[14] << 16) | (buf[15] << 24));
               FrmProdId       = (uint)(buf[16] | (buf[17] << 8) | (buf[18] << 16) | (buf[19] << 24));
               FrmCount        = (int)(buf[20] | (buf[21] << 8) | (buf[22] << 16) | (buf[23] << 24));
               FrmRelease      = (uint)(buf[24] | (buf[25] << 8) | (buf[26] << 16) | (buf[27] << 24));

               if (HeadCrcPos != 0xffffffff)
                 {
                  return false;
                 }

               if (MagicCode != 0x4D524946)
                 {
                  return false;
                 }

               if (FrmVers != 0x00000000)
                 {
                  return false;
                 }

               if (FrmCount < 0 || FrmCount > 4096)
                 {
                  return false;
                 }

               return true;
              }

            public void WriteToFile(Stream fsFrmDst)
              {
               byte[] buf;

               buf = new byte[Frm1.CHead1.ByteSize];

               uint HeadCrcPos = 0xffffffff;
               uint MagicCode = 0x4D524946;

               if (FrmVers != 0x00000000)
                 {
                  throw new InternalException();
                 }

               if (FrmCount < 0 || FrmCount > 4096)
                 {
                  throw new InternalException();
                 }

               buf[ 0] = (byte)HeadCrcPos;
               buf[ 1] = (byte)(HeadCrcPos >> 8);
               buf[ 2] = (byte)(HeadCrcPos >> 16);
               buf[ 3] = (byte)(HeadCrcPos >> 24);

               buf[ 4] = (byte)MagicCode;
               buf[ 5] = (byte)(MagicCode >> 8);
               buf[ 6] = (byte)(MagicCode >> 16);
               buf[ 7] = (byte)(MagicCode >> 24);
               buf[ 8] = (byte)FrmVers;
               buf[ 9] = (byte)(FrmVers >> 8);
               buf[10] = (byte)(FrmVers >> 16);
               buf[11] = (byte)(FrmVers >> 24);
               buf[12] = (byte)FrmCompId;
               buf[13] = (byte)(FrmCompId >> 8);
               buf[14] = (byte)(FrmCompId >> 16);
               buf[15] = (byte)(FrmCompId >> 24);
               buf[16] = (byte)FrmProdId;
               buf[17] = (byte)(FrmProdId >> 8);
               buf[18] = (byte)(FrmProdId >> 16);
               buf[19] = (byte)(FrmProdId >> 24);
               buf[20] = (byte)FrmCount;
               buf[21] = (byte)(FrmCount >> 8);
               buf[22] = (byte)(FrmCount >> 16);
               buf[23] = (byte)(FrmCount >> 24);
               buf[24] = (byte)FrmRelease;
               buf[25] = (byte)(FrmRelease >> 8);
               buf[26] = (byte)(FrmRelease >> 16);
               buf[27] = (byte)(FrmRelease >> 24);

               Crc32R CRC32 = Frm.CRC32;

               // Uses the same 4..27 range that ReadFromFile checks.
               CRC32.StartCalcStore(buf, 4, 24);

               fsFrmDst.Write(buf, 0, Frm1.CHead1.ByteSize);
              }
           }

         /// <summary>
         /// Layout: method at 0, file id at 4 and packed length at 8, with a CRC check over bytes 0
         /// to 11.
         /// </summary>
         public class CFile1 : Frm.IFile
           {
            public const int ByteSize = 16;

            public uint FrmMethod
              {
               get;
               set;
              }

            public uint FrmFileId
              {
               get;
               set;
              }

            public int FrmBytes
              {
               get;
               set;
              }

            public bool ReadFromFile(Stream fsFrmSrc)
              {
               byte[] buf;

               buf = new byte[Frm1.CFile1.ByteSize];

               Ext.ReadAll(fsFrmSrc, buf, 0, Frm1.CFile1.ByteSize);

               Crc32R CRC32 = Frm.CRC32;

               if (!CRC32.StartCalcComp(buf, 0, 12))
                 {
                  return false;
                 }

               FrmMethod = (uint)(buf[ 0] | (buf[ 1] << 8) | (buf[ 2] << 16) | (buf[ 3] << 24));
               FrmFileId = (uint)(buf[ 4] | (buf[ 5] << 8) | (buf[ 6] << 16) | (buf[ 7] << 24));
               FrmBytes  = (int)(buf[ 8] | (buf[ 9] << 8) | (buf[10] << 16) | (buf[11] << 24));

               // Same method limit as in CFile0: only the two codec bits are allowed.
               if (FrmMethod > 0x00000003)
                 {
                  return false;
                 }

               Ext.LimitFileSizeInt(FrmBytes);

               return true;
              }

            public void WriteToFile(Stream fsFrmDst)
              {
               byte[] buf;

               buf = new byte[Frm1.CFile1.ByteSize];

               if (FrmMethod > 0x00000003)
                 {
                  throw new InternalException();
                 }

               Ext.LimitFileSizeInt(FrmBytes);

               buf[ 0] = (byte)FrmMethod;
               buf[ 1] = (byte)(FrmMethod >> 8);
               buf[ 2] = (byte)(FrmMethod >> 16);
               buf[ 3] = (byte)(FrmMethod >> 24);
               buf[ 4] = (byte)FrmFileId;
               buf[ 5] = (byte)(FrmFileId >> 8);
               buf[ 6] = (byte)(FrmFileId >> 16);
               buf[ 7] = (byte)(FrmFileId >> 24);
               buf[ 8] = (byte)FrmBytes;
               buf[ 9] = (byte)(FrmBytes >> 8);
               buf[10] = (byte)(FrmBytes >> 16);
               buf[11] = (byte)(FrmBytes >> 24);

               Crc32R CRC32 = Frm.CRC32;

               CRC32.StartCalcStore(buf, 0, 12);

               fsFrmDst.Write(buf, 0, Frm1.CFile1.ByteSize);
              }
           }
        }
     }
  }
