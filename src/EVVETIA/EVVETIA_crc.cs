/*
 * Computes a byte sum, a byte XOR and seven CRC variants of one file in a single pass and prints
 * them in hexadecimal. StartUp takes the single file path. Run reads the file in 32 KB chunks,
 * feeds every byte to all accumulators and then prints each result with a label describing its
 * variant.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Teltavan.Crc;

namespace EVVETIA
  {

  public class crc: ICommand
    {
    private String PathSrc;

    public Int32 CmdExe()
      {
      StartUp();
      Run();
      return 0;
      }

    private void Run()
      {
      Console.WriteLine("File: \"" + PathSrc + "\"");

      // The constructor values are paired with the labels printed at the end of Run, so change
      // both together.
      Crc8R Crc8 = new Crc8R((byte)0xb1, (byte)0, (byte)0);
      Crc16R Crc16R = new Crc16R((ushort)0xa001, (ushort)0, (ushort)0);
      Crc16N Crc16N = new Crc16N((ushort)0x1021, (ushort)0, (ushort)0);
      Crc16R Crc16RI = new Crc16R((ushort)0x8408, (ushort)0xffff, (ushort)0xffff);
      Crc32R Crc32R = new Crc32R((UInt32)0xedb88320, (UInt32)0xffffffff, (UInt32)0xffffffff);
      Crc32R Crc32C = new Crc32R((UInt32)0x82f63b78, (UInt32)0xffffffff, (UInt32)0xffffffff);
      Crc32R Crc32K = new Crc32R((UInt32)0xeb31d82e, (UInt32)0xffffffff, (UInt32)0xffffffff);

      // SUM is unchecked UInt64 arithmetic and wraps modulo 2^64; XOR holds the XOR of all bytes.
      UInt64 SUM = 0;
      Byte XOR = 0;
      using (FileStream HSrc = Teltavan.File.Ext.Open(PathSrc, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan))
        {
        Teltavan.File.Ext.LimitFileSizeLong(HSrc.Length);
        // The length is taken once at open, and the loop reads exactly that many bytes.
        Int64 FileLen = HSrc.Length;
        Byte[] B = new Byte[32768];
        Int32 BufLen = 32768;
        Int64 CurPos = 0;
        while (CurPos < FileLen)
          {
          // Only the last chunk is shorter; for example, a 70000-byte file is read as 32768, 32768
          // and 4464 bytes.
          if (FileLen - CurPos < 32768)
            BufLen = (int)(FileLen - CurPos);
          // A short read, such as the file shrinking during the pass, ends with
          // EndOfStreamException instead of reporting sums of partial data.
          if (!Teltavan.File.Ext.ReadAll(HSrc, B, 0, BufLen))
            throw new EndOfStreamException("Unexpected end of file.");
          Byte Byte;
          for (Int32 I = 0; I < BufLen; I++)
            {
            Byte = B[I];
            SUM += Byte;
            XOR ^= Byte;
            Crc8.Add(Byte);
            Crc16R.Add(Byte);
            Crc16N.Add(Byte);
            Crc16RI.Add(Byte);
            Crc32R.Add(Byte);
            Crc32C.Add(Byte);
            Crc32K.Add(Byte);
            }
          CurPos += BufLen;
          }
        }

      // Values are zero-padded to full width: 16 hex digits for the sum, 2 for XOR, and 2, 4 or 8
      // to match each CRC width.
      Console.WriteLine("    SUM = 0x" + SUM.ToString("X16"));
      Console.WriteLine("    XOR = 0x" + XOR.ToString("X2"));
      Console.WriteLine("  CRC-8 = 0x" + Crc8.Crc().ToString("X2") + "        CRC-8-AT40, reversed, init 0, no invert");
      Console.WriteLine("CRC-ARC = 0x" + Crc16R.Crc().ToString("X4") + "      CRC-16-IBM or ANSI, reversed, init 0, no invert");
      Console.WriteLine(" CRC-16 = 0x" + Crc16N.Crc().ToString("X4") + "      CRC-16-CCITT, normal, init 0, no invert");
      Console.WriteLine(" FCS-16 = 0x" + Crc16RI.Crc().ToString("X4") + "      CRC-16-CCITT, reversed, init 1, invert");
      Console.WriteLine(" CRC-32 = 0x" + Crc32R.Crc().ToString("X8") + "  CRC-32 IEEE 802.3 (FCS-32), reversed, init 1, invert");
      Console.WriteLine("CRC-32C = 0x" + Crc32C.Crc().ToString("X8") + "  CRC-32 Castagnoli, reversed, init 1, invert");
      Console.WriteLine("CRC-32K = 0x" + Crc32K.Crc().ToString("X8") + "  CRC-32 Koopman, reversed, init 1, invert");
      }

    /// <summary>
    /// Accepts exactly one path and no options.
    /// </summary>
    private void StartUp()
      {
      Int32 ArgCtr = 0;
      Int32 FileCtr = 0;

      String Arg;
      while ((Arg = EVVETIA.Args.GetNext()) != null)
        {
        ArgCtr++;
        Int32 ArgLen = Arg.Length;
        if (ArgLen <= 0)
          goto Error;
        if (Arg[0] == '/')
          goto Error;
        else
          {
          if (FileCtr == 0)
            {
            PathSrc = Arg;
            if (!Teltavan.File.Parse.CheckPathForName(ref PathSrc, true, true))
              goto Error;
            }
          else
            goto Error;
          FileCtr++;
          }
        }
      if (FileCtr < 1)
        throw new Teltavan.UserException("Missing arguments.");

      return;

    Error:
      throw new Teltavan.UserException("Error in argument #" + ArgCtr + " \"" + Arg + "\".");
      }
    }
  }
