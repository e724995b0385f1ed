/*
 * Converts a file of points of interest (KML, GPX or OV2, chosen by the source extension) into an
 * OV2 file. StartUp reads the command line and CmdExe then calls Run, which loads every point into
 * one top PoiArea, closes the source and only then creates the destination. Writing takes two
 * passes over the same tree. Ov2Proc1Areas splits crowded areas and stores byte sizes in the Data
 * fields, and Ov2Proc2Areas emits records using those sizes. Coordinates are kept as integers in
 * units of 1/100000 degree, with x the longitude and y the latitude.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace EVVETIA
{
    public class poiconv : ICommand
    {
        private string PathSrc;
        private string PathDst;
        /// <summary>
        /// Largest number of points a leaf area may hold before it is split. It defaults to 32, and
        /// /A accepts values from 4 to 4096.
        /// </summary>
        private int ArgNum;
        /// <summary>
        /// Set by /Q. It suppresses the console listing of areas and points while writing.
        /// </summary>
        private bool OptQ;

        private FileFormat SrcFormat;
        private FileFormat DstFormat;
        private FileStream fSrc;
        private FileStream fDst;
        /// <summary>
        /// Binary helper shared by ReadOv2 (over fSrc) and WriteOv2 (over fDst). Run clears it
        /// between the two uses so each direction gets its own instance.
        /// </summary>
        private Teltavan.File.Bin Bin;
        /// <summary>
        /// Source length as an int, used by ReadOv2 as the upper bound for any record length read
        /// from the file.
        /// </summary>
        private int SrcSize;
        /// <summary>
        /// Root of the area tree: filled by the Read methods, then split in place by Ov2Proc1Areas.
        /// </summary>
        private PoiArea AreaTop;

        #region Methods

        /// <summary>
        /// StartUp must run first because Run depends on the paths, formats and options it sets.
        /// All errors leave as exceptions, so the only returned value is 0.
        /// </summary>
        public int CmdExe()
        {
            StartUp();
            Run();
            return 0;
        }

        /// <summary>
        /// Every point is held in AreaTop before the destination is opened with FileMode.Create.
        /// The finally block disposes whatever is still open when reading or writing throws. The
        /// streams are nulled after their normal disposal so they are not disposed twice.
        /// </summary>
        private void Run()
        {
            fSrc = null;
            fDst = null;
            Bin = null;
            try
            {
                fSrc = Teltavan.File.Ext.Open(PathSrc, FileMode.Open, FileAccess.Read, FileShare.Read);
                SrcSize = Teltavan.File.Ext.LimitFileSizeInt(fSrc.Length);

                if (SrcFormat == FileFormat.KML) ReadKml();
                else if (SrcFormat == FileFormat.GPX) ReadGpx();
                else if (SrcFormat == FileFormat.OV2) ReadOv2();
                else throw new Teltavan.InternalException();
                // Only ReadOv2 creates Bin. It wraps fSrc, so it is released before the source
                // stream itself.
                if (Bin != null)
                {
                    Bin.Dispose();
                    Bin = null;
                }
                fSrc.Dispose();
                fSrc = null;

                fDst = Teltavan.File.Ext.Open(PathDst, FileMode.Create, FileAccess.Write, FileShare.None);
                if (DstFormat == FileFormat.OV2) WriteOv2();
                else throw new Teltavan.InternalException();
                fDst.Dispose();
                fDst = null;
            }
            finally
            {
                if (Bin != null) Bin.Dispose();
                if (fSrc != null) fSrc.Dispose();
                if (fDst != null) fDst.Dispose();
            }
        }

        private void ReadKml()
        {
            XmlDocument xml = new XmlDocument();
            // With a null resolver, XmlDocument does not fetch external DTDs or entities
            // referenced by the input.
            xml.XmlResolver = null;
            xml.Load(fSrc);
            XmlNode root = xml.DocumentElement;
            if (root == null) throw new Teltavan.UserException("No XML root in \"" + PathSrc + "\".");
            XmlNamespaceManager nameManager = new XmlNamespaceManager(xml.NameTable);
            // Binds the prefix x to the root element's namespace so that the XPath queries below
            // match elements placed in the document's default namespace.
            nameManager.AddNamespace("x", root.NamespaceURI);
            XmlNodeList xSearch = root.SelectNodes(".//x:Placemark", nameManager);
            if (xSearch.Count <= 0) throw new Teltavan.UserException("No POI found in \"" + PathSrc + "\".");
            AreaTop = new PoiArea(xSearch.Count);
            PoiSingle poi;
            XmlNode xName;
            XmlNode geoType;
            XmlNode coords;
            foreach (XmlNode xNode in xSearch)
            {
                poi = new PoiSingle();
                xName = xNode.SelectSingleNode("x:name/text()", nameManager);
                // The name text goes through the Teltavan.Str helpers before the empty and length
                // checks. A missing name node yields null, which becomes "No name" below.
                poi.Name = (xName == null || xName.Value == null)
                    ? null : Teltavan.Str.WCTrim(Teltavan.Str.StringReplGroupCharType(xName.Value, Teltavan.Chr.IsWhiteOrCtrl, ' '));
                if (string.IsNullOrEmpty(poi.Name)) poi.Name = "No name";
                else if (poi.Name.Length > 127) poi.Name = poi.Name.Remove(127); // Limitation of Ov2 file format.
                // Only Point geometry is read. A Placemark without a Point, or without coordinates
                // under it, aborts the whole conversion with a user error.
                geoType = xNode.SelectSingleNode("x:Point", nameManager);
                coords = (geoType == null) ? null : geoType.SelectSingleNode("x:coordinates/text()", nameManager);
                if (coords == null || coords.Value == null)
                    throw new Teltavan.UserException("Missing coordinates of \"" + poi.Name + "\" in \"" + PathSrc + "\".");
                // KML coordinates come as "lon,lat" or "lon,lat,alt", so the first value fills x
                // and the second fills y.
                if (!poi.ParseCoordsXY(coords.Value))
                    throw new Teltavan.UserException("Invalid coordinates of \"" + poi.Name + "\" in \"" + PathSrc + "\".");
                AreaTop.AddPoi(poi);
            }
        }

        private void ReadGpx()
        {
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.Load(fSrc);
            XmlNode root = xml.DocumentElement;
            if (root == null) throw new Teltavan.UserException("No XML root in \"" + PathSrc + "\".");
            XmlNamespaceManager nameManager = new XmlNamespaceManager(xml.NameTable);
            nameManager.AddNamespace("x", root.NamespaceURI);
            XmlNodeList xSearch = root.SelectNodes(".//x:wpt", nameManager);
            if (xSearch.Count <= 0) throw new Teltavan.UserException("No POI found in \"" + PathSrc + "\".");
            AreaTop = new PoiArea(xSearch.Count);
            PoiSingle poi;
            XmlNode xName;
            XmlNode xLon;
            XmlNode xLat;
            foreach (XmlNode xNode in xSearch)
            {
                poi = new PoiSingle();
                xName = xNode.SelectSingleNode("x:name/text()", nameManager);
                poi.Name = (xName == null || xName.Value == null)
                    ? null : Teltavan.Str.WCTrim(Teltavan.Str.StringReplGroupCharType(xName.Value, Teltavan.Chr.IsWhiteOrCtrl, ' '));
                if (string.IsNullOrEmpty(poi.Name)) poi.Name = "No name";
                else if (poi.Name.Length > 127) poi.Name = poi.Name.Remove(127); // Limitation of Ov2 file format.
                // GPX stores the position as lon and lat attributes of wpt. Both must be present,
                // and each is range-checked by its own parser.
                xLon = xNode.Attributes["lon"];
                xLat = xNode.Attributes["lat"];
                if (xLon == null || xLon.Value == null || xLat == null || xLat.Value == null)
                    throw new Teltavan.UserException("Missing coordinates of \"" + poi.Name + "\" in \"" + PathSrc + "\".");
                if (!poi.ParseCoordX(xLon.Value) || !poi.ParseCoordY(xLat.Value))
                    throw new Teltavan.UserException("Invalid coordinates of \"" + poi.Name + "\" in \"" + PathSrc + "\".");
                AreaTop.AddPoi(poi);
            }
        }

        private void ReadOv2()
        {
            // Reads with Windows code page 1252. The type byte is read straight from fSrc, while
            // the record fields after it go through Bin.
            Bin = new Teltavan.File.Bin(fSrc);
            Bin.SetEncoding(Encoding.GetEncoding(1252), true, false);
            // The point count is unknown in advance, so the list starts at 1024 and is trimmed
            // after the loop.
            AreaTop = new PoiArea(1024);

            int Type;
            while ((Type = fSrc.ReadByte()) != -1)
            {
                switch (Type)
                {
                    case 0x00: // reserved
                        // A reserved record's length counts its own type byte and 4-byte length
                        // field. For example, a length of 12 skips 7 more bytes, and a length
                        // below 5 or above the file size is a syntax error.
                        Type = Bin.ReadInt32();
                        if (Type < 5 || Type > SrcSize) ReadOv2Exception();
                        Type -= 5;
                        if (Type > 0) fSrc.Position += Type;
                        break;
                    case 0x01: // rectangle
                        // A rectangle record is 4 bytes of length plus 4 coordinates of 4 bytes
                        // each, so its 20 bytes are skipped. The points nested inside it are then
                        // read as ordinary records, and the source area structure is not kept.
                        fSrc.Position += 20;
                        break;
                    case 0x02: // POI waypoint
                    case 0x03: // POI generic
                        // A point record has a 13-byte header (type 1, length 4, x 4, y 4)
                        // followed by the name. For example, a length of 20 leaves 7 bytes of
                        // name, and a length of 13 or less is rejected.
                        Type = Bin.ReadInt32();
                        if (Type <= 13 || Type > SrcSize) ReadOv2Exception();
                        PoiSingle poi = new PoiSingle();
                        poi.x = Bin.ReadInt32();
                        // The limits of 18000000 and 9000000 are 180 and 90 degrees in
                        // 1/100000-degree units, matching ParseCoordX and ParseCoordY.
                        if (poi.x < -18000000 || poi.x > +18000000) ReadOv2Exception();
                        poi.y = Bin.ReadInt32();
                        if (poi.y < -9000000 || poi.y > +9000000) ReadOv2Exception();
                        poi.Name = Bin.ReadString(Type - 13, '\0');
                        if (string.IsNullOrEmpty(poi.Name)) poi.Name = "No name";
                        else if (poi.Name.Length > 127) poi.Name = poi.Name.Remove(127); // Limitation of Ov2 file format.
                        AreaTop.AddPoi(poi);
                        break;
                    default:
                        // Here Type still holds the type byte, because only the cases above
                        // reassign it.
                        throw new Teltavan.UserException("Unknown record type " + Type + " in \"" + PathSrc + "\".");
                }
            }
            AreaTop.PoiList.TrimExcess();
        }

        /// <summary>
        /// Always throws, so the code after each ReadOv2Exception call runs only when its check
        /// passed.
        /// </summary>
        private void ReadOv2Exception()
        {
            throw new Teltavan.UserException("Syntax error in \"" + PathSrc + "\".");
        }

        /// <summary>
        /// Pass 1 must come before pass 2. It computes every Data size that the rectangle and point
        /// headers need, and it appends the terminating '\0' to each name.
        /// </summary>
        private void WriteOv2()
        {
            Bin = new Teltavan.File.Bin(fDst);
            Bin.SetEncoding(Encoding.GetEncoding(1252), false, true);
            Ov2Proc1Areas(AreaTop, string.Empty);
            Ov2Proc2Areas(AreaTop);
        }

        /// <summary>
        /// Pass 1 recurses depth-first, and each level adds two spaces to the listing's indent. An
        /// area is split only while it has more than ArgNum points and IsSplittableArea allows it.
        /// After a split, Data is the area's own 21 bytes plus the full sizes of its children.
        /// </summary>
        private void Ov2Proc1Areas(PoiArea Area, string Prefix)
        {
            if (!OptQ) Console.WriteLine(Prefix + Area.ToStr());
            Prefix += "  ";
            // 21 bytes is a rectangle record: 1 type byte, 4 bytes of length and 16 bytes of
            // coordinates.
            Area.Data = 21;
            if (Area.PoiList.Count > ArgNum && Area.IsSplittableArea())
            {
                Area.SplitArea();
                if (Area.Area1 != null)
                {
                    Ov2Proc1Areas(Area.Area1, Prefix);
                    Area.Data += Area.Area1.Data;
                }
                if (Area.Area2 != null)
                {
                    Ov2Proc1Areas(Area.Area2, Prefix);
                    Area.Data += Area.Area2.Data;
                }
            }
            else
            {
                // Leaf case. Each point adds its encoded name length (including the '\0') plus 13
                // header bytes. For example, names "A" and "BC" give 2 and 3 bytes, so Data = 21 +
                // 15 + 16 = 52.
                foreach (PoiSingle poi in Area.PoiList)
                {
                    poi.Name = poi.Name.Replace('"', '\''); // Limitation of POIEdit.
                    if (!OptQ) Console.WriteLine(Prefix + poi.ToStr());
                    poi.Name += '\0';
                    // The size is counted in encoded bytes, not characters, because Bin writes the
                    // names in code page 1252.
                    poi.Data = Bin.GetNumEncodingBytes(poi.Name);
                    Area.Data += poi.Data + 13;
                }
            }
        }

        /// <summary>
        /// Writes the tree in the same depth-first order pass 1 used. Each rectangle is followed by
        /// everything inside it, so its Data length covers all the nested records.
        /// </summary>
        private void Ov2Proc2Areas(PoiArea Area)
        {
            Bin.Write((byte)0x01);
            Bin.Write(Area.Data);
            // The corners go out as xMax, yMax, xMin, yMin, which is the same 20-byte layout
            // ReadOv2 skips.
            Bin.Write(Area.xMax);
            Bin.Write(Area.yMax);
            Bin.Write(Area.xMin);
            Bin.Write(Area.yMin);
            // SplitArea sets PoiList to null, so a null list marks an inner area whose content
            // lives in its children.
            if (Area.PoiList == null)
            {
                if (Area.Area1 != null) Ov2Proc2Areas(Area.Area1);
                if (Area.Area2 != null) Ov2Proc2Areas(Area.Area2);
                return;
            }
            foreach (PoiSingle poi in Area.PoiList)
            {
                Bin.Write((byte)0x02);
                Bin.Write(poi.Data + 13);
                Bin.Write(poi.x);
                Bin.Write(poi.y);
                Bin.Write(poi.Name, poi.Data, poi.Data, (byte)0x00);
            }
        }

        /// <summary>
        /// Options start with '/'. A bare two-character /Q sets quiet mode, and /A followed by a
        /// number sets ArgNum. Any other argument is positional: the first is the source and the
        /// second the destination, both typed by extension. A third positional argument, or fewer
        /// than two, is an error. i counts all arguments from 1 for the shared error message.
        /// </summary>
        private void StartUp()
        {
            int i = 0, k = 0;
            ArgNum = 32;
            OptQ = false;
            string Arg;
            int ArgLength;
            string PathExt;
            while ((Arg = Args.GetNext()) != null)
            {
                i++;
                ArgLength = Arg.Length;
                if (ArgLength <= 0) goto Error;
                if (Arg[0] == '/')
                {
                    // A lone "/" leaves a negative length and is rejected. A longer option such as
                    // "/Qx" falls into the valued branch and is rejected there unless it is /A.
                    if ((ArgLength -= 2) < 0) goto Error;
                    if (ArgLength == 0)
                    {
                        switch (char.ToUpperInvariant(Arg[1]))
                        {
                            case 'Q':
                                OptQ = true;
                                break;
                            default:
                                goto Error;
                        }
                    }
                    else
                    {
                        switch (char.ToUpperInvariant(Arg[1]))
                        {
                            case 'A':
                                if (!Format.Int32TryParseArgOptHex(Arg.Substring(2), out ArgNum) || ArgNum < 4) goto Error;
                                if (ArgNum > 4096) goto Error;
                                break;
                            default:
                                goto Error;
                        }
                    }
                }
                else
                {
                    switch (k)
                    {
                        case 0:
                            PathSrc = Arg;
                            if (!Teltavan.File.Parse.CheckPathForName(ref PathSrc, true, true, out PathExt)) goto Error;
                            if (!ParseSrcFileFormat(PathExt, out SrcFormat))
                                throw new Teltavan.UserException("Unknown or not supported input file extension of \"" + Arg + "\".");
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
            }
            if (k < 2) throw new Teltavan.UserException("Missing arguments.");
            return;
            Error:
            throw new Teltavan.UserException("Error in argument #" + i + " \"" + Arg + "\".");
        }

        /// <summary>
        /// Extension matching ignores case. On a false return, Format holds a placeholder, and the
        /// caller throws before using it.
        /// </summary>
        private bool ParseSrcFileFormat(string FileExt, out FileFormat Format)
        {
            Format = FileFormat.KML;
            switch (FileExt.ToUpperInvariant())
            {
                case ".KML":
                    Format = FileFormat.KML;
                    return true;
                case ".GPX":
                    Format = FileFormat.GPX;
                    return true;
                case ".OV2":
                    Format = FileFormat.OV2;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// OV2 is the only output format accepted.
        /// </summary>
        private bool ParseDstFileFormat(string FileExt, out FileFormat Format)
        {
            Format = FileFormat.OV2;
            switch (FileExt.ToUpperInvariant())
            {
                case ".OV2":
                    Format = FileFormat.OV2;
                    return true;
            }
            return false;
        }

        #endregion

        private enum FileFormat { KML, GPX, OV2 }

        /// <summary>
        /// Both coordinates are integers in units of 1/100000 degree. Data is set by pass 1 to the
        /// encoded byte count of Name, including its '\0'.
        /// </summary>
        private class PoiSingle // Point Of Interest - one point data
        {
            public int x;
            public int y;
            public string Name;
            public int Data;

            public bool ParseCoordsXY(string Value)
            {
                // Needs two or three comma-separated parts, and any third part (altitude) is
                // ignored. For example, "13.4,52.5,0" gives x = 1340000 and y = 5250000.
                string[] coords = Value.Split(new char[] { ',' });
                if (coords.Length < 2 || coords.Length > 3) return false;
                return ParseCoordX(coords[0]) && ParseCoordY(coords[1]);
            }

            public bool ParseCoordX(string Value)
            {
                double c;
                // The invariant culture makes '.' the decimal separator whatever the machine's
                // locale. The range is checked before scaling, so x is left unchanged on a false
                // return.
                if (!(double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out c))) return false;
                if (double.IsNaN(c) || double.IsInfinity(c) || c < -180.0 || c > +180.0) return false;
                // Math.Round uses round-half-to-even by default.
                x = (int)(Math.Round(c * 100000.0));
                if (x < -018000000 || x > +018000000) return false;
                return true;
            }

            public bool ParseCoordY(string Value)
            {
                double c;
                if (!(double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out c))) return false;
                if (double.IsNaN(c) || double.IsInfinity(c) || c < -90.0 || c > +90.0) return false;
                y = (int)(Math.Round(c * 100000.0));
                if (y < -009000000 || y > +009000000) return false;
                return true;
            }

            public string ToStrX()
            {
                return ToStrLon(x);
            }

            public string ToStrY()
            {
                return ToStrLat(y);
            }

            public string ToStr()
            {
                return ToStrY() + " " + ToStrX() + " " + Name;
            }

            public static string ToStrLon(int x)
            {
                // Always shows a sign and three integer digits. For example, 1340000 prints as
                // +013.40000, with the decimal separator taken from the current culture.
                return (x / 100000.0).ToString("+000.00000;-000.00000");
            }

            public static string ToStrLat(int y)
            {
                return (y / 100000.0).ToString("+00.00000;-00.00000");
            }
        }

        /// <summary>
        /// A node of the area tree. It holds either a PoiList (leaf) or one or two children (after
        /// SplitArea), together with the bounding box of its points and, after pass 1, its total
        /// record size in Data.
        /// </summary>
        private class PoiArea // Area of points of interest
        {
            public PoiArea Area1;
            public PoiArea Area2;
            public List<PoiSingle> PoiList;

            public int xMin;
            public int xMax;
            public int yMin;
            public int yMax;

            public int Data;

            public PoiArea(int Size)
            {
                // The bounds start inverted so that the first AddPoi sets all four. An area with
                // no points keeps these extremes.
                xMin = int.MaxValue;
                xMax = int.MinValue;
                yMin = int.MaxValue;
                yMax = int.MinValue;
                PoiList = new List<PoiSingle>(Size);
            }

            public void AddPoi(PoiSingle Poi)
            {
                PoiList.Add(Poi);
                if (Poi.x > xMax) xMax = Poi.x;
                if (Poi.x < xMin) xMin = Poi.x;
                if (Poi.y > yMax) yMax = Poi.y;
                if (Poi.y < yMin) yMin = Poi.y;
            }

            public string ToStrXMin()
            {
                return PoiSingle.ToStrLon(xMin);
            }

            public string ToStrYMin()
            {
                return PoiSingle.ToStrLat(yMin);
            }

            public string ToStrXMax()
            {
                return PoiSingle.ToStrLon(xMax);
            }

            public string ToStrYMax()
            {
                return PoiSingle.ToStrLat(yMax);
            }

            public string ToStr()
            {
                return "Area " + ToStrYMin() + " " + ToStrXMin()
                    + " " + ToStrYMax() + " " + ToStrXMax();
            }

            /// <summary>
            /// A span must exceed 200 units (0.002 degree) on both axes. An area over ArgNum points
            /// whose points share nearly one latitude or longitude stays a single leaf.
            /// </summary>
            public bool IsSplittableArea()
            {
                return (xMax - xMin) > 200 && (yMax - yMin) > 200;
            }

            /// <summary>
            /// Cuts along the wider axis. The children are sized for the parent's whole list,
            /// trimmed afterwards, and an empty half is dropped as null.
            /// </summary>
            public void SplitArea()
            {
                Area1 = new PoiArea(PoiList.Count);
                Area2 = new PoiArea(PoiList.Count);
                if ((xMax - xMin) > (yMax - yMin)) SplitAreaX();
                else SplitAreaY();
                if (Area1.PoiList.Count <= 0) Area1 = null;
                else Area1.PoiList.TrimExcess();
                if (Area2.PoiList.Count <= 0) Area2 = null;
                else Area2.PoiList.TrimExcess();
                PoiList = null;
                if (Area1 == null && Area2 == null) throw new Teltavan.InternalException();
            }

            private void SplitAreaX()
            {
                // Coordinates are bounded by 18000000, so the sum cannot overflow. Integer
                // division truncates toward zero, and points on the midpoint go to Area1. For
                // example, xMin 100 and xMax 500 give xMid 300, and a point at x = 300 goes to
                // Area1.
                int xMid = ((xMax + xMin) / 2);
                foreach (PoiSingle poi in PoiList)
                {
                    if (poi.x <= xMid) Area1.AddPoi(poi);
                    else Area2.AddPoi(poi);
                }
            }

            private void SplitAreaY()
            {
                int yMid = ((yMax + yMin) / 2);
                foreach (PoiSingle poi in PoiList)
                {
                    if (poi.y <= yMid) Area1.AddPoi(poi);
                    else Area2.AddPoi(poi);
                }
            }
        }
    }
}
