// Stand-in for the CAD library's drawing reader (WW.Cad.IO): reads ASCII DXF (group code and value
// line pairs) into a DxfModel. A .dwg path is read as DXF text too; binary DWG and binary DXF are
// refused, since the stand-in has no codec for them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Objects;
using WW.Cad.Model.Tables;
using WW.Math;
using BoundaryPath = WW.Cad.Model.Entities.DxfHatch.BoundaryPath;
using Group = System.Collections.Generic.KeyValuePair<int, string>;
using static WW.Cad.IO.DxfRecord;

namespace WW.Cad.IO
{
    public static class CadReader
    {
        public static DxfModel Read(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Drawing file not found: " + path, path);
            byte[] bytes = File.ReadAllBytes(path);
            string head = Encoding.ASCII.GetString(bytes, 0, System.Math.Min(bytes.Length, 22));
            if (head.StartsWith("AC"))
                throw new NotSupportedException("Binary DWG files cannot be read (no DWG codec); save the drawing as ASCII DXF: " + path);
            if (head.StartsWith("AutoCAD Binary DXF"))
                throw new NotSupportedException("Binary DXF files cannot be read; save the drawing as ASCII DXF: " + path);
            string text;
            try
            {
                text = new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                text = Encoding.GetEncoding(28591).GetString(bytes);
            }
            return new DxfParser().Run(text);
        }
    }

    /// <summary>Groups from one code to the next of its kind; lookups take the first match.</summary>
    internal class DxfRecord : List<Group>
    {
        public string Type => this[0].Value;

        public string S(int code, string def = null)
        {
            foreach (Group g in this)
                if (g.Key == code)
                    return g.Value;
            return def;
        }

        public bool Has(int code) => S(code) != null;

        public double D(int code, double def = 0) => S(code) is string s ? Num(s) : def;

        public int I(int code, int def = 0) => (int)D(code, def);

        public Point3D P(int code) => new Point3D(D(code), D(code + 10), D(code + 20));

        public Point2D P2(int code) => new Point2D(D(code), D(code + 10));

        public Vector3D V(int code, Vector3D def) => Has(code) ? new Vector3D(P(code)) : def;

        public IEnumerable<double> All(int code) => this.Where(g => g.Key == code).Select(g => Num(g.Value));

        /// <summary>Every point whose X has the code; Y and Z follow with code + 10 and + 20.</summary>
        public IEnumerable<Point3D> Points(int code) => SplitAt(this, code).Select(p => p.P(code));

        /// <summary>The runs of groups that each start with the code; groups before the first are dropped.</summary>
        internal static List<DxfRecord> SplitAt(IEnumerable<Group> groups, int code)
        {
            var list = new List<DxfRecord>();
            foreach (Group g in groups)
            {
                if (g.Key == code)
                    list.Add(new DxfRecord { g });
                else if (list.Count > 0)
                    list[list.Count - 1].Add(g);
            }
            return list;
        }

        private static double Num(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    internal class DxfParser
    {
        private readonly DxfModel _m = new DxfModel();
        private readonly Dictionary<string, DxfEntity> _entities = new Dictionary<string, DxfEntity>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DxfObject> _objects = new Dictionary<string, DxfObject>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DxfTextStyle> _styles = new Dictionary<string, DxfTextStyle>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _blockDictionaries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Links by handle or by name, made when everything is read.
        private readonly List<Action> _fixups = new List<Action>();
        private DxfEntity _polyline;

        private static IEnumerable<Group> Groups(string text)
        {
            string[] lines = text.Split('\n');
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                string codeLine = lines[i].Trim();
                if (!int.TryParse(codeLine, NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                    throw new InvalidDataException($"Not an ASCII DXF file: line {i + 1} is not a group code.");
                // Caret notation: "^ " is a caret, ^@ to ^_ the control characters 0 to 31.
                string value = Regex.Replace(lines[i + 1].TrimEnd('\r'), "\\^([ @-_])",
                    m => m.Groups[1].Value == " " ? "^" : ((char)(m.Groups[1].Value[0] - 64)).ToString());
                // Text values keep their spaces.
                yield return new Group(code, code == 1 || code == 3 ? value : value.Trim());
                if (code == 0 && value.Trim() == "EOF")
                    yield break;
            }
        }

        private static double Rad(double degrees) => degrees * System.Math.PI / 180;

        public DxfModel Run(string text)
        {
            string section = null, dimStyle = "Standard";
            DxfBlock block = null;
            foreach (DxfRecord r in SplitAt(Groups(text), 0))
            {
                if (r.Type == "SECTION")
                {
                    section = r.S(2);
                    if (section == "HEADER")
                        dimStyle = ReadHeader(SplitAt(r, 9).ToDictionary(v => v.Type)) ?? dimStyle;
                }
                else if (r.Type == "ENDSEC")
                    section = null;
                else if (section == "TABLES")
                    ReadTableEntry(r);
                else if (section == "BLOCKS" && r.Type == "BLOCK")
                    block = ReadBlock(r);
                else if (section == "BLOCKS" && r.Type == "ENDBLK")
                    block = null;
                else if (section == "BLOCKS" && block != null)
                    ReadEntity(r, block.Entities);
                else if (section == "ENTITIES")
                    ReadEntity(r, r.I(67) == 1 ? Block("*Paper_Space").Entities : _m.Entities);
                else if (section == "OBJECTS")
                    ReadObject(r);
            }
            _fixups.ForEach(fix => fix());
            foreach (DxfBlock b in _m.Blocks)
                if (_blockDictionaries.TryGetValue(b.Name, out string h))
                    b.ExtensionDictionary = Find(_objects, h) as DxfDictionary;
            _m.CurrentDimensionStyle = FindByName(_m.DimensionStyles, s => s.Name, dimStyle) ?? DimStyle("Standard");
            return _m;
        }

        private static T Find<T>(Dictionary<string, T> map, string handle) where T : class =>
            handle != null && map.TryGetValue(handle, out T v) ? v : null;

        private static T FindByName<T>(List<T> list, Func<T, string> name, string wanted) =>
            list.Find(x => string.Equals(name(x), wanted, StringComparison.OrdinalIgnoreCase));

        private static T GetOrAdd<T>(List<T> list, Func<T, string> name, string wanted, Func<T> create)
        {
            T found = FindByName(list, name, wanted);
            if (found == null)
                list.Add(found = create());
            return found;
        }

        private DxfLineType LineType(string name) => GetOrAdd(_m.LineTypes, t => t.Name, name, () => new DxfLineType { Name = name });

        private DxfLayer Layer(string name) => GetOrAdd(_m.Layers, l => l.Name, name, () => new DxfLayer { Name = name, LineType = LineType("Continuous") });

        private DxfTextStyle TextStyle(string name) =>
            FindByName(_m.TextStyles, s => s.Name, name) ?? GetOrAdd(_m.TextStyles, s => s.Name, "Standard", () => new DxfTextStyle());

        private DxfDimensionStyle DimStyle(string name) =>
            GetOrAdd(_m.DimensionStyles, s => s.Name, name, () => new DxfDimensionStyle { Name = name, TextStyle = TextStyle("Standard") });

        private DxfBlock Block(string name) => GetOrAdd(_m.Blocks, b => b.Name, name, () => new DxfBlock { Name = name });

        private static EntityColor Aci(int index) => EntityColor.CreateFromRgb(ColorType.ByColorIndex, System.Math.Max(1, System.Math.Min(255, System.Math.Abs(index))));

        /// <summary>Returns the $DIMSTYLE name, if any.</summary>
        private string ReadHeader(Dictionary<string, DxfRecord> vars)
        {
            // Only $ACADVER, $INSUNITS, $EXTMIN, $ANGBASE and $DIMSTYLE are taken from the header
            // in this stub, while the library fills its header from the other header variables as
            // well.
            DxfHeader h = _m.Header;
            if (vars.TryGetValue("$ACADVER", out DxfRecord v))
                h.AcadVersionString = v.S(1);
            if (vars.TryGetValue("$INSUNITS", out v))
                h.InsUnits = (DrawingUnits)v.I(70);
            if (vars.TryGetValue("$EXTMIN", out v))
                h.ExtMin = v.P(10);
            if (vars.TryGetValue("$ANGBASE", out v))
                h.AngleBase = Rad(v.D(50));
            return vars.TryGetValue("$DIMSTYLE", out v) ? v.S(2) : null;
        }

        private void ReadTableEntry(DxfRecord r)
        {
            string name = r.S(2, "");
            switch (r.Type)
            {
                case "LTYPE":
                    LineType(name);
                    break;
                case "LAYER":
                    DxfLayer layer = Layer(name);
                    layer.Color = r.Has(420) ? EntityColor.CreateFromRgb(ColorType.ByColor, r.I(420)) : Aci(r.I(62, 7));
                    layer.Enabled = r.I(62, 7) >= 0;
                    layer.Frozen = (r.I(70) & 1) != 0;
                    layer.LineType = LineType(r.S(6, "Continuous"));
                    layer.LineWeight = (short)r.I(370, -3);
                    break;
                case "STYLE":
                    DxfTextStyle style = GetOrAdd(_m.TextStyles, s => s.Name, name, () => new DxfTextStyle { Name = name });
                    style.FontFileName = r.S(3);
                    style.FontFamily = DxfTextStyle.FamilyForFile(style.FontFileName);
                    if (r.Has(5))
                        _styles[r.S(5)] = style;
                    break;
                case "DIMSTYLE":
                    DxfDimensionStyle dim = DimStyle(name);
                    dim.TextHeight = r.D(140, dim.TextHeight);
                    dim.LinearScaleFactor = r.D(144, 1);
                    string styleHandle = r.S(340);
                    _fixups.Add(() => dim.TextStyle = Find(_styles, styleHandle) ?? TextStyle("Standard"));
                    break;
                case "BLOCK_RECORD":
                    if (r.Has(360))
                        _blockDictionaries[name] = r.S(360);
                    break;
            }
        }

        private DxfBlock ReadBlock(DxfRecord r)
        {
            DxfBlock block = Block(r.S(2, ""));
            block.BasePoint = r.P(10);
            block.BlockBegin = new DxfBlockBegin();
            ReadCommon(block.BlockBegin, r);
            return block;
        }

        private void ReadEntity(DxfRecord r, List<DxfEntity> owner)
        {
            if (r.Type == "VERTEX")
            {
                ReadVertex(r);
                return;
            }
            _polyline = null;
            DxfEntity e = CreateEntity(r);
            if (e == null)
                return;
            ReadCommon(e, r);
            owner.Add(e);
            if (r.Has(5))
                _entities[r.S(5)] = e;
        }

        private void ReadCommon(DxfEntity e, DxfRecord r)
        {
            e.Layer = Layer(r.S(8, "0"));
            e.LineType = LineType(r.S(6, "ByLayer"));
            int aci = r.I(62, 256);
            e.Color = r.Has(420) ? EntityColor.CreateFromRgb(ColorType.ByColor, r.I(420))
                : aci == 0 ? EntityColor.ByBlock : aci == 256 ? EntityColor.ByLayer : aci == 257 ? EntityColor.None : Aci(aci);
            e.LineWeight = (short)r.I(370, -1);
            e.Visible = r.I(60) != 1;
            int transparency = r.I(440);
            if ((transparency & 0x02000000) != 0)
                e.Transparency = new Transparency((byte)transparency);
        }

        private DxfEntity CreateEntity(DxfRecord r)
        {
            switch (r.Type)
            {
                case "LINE":
                    return new DxfLine(r.P(10), r.P(11));
                case "CIRCLE":
                    return new DxfCircle(r.P(10), r.D(40)) { ZAxis = r.V(210, Vector3D.ZAxis) };
                case "ARC":
                    return new DxfArc { Center = r.P(10), Radius = r.D(40), StartAngle = Rad(r.D(50)), EndAngle = Rad(r.D(51)), ZAxis = r.V(210, Vector3D.ZAxis) };
                case "ELLIPSE":
                    return new DxfEllipse
                    {
                        Center = r.P(10), MajorAxisEndPoint = r.V(11, new Vector3D(1, 0, 0)), MinorToMajorRatio = r.D(40, 1),
                        StartParameter = r.D(41), EndParameter = r.D(42, 2 * System.Math.PI), ZAxis = r.V(210, Vector3D.ZAxis)
                    };
                case "LWPOLYLINE":
                    var lw = new DxfLwPolyline { Closed = (r.I(70) & 1) != 0, ConstantWidth = r.D(43) };
                    lw.Vertices.AddRange(SplitAt(r, 10).Select(v => new DxfLwPolyline.Vertex { X = v.D(10), Y = v.D(20), Bulge = v.D(42) }));
                    return lw;
                case "POLYLINE":
                    // Bit 8 is a 3D polyline; meshes (16, 64) are read as 3D polylines too.
                    bool closed = (r.I(70) & 1) != 0;
                    return _polyline = (r.I(70) & (8 | 16 | 64)) != 0 ? (DxfEntity)new DxfPolyline3D { Closed = closed } : new DxfPolyline2D { Closed = closed };
                case "SPLINE":
                    var spline = new DxfSpline { Degree = r.I(71, 3), Flags = (SplineFlags)r.I(70) };
                    spline.Knots.AddRange(r.All(40));
                    spline.Weights.AddRange(r.All(41));
                    spline.ControlPoints.AddRange(r.Points(10));
                    spline.FitPoints.AddRange(r.Points(11));
                    return spline;
                case "TEXT":
                    var text = new DxfText(r.S(1, ""), r.P(10))
                    {
                        Height = r.D(40, 1), WidthFactor = r.D(41, 1), Rotation = Rad(r.D(50)),
                        HorizontalAlignment = (TextHorizontalAlignment)r.I(72), VerticalAlignment = (TextVerticalAlignment)r.I(73)
                    };
                    if (r.Has(11))
                        text.AlignmentPoint2 = r.P(11);
                    string textStyle = r.S(7, "Standard");
                    _fixups.Add(() => text.Style = TextStyle(textStyle));
                    return text;
                case "MTEXT":
                    // Long texts come in chunks (group 3) before the last part (group 1).
                    double rotation = Rad(r.D(50));
                    var mtext = new DxfMText
                    {
                        Text = string.Concat(r.Where(g => g.Key == 3).Select(g => g.Value)) + r.S(1, ""),
                        Height = r.D(40, 1), LineSpacingFactor = r.D(44, 1), AttachmentPoint = (AttachmentPoint)r.I(71, 1),
                        InsertionPoint = r.P(10), XAxis = r.V(11, new Vector3D(System.Math.Cos(rotation), System.Math.Sin(rotation), 0))
                    };
                    string mtextStyle = r.S(7, "Standard");
                    _fixups.Add(() => mtext.Style = TextStyle(mtextStyle));
                    return mtext;
                case "POINT":
                    return new DxfPoint { Position = r.P(10), Thickness = r.D(39) };
                case "3DFACE":
                    var face = new Dxf3DFace();
                    face.Points.AddRange(new[] { r.P(10), r.P(11), r.P(12), r.P(13) });
                    return face;
                case "HATCH":
                    return ReadHatch(r);
                case "LEADER":
                    var leader = new DxfLeader { ArrowHeadEnabled = r.I(71, 1) != 0 };
                    leader.Vertices.AddRange(r.Points(10));
                    string annotation = r.S(340);
                    _fixups.Add(() => leader.AssociatedAnnotation = Find(_entities, annotation));
                    return leader;
                case "DIMENSION":
                    return ReadDimension(r);
                case "INSERT":
                case "ACAD_TABLE":
                    DxfInsertBase insert = r.Type == "ACAD_TABLE" ? (DxfInsertBase)new DxfTable()
                        : new DxfInsert { ScaleFactor = new Vector3D(r.D(41, 1), r.D(42, 1), r.D(43, 1)), Rotation = Rad(r.D(50)) };
                    insert.InsertionPoint = r.P(10);
                    string blockName = r.S(2, "");
                    _fixups.Add(() => insert.Block = Block(blockName));
                    return insert;
                // Entity types not named above, such as SOLID, XLINE or ATTRIB, give null here and
                // are left out of the model in this stub, whereas the library reads them into
                // their own entity classes.
                default:
                    return null;
            }
        }

        private void ReadVertex(DxfRecord r)
        {
            int flags = r.I(70);
            // Spline frame control points and polyface face records carry no outline point.
            if ((flags & 16) != 0 || (flags & 192) == 128)
                return;
            if (_polyline is DxfPolyline2D p2)
                p2.Vertices.Add(new DxfVertex2D { X = r.D(10), Y = r.D(20), Bulge = r.D(42) });
            else if (_polyline is DxfPolyline3D p3)
                p3.Vertices.Add(new DxfVertex3D { X = r.D(10), Y = r.D(20), Z = r.D(30) });
        }

        private DxfEntity ReadDimension(DxfRecord r)
        {
            int type = r.I(70) & 7;
            // Dimension types other than linear (0) and aligned (1) become a plain DxfDimension in
            // this stub, whereas the library has its own classes for angular, radial, diametric
            // and ordinate dimensions.
            DxfDimension d = type == 0 ? new DxfDimension.Linear { Rotation = Rad(r.D(50)) } : type == 1 ? new DxfDimension.Aligned() : new DxfDimension();
            if (d is DxfDimension.Aligned a)
            {
                a.ExtensionLine1StartPoint = r.P(13);
                a.ExtensionLine2StartPoint = r.P(14);
            }
            d.Text = r.S(1, "");
            d.DefinitionPoint = r.P(10);
            d.TextMiddlePoint = r.P(11);
            d.Measurement = r.D(42);
            string style = r.S(3);
            if (style != null)
                _fixups.Add(() => d.DimensionStyle = FindByName(_m.DimensionStyles, s => s.Name, style));
            return d;
        }

        // The boundary paths lie between 91 and the hatch style 75; the pattern lines follow.
        private static DxfEntity ReadHatch(DxfRecord r)
        {
            var h = new DxfHatch { Name = r.S(2, ""), HatchPatternType = (HatchPatternType)r.I(76, 1) };
            if (r.I(70) == 1 && h.Name.Length == 0)
                h.Name = "SOLID";
            int start = r.FindIndex(g => g.Key == 91), end = r.FindIndex(g => g.Key == 75);
            if (end < start)
                end = r.Count;
            foreach (DxfRecord p in SplitAt(r.Skip(start + 1).Take(end - start - 1), 92))
            {
                var path = new BoundaryPath { Flags = p.I(92) };
                if (path.IsPolyline)
                {
                    path.PolylineData = new BoundaryPath.Polyline { Closed = p.I(73, 1) != 0 };
                    path.PolylineData.Vertices.AddRange(SplitAt(p, 10).Select(v => new BoundaryPath.Polyline.Vertex { X = v.D(10), Y = v.D(20), Bulge = v.D(42) }));
                }
                else
                    path.Edges.AddRange(SplitAt(p, 72).Select(Edge).Where(e => e != null));
                h.BoundaryPaths.Add(path);
            }
            List<DxfRecord> lines = SplitAt(r.Skip(end), 53);
            if (lines.Count > 0)
            {
                h.Pattern = new DxfPattern();
                foreach (DxfRecord l in lines)
                {
                    var line = new DxfPattern.Line { Angle = Rad(l.D(53)), BasePoint = new Point2D(l.D(43), l.D(44)), Offset = new Vector2D(l.D(45), l.D(46)) };
                    line.DashLengths.AddRange(l.All(49));
                    h.Pattern.Lines.Add(line);
                }
            }
            return h;
        }

        private static BoundaryPath.Edge Edge(DxfRecord e)
        {
            switch (e.I(72))
            {
                case 1:
                    return new BoundaryPath.LineEdge { Start = e.P2(10), End = e.P2(11) };
                case 2:
                    return new BoundaryPath.ArcEdge
                    {
                        Center = e.P2(10), Radius = e.D(40), StartAngle = Rad(e.D(50)), EndAngle = Rad(e.D(51)), CounterClockWise = e.I(73, 1) != 0
                    };
                case 3:
                    return new BoundaryPath.EllipseEdge
                    {
                        Center = e.P2(10), MajorAxisEndPoint = new Vector2D(e.D(11), e.D(21)), MinorToMajorRatio = e.D(40, 1),
                        StartAngle = Rad(e.D(50)), EndAngle = Rad(e.D(51)), CounterClockWise = e.I(73, 1) != 0
                    };
                case 4:
                    var s = new BoundaryPath.SplineEdge { Degree = e.I(94, 3), Rational = e.I(73) != 0, Periodic = e.I(74) != 0 };
                    s.Knots.AddRange(e.All(40));
                    s.ControlPoints.AddRange(SplitAt(e, 10).Select(c => c.P2(10)));
                    s.Weights.AddRange(e.All(42));
                    return s;
                default:
                    return null;
            }
        }

        private void ReadObject(DxfRecord r)
        {
            string handle = r.S(5);
            if (handle == null)
                return;
            // Only DICTIONARY and SORTENTSTABLE objects are kept in this stub; others, such as
            // layouts or XRECORD objects, are skipped, while the library reads them into the
            // model.
            if (r.Type == "DICTIONARY")
            {
                var dict = new DxfDictionary();
                _objects[handle] = dict;
                foreach (DxfRecord entry in SplitAt(r, 3))
                    _fixups.Add(() => dict.Entries[entry.Type] = Find(_objects, entry.S(350) ?? entry.S(360)));
            }
            else if (r.Type == "SORTENTSTABLE")
            {
                var table = new DxfSortEntsTable();
                _objects[handle] = table;
                // Each 331 entity handle is followed by its sort handle in a group 5.
                foreach (DxfRecord pair in SplitAt(r, 331))
                {
                    ulong.TryParse(pair.S(5), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong sort);
                    _fixups.Add(() =>
                    {
                        if (Find(_entities, pair.Type) is DxfEntity e)
                            table.EntitySortWrappers.Add(new DxfEntitySortWrapper(e, sort));
                    });
                }
            }
        }
    }
}
