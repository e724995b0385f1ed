/*
 * Converts one image file to another format, chosen by the destination's extension. StartUp takes
 * exactly two positional arguments and maps the extension through ParseDstFileFormat before any
 * file is opened, so an unsupported extension fails early. CmdExe decodes the source into a Bitmap
 * and saves it to the destination stream, and it disposes both streams and the bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Teltavan.File;

namespace EVVETIA
{
    // imgconv <source> <destination>: converts an image to the format of the destination's extension.
    public class imgconv : ICommand
    {
        private string PathSrc, PathDst;
        private ImageFormat DstFormat;

        public int CmdExe()
        {
            StartUp();
            using (FileStream fSrc = Ext.Open(PathSrc, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Bitmap SrcBitmap = null;
                try
                {
                    SrcBitmap = new Bitmap(fSrc);
                    // The pixel read makes an undecodable file raise ArgumentException here,
                    // inside the try, rather than later in Save.
                    SrcBitmap.GetPixel(0, 0);   // Mono reads the image only on its first use
                }
                catch (ArgumentException)
                {
                    // The bitmap is disposed here because the using below is never reached.
                    // Exception types other than ArgumentException pass up unchanged.
                    if (SrcBitmap != null) SrcBitmap.Dispose();
                    throw new Teltavan.UserException("Unknown image format.");
                }
                using (SrcBitmap)
                {
                    // Opening with FileMode.Create through Ext.Open truncates an existing
                    // destination only after the open succeeds.
                    using (FileStream fDst = Ext.Open(PathDst, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        SrcBitmap.Save(fDst, DstFormat);
                    }
                }
            }
            return 0;
        }

        private bool ParseDstFileFormat(string FileExt, out ImageFormat Format)
        {
            // Matching ignores case: .jpg, .JPG and .jpeg all give JPEG, and .tif or .tiff give
            // TIFF.
            switch (FileExt.ToUpperInvariant())
            {
                case ".BMP": Format = ImageFormat.Bmp; return true;
                case ".PNG": Format = ImageFormat.Png; return true;
                case ".JPG":
                case ".JPEG": Format = ImageFormat.Jpeg; return true;
                case ".GIF": Format = ImageFormat.Gif; return true;
                case ".TIF":
                case ".TIFF": Format = ImageFormat.Tiff; return true;
            }
            // Format is set to null only to satisfy the out parameter; the caller tests the return
            // value.
            Format = null;
            return false;
        }

        private void StartUp()
        {
            // i numbers the arguments from 1 for the error text, and k counts the positional
            // arguments.
            int i = 0, k = 0;
            string Arg, PathExt;
            while ((Arg = Args.GetNext()) != null)
            {
                ++i;
                // Any switch is an error, because this command takes none.
                if (Arg.Length > 0 && Arg[0] == '/') goto Error;
                switch (k)
                {
                    case 0:
                        PathSrc = Arg;
                        if (!Teltavan.File.Parse.CheckPathForName(ref PathSrc, true, true)) goto Error;
                        break;
                    case 1:
                        PathDst = Arg;
                        if (!Teltavan.File.Parse.CheckPathForName(ref PathDst, true, true, out PathExt)) goto Error;
                        if (!ParseDstFileFormat(PathExt, out DstFormat))
                            throw new Teltavan.UserException("Unknown or not supported output file extension of \"" + Arg + "\".");
                        break;
                    default:
                        goto Error;
                }
                ++k;
            }
            if (k < 2) throw new Teltavan.UserException("Missing arguments.");
            return;
            Error:
            throw new Teltavan.UserException("Error in argument #" + i + " \"" + Arg + "\".");
        }
    }
}
