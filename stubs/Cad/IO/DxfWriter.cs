// Stand-in for the CAD library's DXF writer (WW.Cad.IO): writes a DxfModel as ASCII DXF (AC1015
// header, LTYPE/LAYER/STYLE/DIMSTYLE tables, blocks and entities) that CadReader reads back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Tables;
using WW.Math;
using BoundaryPath = WW.Cad.Model.Entities.DxfHatch.BoundaryPath;

namespace WW.Cad.IO
{
    public static class DxfWriter
    {
        /// <summary>Writes ASCII DXF whatever the flag says; the stand-in has no binary DXF.</summary>
        public static void Write(string path, DxfModel model, bool ascii)
        {
            using (var w = new StreamWriter(path, false, new UTF8Encoding(false)))
                new DxfEmitter(w, model).Run();
        }
    }

    /// <summary>Writes one model; keeps the handles it gives out.</summary>
    internal class DxfEmitter
    {
        private const double Deg = 180 / System.Math.PI;
        private readonly TextWriter _w;
        private readonly DxfModel _m;
        private readonly Dictionary<object, string> _handles = new Dictionary<object, string>();

        public DxfEmitter(TextWriter w, DxfModel m)
        {
            _w = w;
            _m = m;
        }

        /// <summary>Writes code/value pairs; a point or vector value fills code, code + 10 and code + 20.</summary>
        private void W(params object[] pairs)
        {
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                int code = (int)pairs[i];
                switch (pairs[i + 1])
                {
                    case Point3D p:
                        W(code, p.X, code + 10, p.Y, code + 20, p.Z);
                        break;
                    case Vector3D v:
                        W(code, v.X, code + 10, v.Y, code + 20, v.Z);
                        break;
                    case Point2D p:
                        W(code, p.X, code + 10, p.Y);
                        break;
                    case double d:
                        Line(code, d.ToString("R", CultureInfo.InvariantCulture));
                        break;
                    default:
                        Line(code, Convert.ToString(pairs[i + 1], CultureInfo.InvariantCulture));
                        break;
                }
            }
        }

        /// <summary>A control character in a value is written in caret notation (^J for a line feed), a caret as "^ ".</summary>
        private void Line(int code, string value) => _w.Write(code.ToString(CultureInfo.InvariantCulture).PadLeft(3) + "\r\n"
            + Regex.Replace(value, @"[\^\x00-\x1F]", m => m.Value == "^" ? "^ " : "^" + (char)(m.Value[0] + 64)) + "\r\n");

        /// <summary>A handle per object, given on first use so that references may come first.</summary>
        private string H(object o)
        {
            if (!_handles.TryGetValue(o, out string h))
                _handles[o] = h = (_handles.Count + 0x20).ToString("X", CultureInfo.InvariantCulture);
            return h;
        }

        private static List<T> Distinct<T>(IEnumerable<T> items, Func<T, string> name) where T : class =>
            items.Where(x => x != null).GroupBy(x => name(x) ?? "", StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();

        public void Run()
        {
            // Blocks other than model space, with those that inserts reach but the model does not list.
            var blocks = _m.Blocks.Where(b => !ReferenceEquals(b.Entities, _m.Entities)).ToList();
            var lists = new List<List<DxfEntity>> { _m.Entities };
            lists.AddRange(blocks.Select(b => b.Entities));
            for (int i = 0; i < lists.Count; i++)
                foreach (DxfInsertBase ins in lists[i].OfType<DxfInsertBase>())
                    if (ins.Block != null && !blocks.Contains(ins.Block) && !ReferenceEquals(ins.Block.Entities, _m.Entities))
                    {
                        blocks.Add(ins.Block);
                        lists.Add(ins.Block.Entities);
                    }
            var entities = lists.SelectMany(l => l).Concat(blocks.Select(b => b.BlockBegin)).Where(e => e != null).ToList();
            var layers = Distinct(_m.Layers.Concat(entities.Select(e => e.Layer)), l => l.Name);
            var lineTypes = Distinct(_m.LineTypes.Concat(layers.Select(l => l.LineType)).Concat(entities.Select(e => e.LineType)), t => t.Name);
            var dimStyles = Distinct(_m.DimensionStyles.Append(_m.CurrentDimensionStyle)
                .Concat(entities.OfType<DxfDimension>().Select(d => d.DimensionStyle)), s => s.Name);
            var styles = Distinct(_m.TextStyles.Concat(entities.OfType<DxfText>().Select(t => t.Style))
                .Concat(entities.OfType<DxfMText>().Select(t => t.Style)).Concat(dimStyles.Select(d => d.TextStyle)), s => s.Name);

            // The header always says AC1015 and holds only these variables in this stub, whereas
            // the library writes the model's own version and its full set of header variables.
            W(0, "SECTION", 2, "HEADER", 9, "$ACADVER", 1, "AC1015", 9, "$INSUNITS", 70, (int)_m.Header.InsUnits, 9, "$ANGBASE", 50, _m.Header.AngleBase * Deg);
            if (_m.CurrentDimensionStyle != null)
                W(9, "$DIMSTYLE", 2, _m.CurrentDimensionStyle.Name);
            W(0, "ENDSEC", 0, "SECTION", 2, "TABLES");
            Table("LTYPE", lineTypes, t => W(2, t.Name, 70, 0, 3, "", 72, 65, 73, 0, 40, 0.0));
            Table("LAYER", layers, l =>
            {
                int aci = l.Color.ColorIndex > 0 && l.Color.ColorIndex < 256 ? l.Color.ColorIndex : 7;
                W(2, l.Name, 70, l.Frozen ? 1 : 0, 62, l.Enabled ? aci : -aci);
                if (l.Color.ColorIndex == -1)
                    W(420, l.Color.ToArgbColor().Rgb);
                W(6, l.LineType?.Name ?? "Continuous", 370, l.LineWeight);
            });
            Table("STYLE", styles, s => W(2, s.Name, 70, 0, 40, 0.0, 41, 1.0, 3, s.FontFileName ?? s.FontFamily?.Name + ".ttf"));
            Table("DIMSTYLE", dimStyles, d =>
            {
                W(2, d.Name, 70, 0, 140, d.TextHeight, 144, d.LinearScaleFactor);
                if (d.TextStyle != null)
                    W(340, H(d.TextStyle));
            });
            W(0, "ENDSEC", 0, "SECTION", 2, "BLOCKS");
            foreach (DxfBlock b in blocks)
            {
                W(0, "BLOCK", 5, H(b));
                Common(b.BlockBegin ?? new DxfBlockBegin());
                W(2, b.Name, 70, 0, 10, b.BasePoint, 3, b.Name);
                b.Entities.ForEach(Entity);
                W(0, "ENDBLK", 5, H(new object()), 8, b.BlockBegin?.Layer?.Name ?? "0");
            }
            W(0, "ENDSEC", 0, "SECTION", 2, "ENTITIES");
            _m.Entities.ForEach(Entity);
            // The file ends right after the entities in this stub: no OBJECTS section is written,
            // so the model's dictionaries and sort tables are not saved, unlike the library, which
            // writes them.
            W(0, "ENDSEC", 0, "EOF");
        }

        private void Table<T>(string name, List<T> entries, Action<T> write)
        {
            W(0, "TABLE", 2, name, 70, entries.Count);
            foreach (T e in entries)
            {
                W(0, name, name == "DIMSTYLE" ? 105 : 5, H(e));
                write(e);
            }
            W(0, "ENDTAB");
        }

        private void Common(DxfEntity e)
        {
            W(8, e.Layer?.Name ?? "0");
            if (e.LineType != null && !string.Equals(e.LineType.Name, "ByLayer", StringComparison.OrdinalIgnoreCase))
                W(6, e.LineType.Name);
            if (e.Color != EntityColor.ByLayer)
                W(e.Color.ColorIndex >= 0 ? 62 : 420, e.Color.ColorIndex >= 0 ? e.Color.ColorIndex : e.Color.ToArgbColor().Rgb);
            if (e.LineWeight != -1)
                W(370, e.LineWeight);
            if (!e.Visible)
                W(60, 1);
            if (e.Transparency.Alpha != 255)
                W(440, 0x02000000 | e.Transparency.Alpha);
        }

        private void Entity(DxfEntity e)
        {
            W(0, e.EntityType, 5, H(e));
            Common(e);
            // An entity type with no case below gets only its type, handle and common groups in
            // this stub, while the library writes the fields of every entity type it supports.
            switch (e)
            {
                case DxfLine l:
                    W(10, l.Start, 11, l.End);
                    break;
                case DxfCircle c:
                    W(10, c.Center, 40, c.Radius, 210, c.ZAxis);
                    break;
                case DxfArc a:
                    W(10, a.Center, 40, a.Radius, 50, a.StartAngle * Deg, 51, a.EndAngle * Deg, 210, a.ZAxis);
                    break;
                case DxfEllipse el:
                    W(10, el.Center, 11, el.MajorAxisEndPoint, 40, el.MinorToMajorRatio, 41, el.StartParameter, 42, el.EndParameter, 210, el.ZAxis);
                    break;
                case DxfLwPolyline lw:
                    W(90, lw.Vertices.Count, 70, lw.Closed ? 1 : 0, 43, lw.ConstantWidth);
                    lw.Vertices.ForEach(v => W(10, v.X, 20, v.Y, 42, v.Bulge));
                    break;
                case DxfPolyline2D p2:
                    Polyline(e, p2.Closed ? 1 : 0, p2.Vertices.Select(v => new object[] { 10, new Point3D(v.X, v.Y, 0), 42, v.Bulge, 70, 0 }));
                    break;
                case DxfPolyline3D p3:
                    Polyline(e, p3.Closed ? 9 : 8, p3.Vertices.Select(v => new object[] { 10, new Point3D(v.X, v.Y, v.Z), 70, 32 }));
                    break;
                case DxfSpline s:
                    W(70, (int)s.Flags, 71, s.Degree, 72, s.Knots.Count, 73, s.ControlPoints.Count, 74, s.FitPoints.Count);
                    s.Knots.ForEach(k => W(40, k));
                    s.Weights.ForEach(k => W(41, k));
                    s.ControlPoints.ForEach(p => W(10, p));
                    s.FitPoints.ForEach(p => W(11, p));
                    break;
                case DxfText t:
                    W(10, t.AlignmentPoint1, 40, t.Height, 1, t.Text, 50, t.Rotation * Deg, 41, t.WidthFactor, 7, t.Style?.Name ?? "Standard",
                        72, (int)t.HorizontalAlignment, 11, t.AlignmentPoint2, 73, (int)t.VerticalAlignment);
                    break;
                case DxfMText mt:
                    W(10, mt.InsertionPoint, 40, mt.Height, 71, (int)mt.AttachmentPoint);
                    string text = mt.Text ?? "";
                    for (; text.Length > 250; text = text.Substring(250))
                        W(3, text.Substring(0, 250));
                    W(1, text, 7, mt.Style?.Name ?? "Standard", 11, mt.XAxis, 44, mt.LineSpacingFactor);
                    break;
                case DxfPoint pt:
                    W(10, pt.Position, 39, pt.Thickness);
                    break;
                case Dxf3DFace f:
                    for (int i = 0; i < 4 && f.Points.Count > 0; i++)
                        W(10 + i, f.Points[System.Math.Min(i, f.Points.Count - 1)]);
                    break;
                case DxfHatch h:
                    Hatch(h);
                    break;
                case DxfLeader ld:
                    W(71, ld.ArrowHeadEnabled ? 1 : 0, 76, ld.Vertices.Count);
                    ld.Vertices.ForEach(p => W(10, p));
                    if (ld.AssociatedAnnotation != null)
                        W(340, H(ld.AssociatedAnnotation));
                    break;
                case DxfDimension d:
                    W(10, d.DefinitionPoint, 11, d.TextMiddlePoint, 70, d is DxfDimension.Linear ? 0 : d is DxfDimension.Aligned ? 1 : 2, 1, d.Text, 42, d.Measurement);
                    if (d.DimensionStyle != null)
                        W(3, d.DimensionStyle.Name);
                    if (d is DxfDimension.Aligned al)
                        W(13, al.ExtensionLine1StartPoint, 14, al.ExtensionLine2StartPoint);
                    if (d is DxfDimension.Linear lin)
                        W(50, lin.Rotation * Deg);
                    break;
                case DxfInsertBase ib:
                    W(2, ib.Block?.Name ?? "", 10, ib.InsertionPoint);
                    if (ib is DxfInsert ins)
                        W(41, ins.ScaleFactor.X, 42, ins.ScaleFactor.Y, 43, ins.ScaleFactor.Z, 50, ins.Rotation * Deg);
                    break;
            }
        }

        private void Polyline(DxfEntity e, int flags, IEnumerable<object[]> vertices)
        {
            string layer = e.Layer?.Name ?? "0";
            W(66, 1, 10, Point3D.Zero, 70, flags);
            foreach (object[] v in vertices)
            {
                W(0, "VERTEX", 5, H(v), 8, layer);
                W(v);
            }
            W(0, "SEQEND", 5, H(new object()), 8, layer);
        }

        private void Hatch(DxfHatch h)
        {
            W(10, Point3D.Zero, 2, h.Name, 70, string.Equals(h.Name, "SOLID", StringComparison.OrdinalIgnoreCase) ? 1 : 0, 71, 0, 91, h.BoundaryPaths.Count);
            foreach (BoundaryPath path in h.BoundaryPaths)
            {
                W(92, path.Flags);
                if (path.IsPolyline)
                {
                    var pl = path.PolylineData ?? new BoundaryPath.Polyline();
                    W(72, 1, 73, pl.Closed ? 1 : 0, 93, pl.Vertices.Count);
                    pl.Vertices.ForEach(v => W(10, v.X, 20, v.Y, 42, v.Bulge));
                }
                else
                {
                    W(93, path.Edges.Count);
                    path.Edges.ForEach(Edge);
                }
                W(97, 0);
            }
            W(75, 0, 76, (int)h.HatchPatternType);
            if (h.Pattern != null)
            {
                W(52, 0.0, 41, 1.0, 77, 0, 78, h.Pattern.Lines.Count);
                foreach (var line in h.Pattern.Lines)
                {
                    W(53, line.Angle * Deg, 43, line.BasePoint.X, 44, line.BasePoint.Y, 45, line.Offset.X, 46, line.Offset.Y, 79, line.DashLengths.Count);
                    line.DashLengths.ForEach(l => W(49, l));
                }
            }
            W(98, 0);
        }

        private void Edge(BoundaryPath.Edge edge)
        {
            switch (edge)
            {
                case BoundaryPath.LineEdge l:
                    W(72, 1, 10, l.Start, 11, l.End);
                    break;
                case BoundaryPath.ArcEdge a:
                    W(72, 2, 10, a.Center, 40, a.Radius, 50, a.StartAngle * Deg, 51, a.EndAngle * Deg, 73, a.CounterClockWise ? 1 : 0);
                    break;
                case BoundaryPath.EllipseEdge el:
                    W(72, 3, 10, el.Center, 11, new Point2D(el.MajorAxisEndPoint.X, el.MajorAxisEndPoint.Y), 40, el.MinorToMajorRatio,
                        50, el.StartAngle * Deg, 51, el.EndAngle * Deg, 73, el.CounterClockWise ? 1 : 0);
                    break;
                case BoundaryPath.SplineEdge s:
                    W(72, 4, 94, s.Degree, 73, s.Rational ? 1 : 0, 74, s.Periodic ? 1 : 0, 95, s.Knots.Count, 96, s.ControlPoints.Count);
                    s.Knots.ForEach(k => W(40, k));
                    for (int i = 0; i < s.ControlPoints.Count; i++)
                    {
                        W(10, s.ControlPoints[i]);
                        if (s.Rational && i < s.Weights.Count)
                            W(42, s.Weights[i]);
                    }
                    break;
            }
        }
    }
}
