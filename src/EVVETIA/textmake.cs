/*
 * Turns the bytes of a file, its text lines or the pixel bytes of an image into text built from
 * six user format strings filled through String.Format. StartUp reads the source and destination
 * paths, the six formats and the switches. CmdExe then sets up the shared FormatArgs array, opens
 * the source and the output writer, runs ProcBytes, ProcBMP or ProcLINES, and closes the output; a
 * finally block disposes whatever is still open. The three Proc methods share one layout: the
 * first format once, then values with the separator between them, an end and begin format pair
 * each time a line fills, and the last format once. With /M an existing destination is rewritten
 * only when the new text differs.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;


using System.Globalization;

namespace EVVETIA
{
  public class textmake : ICommand
  {

    /// <summary>
    /// Bytes reads fixed-size values and LINES reads text lines; the BMP modes read image bytes
    /// with each row padded to 8, 16, 32 or 64 bits.
    /// </summary>
    private enum ProcessEnum { Bytes, LINES, BMP8, BMP16, BMP32, BMP64 }
    /// <summary>
    /// These are the FormatArgs slots a format string reaches as {11} to {16}: the current value,
    /// the index of the first value on the current line, the value count, and the image width,
    /// height and bits per pixel.
    /// </summary>
    const int IdxVal = 11;
    const int IdxLine = 12;
    const int IdxNum = 13;
    const int IdxWidth = 14;
    const int IdxHeight = 15;
    const int IdxBPP = 16;




    private string PathSrc;
    private string PathDst;
    private string FormatTextFirst;
    private string FormatTextBegin;
    private string FormatTextVal;
    private string FormatTextSep;
    private string FormatTextEnd;
    private string FormatTextLast;
    private ProcessEnum Process;
    private int BytesPerVal;
    private int ValPerLine;
    private bool OptM;
    private Teltavan.File.Txt.BomCode OptICode;
    private Teltavan.File.Txt.BomCode OptOCode;
    private int OptIPage;
    private int OptOPage;
    private bool OptO;
    private bool OptN;
    private bool OptU;

    private FileStream fSrc;
    private Teltavan.File.Txt tSrc;
    private FileStream fDst;
    private MemoryStream mDst;
    private Teltavan.File.Txt.Writer wDst;
    private TextWriter TxtWriter;
    private object[] FormatArgs;
    private Bitmap SrcBitmap;
    private BitmapData SrcBitmapData;







    public int CmdExe()
    {
      StartUp();


      fSrc = null;
      tSrc = null;
      fDst = null;
      mDst = null;
      wDst = null;

      SrcBitmap = null;
      SrcBitmapData = null;
      try
      {
        InitFormatArgs();

        fSrc = Teltavan.File.Ext.Open(PathSrc, FileMode.Open, FileAccess.Read, FileShare.Read);
        Teltavan.File.Ext.LimitFileSizeInt(fSrc.Length);
        // Only the line mode needs a text reader; the byte and image modes read fSrc directly.
        if (Process == ProcessEnum.LINES)
        {
          OpenSrcText();
        }
        OpenDstTxtWriter();

        switch (Process)
        {
          case ProcessEnum.Bytes: ProcBytes(); break;
          case ProcessEnum.BMP8: ProcBMP(8); break;
          case ProcessEnum.BMP16: ProcBMP(16); break;
          case ProcessEnum.BMP32: ProcBMP(32); break;
          case ProcessEnum.BMP64: ProcBMP(64); break;
          case ProcessEnum.LINES: ProcLINES(); break;
          default: throw new Teltavan.InternalException();
        }
        CloseDstTxtWriter();
      }
      finally
      {
        // Releases whatever a failed run left open; the Proc and Close methods null the fields
        // they already released, so nothing is released twice.
        if (SrcBitmap != null)
        {
          if (SrcBitmapData != null)
          {
            SrcBitmap.UnlockBits(SrcBitmapData);
          }
          SrcBitmap.Dispose();
        }
        TxtWriter = null;
        if (wDst != null) { wDst.Dispose(); }
        if (mDst != null) { mDst.Dispose(); }
        if (fDst != null) { fDst.Dispose(); }
        if (tSrc != null) { tSrc.Dispose(); }
        if (fSrc != null) { fSrc.Dispose(); }
      }
      return 0;

    }



    private void ProcBytes()
    {
      UInt64 Val;
      int i, b;
      // Trailing bytes that do not fill a whole value are dropped, e.g. 10 bytes with 4 bytes per
      // value give 2 values and the last 2 bytes are ignored. Because NumVal comes from the
      // length, every ReadByte below stays inside the file.
      int NumVal = Teltavan.File.Ext.LimitFileSizeInt(fSrc.Length) / BytesPerVal;
      FormatArgs[IdxNum] = NumVal;
      OutputFormat(FormatTextFirst);
      int CurrLine = 0;
      int CurrVal = 0;
      for (i = 0; i < NumVal; i++)
      {
        // With 16 values per line, values 0 to 15 are separated by the separator format, and
        // before value 16 the end and begin formats are written with {12} set to 16. The first
        // line gets no begin format and the final line no end format, so the first and last
        // formats must supply them.
        if (CurrVal >= ValPerLine)
        {
          CurrVal = 0;
          OutputFormat(FormatTextEnd);
          CurrLine = i;
          FormatArgs[IdxLine] = CurrLine;
          OutputFormat(FormatTextBegin);
        }
        else if (CurrVal > 0)
        {
          OutputFormat(FormatTextSep);
        }
        Val = 0;
        for (b = 0; b < BytesPerVal; b++)
        {
          // Bytes are combined most significant first, so 12 34 becomes 0x1234.
          Val <<= 8;
          Val |= (byte)fSrc.ReadByte();
        }
        FormatArgs[IdxVal] = Val;
        OutputFormat(FormatTextVal);
        CurrVal++;
      }
      OutputFormat(FormatTextLast);
    }



    private unsafe void ProcBMP(int Alignment)
    {
      SrcBitmap = new Bitmap(fSrc);
      int w = SrcBitmap.Width;
      int h = SrcBitmap.Height;
      int bpp = 32;
      // Locking with the bitmap's own pixel format exposes the pixel bytes in their stored layout,
      // so bpp must be matched to that format below.
      SrcBitmapData = SrcBitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, SrcBitmap.PixelFormat);

      switch (SrcBitmapData.PixelFormat)
      {
        case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
          bpp = 24;
          break;
        case PixelFormat.Format48bppRgb:
          bpp = 48;
          break;
        case PixelFormat.Format32bppRgb:
        case PixelFormat.Format32bppArgb:
        case PixelFormat.Format32bppPArgb:
        case PixelFormat.Canonical:
          bpp = 32;
          break;
        case PixelFormat.Format64bppArgb:
        case PixelFormat.Format64bppPArgb:
          bpp = 64;
          break;
        case System.Drawing.Imaging.PixelFormat.Format1bppIndexed:
          bpp = 1;
          break;
        case System.Drawing.Imaging.PixelFormat.Format4bppIndexed:
          bpp = 4;
          break;
        case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:
          bpp = 8;
          break;
        case System.Drawing.Imaging.PixelFormat.Format16bppArgb1555:
        case System.Drawing.Imaging.PixelFormat.Format16bppGrayScale:
        case System.Drawing.Imaging.PixelFormat.Format16bppRgb555:
        case System.Drawing.Imaging.PixelFormat.Format16bppRgb565:
          bpp = 16;
          break;
        default:

          throw new Teltavan.UserException("Unknown image format.");
      }

      int BmpStride = SrcBitmapData.Stride;
      // BmpBytesNum is the number of pixel bytes per row, and uStride is the row rounded up to
      // Alignment bits, given in bytes. For w 10, bpp 24 and Alignment 32, 240 bits give 30 bytes,
      // and (240+31)/32 = 8 units of 4 bytes make 32 bytes per row, 2 of them zero padding; {13}
      // then becomes h*32.
      int BmpBytesNum = (w * bpp + 7) / 8;
      int uStride = (w * bpp + Alignment - 1) / Alignment;
      uStride = uStride * (Alignment / 8);
      int uImgBytesNum = h * uStride;

      FormatArgs[IdxNum] = uImgBytesNum;
      FormatArgs[IdxWidth] = w;
      FormatArgs[IdxHeight] = h;
      FormatArgs[IdxBPP] = bpp;
      OutputFormat(FormatTextFirst);
      int CurrLine = 0;
      int CurrVal = 0;
      int BytesCount = 0;
      byte* pBmpLine = (byte*)SrcBitmapData.Scan0;
      byte* pBmpCurr = pBmpLine;
      for (int i = 0; i < uImgBytesNum; i++)
      {
        if (CurrVal >= ValPerLine)
        {
          CurrVal = 0;
          OutputFormat(FormatTextEnd);
          CurrLine = i;
          FormatArgs[IdxLine] = CurrLine;
          OutputFormat(FormatTextBegin);
        }
        else if (CurrVal > 0)
        {
          OutputFormat(FormatTextSep);
        }
        UInt64 Val;
        // Each output row is BmpBytesNum bitmap bytes followed by zeros up to uStride. When
        // BytesCount reaches uStride, the row pointer moves on by the bitmap's own Stride and the
        // first byte of the next row is emitted.
        if (BytesCount < BmpBytesNum)
        {
          Val = *pBmpCurr++;
        }
        else if (BytesCount < uStride)
        {
          Val = 0;
        }
        else
        {
          BytesCount = 0;
          pBmpLine += BmpStride;
          pBmpCurr = pBmpLine;
          Val = *pBmpCurr++;
        }
        BytesCount++;
        FormatArgs[IdxVal] = Val;
        OutputFormat(FormatTextVal);
        CurrVal++;
      }
      // The fields are cleared after release so the finally block in CmdExe does not unlock or
      // dispose them again.
      SrcBitmap.UnlockBits(SrcBitmapData);
      SrcBitmapData = null;
      SrcBitmap.Dispose();
      SrcBitmap = null;
      OutputFormat(FormatTextLast);
    }



    private void ProcLINES()
    {
      List<String> L = new List<String>(1024);
      string s;
      // All lines are read before any output so {13} can hold the line count in the first format.
      while ((s = tSrc.ReadLine(null)) != null)
      {
        L.Add(s);
      }
      L.TrimExcess();
      tSrc.Dispose();
      tSrc = null;

      int NumVal = L.Count;
      FormatArgs[IdxNum] = NumVal;
      OutputFormat(FormatTextFirst);
      int CurrLine = 0;
      int CurrVal = 0;
      for (int i = 0; i < NumVal; i++)
      {
        if (CurrVal >= ValPerLine)
        {
          CurrVal = 0;
          OutputFormat(FormatTextEnd);
          CurrLine = i;
          FormatArgs[IdxLine] = CurrLine;
          OutputFormat(FormatTextBegin);
        }
        else if (CurrVal > 0)
        {
          OutputFormat(FormatTextSep);
        }
        FormatArgs[IdxVal] = L[i];
        OutputFormat(FormatTextVal);
        CurrVal++;
      }
      OutputFormat(FormatTextLast);
    }



    private void OutputFormat(string FormatText)
    {
      // The invariant culture keeps numbers independent of the system locale. A placeholder beyond
      // {16} makes String.Format throw a FormatException.
      TxtWriter.Write(String.Format(CultureInfo.InvariantCulture, FormatText, FormatArgs));
    }



    private void InitFormatArgs()
    {
      FormatArgs = new object[(int)IdxBPP + 1];
      // Only a file written with /U gets LF for {0}; console output always gets CRLF.
      if ((PathDst != null) && (OptU))
      {
        FormatArgs[0] = "\n";
      }
      else
      {
        FormatArgs[0] = "\r\n";
      }
      // Slots 1 to 10 hold fixed strings a format can insert as {1} to {10}. {8} and {9} give
      // braces, which String.Format otherwise reads as placeholders, and {10} gives the full
      // command line.
      FormatArgs[1] = "%";
      FormatArgs[2] = "$";
      FormatArgs[3] = "\"";
      FormatArgs[4] = ">";
      FormatArgs[5] = "<";
      FormatArgs[6] = "|";
      FormatArgs[7] = "^";
      FormatArgs[8] = "{";
      FormatArgs[9] = "}";
      FormatArgs[10] = Environment.CommandLine;
      FormatArgs[(int)IdxVal] = 0;
      FormatArgs[(int)IdxLine] = 0;
      FormatArgs[(int)IdxNum] = 0;
      FormatArgs[(int)IdxWidth] = 0;
      FormatArgs[(int)IdxHeight] = 0;
      FormatArgs[(int)IdxBPP] = 0;
    }



    private void OpenSrcText()
    {
      tSrc = new Teltavan.File.Txt(fSrc);
      Teltavan.File.Txt.BomCode FileCode = tSrc.BomRead();
      // A BOM in the source overrides the /I encoding; the code page from /I, or the system ANSI
      // default, applies either way.
      if (FileCode != Teltavan.File.Txt.BomCode.None)
      {
        OptICode = FileCode;
      }
      tSrc.SetEncoding(Teltavan.File.Txt.BomCreateEncoding(OptICode, OptIPage));
      tSrc.StartRead();
    }



    private void OpenDstTxtWriter()
    {
      if (PathDst != null)
      {
        Teltavan.File.Txt T;
        // With /M and an existing destination, output goes to memory first and CloseDstTxtWriter
        // decides whether to overwrite the file.
        if (OptM && Teltavan.File.Ext.Exist(PathDst, false, true, true))
        {
          // Without /O, the encoding follows the existing file's BOM if it has one, and the code
          // page follows the input.
          if (!OptO)
          {
            using (FileStream fR = Teltavan.File.Ext.Open(PathDst, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
              Teltavan.File.Ext.LimitFileSizeInt(fR.Length);
              T = new Teltavan.File.Txt(fR);
              Teltavan.File.Txt.BomCode FileCode = T.BomRead();
              if (FileCode != Teltavan.File.Txt.BomCode.None)
              {
                OptOCode = FileCode;
              }
              fR.Close();
            }
            OptOPage = OptIPage;
          }
          mDst = new MemoryStream(8 * 1024);
          T = new Teltavan.File.Txt(mDst);
        }
        else
        {
          // Without /O, the output copies the input encoding settings; the file is created or
          // truncated right away.
          if (!OptO)
          {
            OptOCode = OptICode;
            OptOPage = OptIPage;
          }
          fDst = Teltavan.File.Ext.Open(PathDst, FileMode.Create, FileAccess.Write, FileShare.None);
          T = new Teltavan.File.Txt(fDst);
        }
        if (OptU)
        {
          T.NewLine = "\n";
        }
        // /N skips writing a BOM; the encoding is still set from OptOCode.
        if (!OptN)
        {
          T.BomWrite(OptOCode);
        }
        T.SetEncoding(Teltavan.File.Txt.BomCreateEncoding(OptOCode, OptOPage));
        T.StartWrite();
        wDst = new Teltavan.File.Txt.Writer(T);
        TxtWriter = wDst;
      }
      else
      {
        TxtWriter = Console.Out;
      }
    }



    private void CloseDstTxtWriter()
    {
      if (PathDst != null)
      {
        // Console.Out is restored before the writer is disposed, so TxtWriter never points at a
        // disposed writer.
        TxtWriter = Console.Out;
        if (wDst == null) { throw new Teltavan.InternalException(); }
        wDst.Flush();
        wDst.Dispose();
        wDst = null;
        // Only one of mDst and fDst may be set here. The file is compared with the buffered text
        // and replaced only when they differ, by rewinding the buffer, truncating the file and
        // copying.
        if (mDst != null)
        {
          mDst.Flush();
          if (fDst != null)
          {
            throw new Teltavan.InternalException();
          }
          else
          {
            fDst = Teltavan.File.Ext.Open(PathDst, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            Teltavan.File.Ext.LimitFileSizeInt(fDst.Length);
            if (!Teltavan.File.Ext.IsEqualStreams(fDst, mDst))
            {
              mDst.Position = 0;
              fDst.SetLength(0);
              mDst.WriteTo(fDst);
            }
          }
          mDst.Close();
          mDst.Dispose();
          mDst = null;
        }
        if (fDst == null) { throw new Teltavan.InternalException(); }
        fDst.Close();
        fDst.Dispose();
        fDst = null;
      }
    }



    private void StartUp()
    {
      int NumArg = 0;
      int NumVal = 0;

      Process = ProcessEnum.Bytes;
      BytesPerVal = 1;
      ValPerLine = 16;
      OptICode = Teltavan.File.Txt.BomCode.None;
      OptOCode = Teltavan.File.Txt.BomCode.None;
      OptIPage = Teltavan.File.Ext.SystemANSICodePage;
      OptOPage = OptIPage;
      OptM = false;
      OptO = false;
      OptN = false;
      OptU = false;

      string Arg;
      while ((Arg = EVVETIA.Args.GetNext()) != null)
      {
        NumArg++;
        int Len = Arg.Length;
        if (Len > 0)
        {
          if (Arg[0] == '/')
          {
            // An argument starting with "//" is not a switch and is taken as the next positional
            // value, as is an empty argument.
            if ((Len >= 2) && (Arg[1] == '/'))
            {
              goto ProcessNumVal;
            }
            Len -= 2;
            if (Len < 0) { goto ParamError; }
            if (Len == 0)
            {
              // 1 character switch or unknown #
              switch (Char.ToUpperInvariant(Arg[1]))
              {
                case 'M': OptM = true; break;
                case 'N': OptN = true; break;
                case 'U': OptU = true; break;
                default: goto ParamError;
              }
            }
            else
            {
              switch (Char.ToUpperInvariant(Arg[1]))
              {
                // /P selects the mode, /L sets the values per line (1 to 65536), and /I and /O set
                // the input and output encoding. /O also stops the output encoding from following
                // the input or the existing file.
                case 'P': if (!ParseProcess(Arg.Substring(2))) { goto ParamError; } break;
                case 'L':
                  if (!Format.Int32TryParseArgOptHex(Arg.Substring(2), out ValPerLine) || (ValPerLine < 1))
                  {
                    goto ParamError;
                  }
                  if (ValPerLine > (64 * 1024)) { goto ParamError; }
                  break;
                case 'I': if (!Format.ParseBomCode(Arg.Substring(2), out OptICode, out OptIPage)) { goto ParamError; } break;
                case 'O': if (!Format.ParseBomCode(Arg.Substring(2), out OptOCode, out OptOPage)) { goto ParamError; } OptO = true; break;
                default: goto ParamError;
              }
            }
            continue;
          }
        }
      ProcessNumVal:
        switch (NumVal)
        {
          case 0:
            PathSrc = Arg;
            if (!Teltavan.File.Parse.CheckPathForName(ref PathSrc, true, true)) { goto ParamError; }
            break;
          case 1:
            // CON, in any letter case, leaves PathDst unassigned here, so output goes to the
            // console.
            if (Arg.ToUpperInvariant() == @"CON")
            {
              // dev/con stop parsing
              break;
            }
            else
            {
              PathDst = Arg;
              if (!Teltavan.File.Parse.CheckPathForName(ref PathDst, true, true)) { goto ParamError; }
            }
            break;
          case 2:
            // Positions 2 to 7 are the first, begin, value, separator, end and last formats, each
            // checked by Teltavan.Str.IsValidString with bounds 0 and 4096.
            if (!Teltavan.Str.IsValidString(Arg, Teltavan.Chr.IsWhiteOrCtrlExS, 0, 4096)) { goto ParamError; }
            FormatTextFirst = Arg;
            break;
          case 3:
            if (!Teltavan.Str.IsValidString(Arg, Teltavan.Chr.IsWhiteOrCtrlExS, 0, 4096)) { goto ParamError; }
            FormatTextBegin = Arg;
            break;
          case 4:
            if (!Teltavan.Str.IsValidString(Arg, Teltavan.Chr.IsWhiteOrCtrlExS, 0, 4096)) { goto ParamError; }
            FormatTextVal = Arg;
            break;
          case 5:
            if (!Teltavan.Str.IsValidString(Arg, Teltavan.Chr.IsWhiteOrCtrlExS, 0, 4096)) { goto ParamError; }
            FormatTextSep = Arg;
            break;
          case 6:
            if (!Teltavan.Str.IsValidString(Arg, Teltavan.Chr.IsWhiteOrCtrlExS, 0, 4096)) { goto ParamError; }
            FormatTextEnd = Arg;
            break;
          case 7:
            if (!Teltavan.Str.IsValidString(Arg, Teltavan.Chr.IsWhiteOrCtrlExS, 0, 4096)) { goto ParamError; }
            FormatTextLast = Arg;
            break;
          default: goto ParamError;
        }
        NumVal++;
      }
      // All eight positional values are required, including every format string.
      if (NumVal < 8)
      {
        throw new Teltavan.UserException("Missing arguments.");
      }
      return;

    ParamError:
      throw new Teltavan.UserException("Error in argument #" + NumArg + " \"" + Arg + "\".");
    }



    private bool ParseProcess(string Argument)
    {
      // Mode names match without regard to case. Any other text is read as bytes per value for the
      // byte mode, e.g. "/P4" for 4-byte values, limited to 1 to 8 so that a value fits in UInt64.
      switch (Argument.ToUpperInvariant())
      {
        case "LINES": Process = ProcessEnum.LINES; return true;
        case "BMP8": Process = ProcessEnum.BMP8; return true;
        case "BMP16": Process = ProcessEnum.BMP16; return true;
        case "BMP32": Process = ProcessEnum.BMP32; return true;
        case "BMP64": Process = ProcessEnum.BMP64; return true;
      }
      Process = ProcessEnum.Bytes;
      if (!Format.Int32TryParseArgOptHex(Argument, out BytesPerVal))
      {
        return false;
      }
      if ((BytesPerVal < 1) || (BytesPerVal > 8))
      {
        return false;
      }
      return true;
    }


  }
}
