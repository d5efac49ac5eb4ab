// Stand-in for the host application's 2D entity library (lines, arcs, curves, texts, fills, dimensions).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.DataHolders;
using QUADATO.Harness.MathLib.Lists;
using QUADATO.Harness.MathLib.Styling;
using WW.Cad.Model;

namespace QUADATO.Harness.Graphics.Renderables.Lib2D
{
    public enum EntityType
    {
        Arc,
        Line,
        Text,
        MText,
        Polyline,
        Shape,
        Solid,
        Block,
        Point,
        Ellipse,
        PolygonShape,
        Spline,
        Dimension
    }

    public enum DimOrientation
    {
        Aligned,
        Horizontal,
        Vertical
    }

    public interface INURBSConvertible
    {
        IEnumerable<NurbsCurveParameters> ToNURBSParams();
    }

    /// <summary>
    /// A 2D entity; coordinates are in metres. Entities never change an array or list they hand out:
    /// TransformBy replaces them, so the member-wise Clone shares nothing that is later modified.
    /// </summary>
    public abstract class BaseEntity
    {
        protected BaseEntity(EntityType type)
        {
            Type = type;
            Visible = true;
        }

        public bool Visible { get; set; }

        public EntityType Type { get; }

        public object Clone() => MemberwiseClone();

        public abstract void TransformBy(Matrix4 m);

        /// <summary>Colour of an AutoCAD colour index 1..255 (black-background palette); other indices give Invalid.</summary>
        public static FlexColor Aci2FlexColor(short aci)
        {
            if (aci < 1 || aci > 255)
            {
                return FlexColor.Invalid;
            }
            return new FlexColor((System.Drawing.Color)DxfIndexedColorSet.AcadBlackBackgroundIndexedColors[aci]);
        }

        /// <summary>Opaque colour from 0xRRGGBB.</summary>
        public static FlexColor AcadRGB2FlexColor(int rgb)
        {
            return new FlexColor(System.Drawing.Color.FromArgb(255, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF));
        }

        internal static Point3[] Tr(Matrix4 m, IEnumerable<Point3> points) => points.Select(m.Transform).ToArray();

        internal static string Pts(IEnumerable<Point3> points) => string.Join(" ", points);

        internal static string F(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
    }

    public class EntLine : BaseEntity, INURBSConvertible
    {
        public EntLine(Point3 start, Point3 end) : base(EntityType.Line)
        {
            Start = start;
            End = end;
        }

        public Point3 Start { get; private set; }

        public Point3 End { get; private set; }

        public IEnumerable<NurbsCurveParameters> ToNURBSParams()
        {
            yield return new NurbsCurveParameters(1, new[] { Start, End }, new[] { 1f, 1f }, new[] { 0f, 0f, 1f, 1f });
        }

        public override void TransformBy(Matrix4 m)
        {
            Start = m.Transform(Start);
            End = m.Transform(End);
        }

        public override string ToString() => "Line " + Start + " " + End;
    }

    public class EntEllipticalArc : BaseEntity, INURBSConvertible
    {
        public EntEllipticalArc(ElArcVals vals) : base(EntityType.Arc)
        {
            Vals = vals;
        }

        public ElArcVals Vals { get; private set; }

        public IEnumerable<NurbsCurveParameters> ToNURBSParams() => Vals.ToNURBSParams();

        public override void TransformBy(Matrix4 m)
        {
            Vals = Vals.Transformed(m);
        }

        public override string ToString()
        {
            return "EllipticalArc " + Vals.Center + " major " + (Point3)Vals.MajorAxis + " minor " + (Point3)Vals.MinorAxis + " turns " + F(Vals.Start) + " " + F(Vals.End);
        }
    }

    public class EntNurbsCurve : BaseEntity
    {
        private Point3[] _points;
        private readonly float[] _weights;
        private readonly float[] _knots;

        public EntNurbsCurve(NurbsCurveParameters p) : this(p.Degree, p.ControlPoints, p.Weights, p.Knots)
        {
        }

        /// <summary>Missing weights are all 1; missing knots, or knots of the wrong count, become a clamped uniform vector.</summary>
        public EntNurbsCurve(int degree, Point3[] controlPoints, float[] weights, float[] knots) : base(EntityType.Spline)
        {
            Degree = degree;
            _points = controlPoints.ToArray();
            _weights = weights != null && weights.Length == _points.Length ? weights.ToArray() : _points.Select(p => 1f).ToArray();
            _knots = knots != null && knots.Length == _points.Length + degree + 1
                ? knots.ToArray()
                : MathLib.Interpolation.Interpolation.ComputeKnots(degree, _points.Length);
        }

        public int Degree { get; }

        public IReadOnlyList<Point3> ControlPoints => _points;

        public IReadOnlyList<float> Weights => _weights;

        public IReadOnlyList<float> Knots => _knots;

        /// <summary>Point of the rational curve by de Boor's algorithm; t is clamped to the valid knot range.</summary>
        public Point3 PointAt(float t)
        {
            t = Math.Max(_knots[Degree], Math.Min(_knots[_points.Length], t));
            WW.Math.Point3D r = WW.Cad.Drawing.Nurbs.PointAt(_points.Select(c => new WW.Math.Point3D(c.x, c.y, c.z)).ToList(),
                _weights.Select(w => (double)w).ToList(), _knots.Select(k => (double)k).ToList(), Degree, t);
            return new Point3((float)r.X, (float)r.Y, (float)r.Z);
        }

        public override void TransformBy(Matrix4 m)
        {
            _points = Tr(m, _points);
        }

        public override string ToString()
        {
            return "NurbsCurve degree " + Degree + " " + Pts(_points) + " weights " + string.Join(" ", _weights.Select(w => F(w)));
        }
    }

    public class EntPolyLine : BaseEntity
    {
        private Point3[] _points;

        public EntPolyLine(Point3List points) : base(EntityType.Polyline)
        {
            _points = points.ToArray();
        }

        public IReadOnlyList<Point3> Points => _points;

        public override void TransformBy(Matrix4 m)
        {
            _points = Tr(m, _points);
        }

        public override string ToString() => "PolyLine " + Pts(_points);
    }

    public class EntLWPolyLine : BaseEntity
    {
        public EntLWPolyLine(Point3ListList polylines, ArcValList arcs) : base(EntityType.Polyline)
        {
            Polylines = polylines.Select(l => new Point3List(l)).ToList();
            Arcs = arcs.ToList();
        }

        public IReadOnlyList<Point3List> Polylines { get; private set; }

        public IReadOnlyList<ArcVals> Arcs { get; private set; }

        public override void TransformBy(Matrix4 m)
        {
            Polylines = Polylines.Select(l => new Point3List(Tr(m, l))).ToList();
            Arcs = Arcs.Select(a => a.Transformed(m)).ToList();
        }

        public override string ToString()
        {
            return "LWPolyLine " + string.Join(" | ", Polylines.Select(Pts)) + string.Concat(Arcs.Select(a => " | arc " + a.Center + " r " + F(a.Radius) + " turns " + F(a.Start) + " " + F(a.End)));
        }
    }

    public class EntLeader : BaseEntity
    {
        private Point3[] _vertices;

        public EntLeader(Point3[] vertices, bool arrowHead) : base(EntityType.Polyline)
        {
            _vertices = vertices.ToArray();
            ArrowHead = arrowHead;
        }

        public IReadOnlyList<Point3> Vertices => _vertices;

        public bool ArrowHead { get; }

        public override void TransformBy(Matrix4 m)
        {
            _vertices = Tr(m, _vertices);
        }

        public override string ToString() => "Leader " + Pts(_vertices) + (ArrowHead ? " arrow" : "");
    }

    /// <summary>A single-line text piece. Position is the top-left corner of its box; the text runs along Direction (radians).</summary>
    public class EntText : BaseEntity
    {
        public EntText(Point3 position, string text, FlexFont font, FlexSpacing spacing, TxtAlignment align, float direction) : base(EntityType.Text)
        {
            Position = position;
            Text = text;
            Font = font;
            Spacing = spacing;
            Alignment = align;
            Direction = direction;
        }

        public Point3 Position { get; private set; }

        public string Text { get; }

        public FlexFont Font { get; private set; }

        public FlexSpacing Spacing { get; }

        public TxtAlignment Alignment { get; }

        public float Direction { get; private set; }

        /// <summary>
        /// Top-left corner of a text box of the given size whose anchor (h, v) is at pos. Left/Bottom is pos
        /// itself; Center and Right move left by half or all of the width, Center and Top move up by half or all
        /// of the height, in the text's frame turned by direction.
        /// </summary>
        public static Point3 GetTextPosByAlignment(Vector3 size, Point3 pos, float direction, TxtHLocation h, TxtVLocation v)
        {
            double dx = -size.x * (h == TxtHLocation.Left ? 0 : h == TxtHLocation.Center ? 0.5 : 1);
            double dy = size.y * (v == TxtVLocation.Bottom ? 0 : v == TxtVLocation.Center ? 0.5 : 1);
            double c = Math.Cos(direction), s = Math.Sin(direction);
            return new Point3((float)(pos.x + dx * c - dy * s), (float)(pos.y + dx * s + dy * c), pos.z);
        }

        // The font size follows the map's scale along the text.
        public override void TransformBy(Matrix4 m)
        {
            Position = m.Transform(Position);
            Vector3 d = m.TransformVector(new Vector3((float)Math.Cos(Direction), (float)Math.Sin(Direction), 0));
            double len = Math.Sqrt(d.x * d.x + d.y * d.y);
            if (len > 0)
            {
                Direction = (float)Math.Atan2(d.y, d.x);
                FlexFont f = Font;
                f.Size *= (float)len;
                Font = f;
            }
        }

        public override string ToString()
        {
            return "Text \"" + Text + "\" at " + Position + " dir " + F(Direction) + " font " + Font;
        }
    }

    public class EntFill : BaseEntity
    {
        public EntFill(Point3ListList boundaries, List<int> outerIndices, ElArcValList elArcs, ArcValList arcs, FlexFill fill) : base(EntityType.Solid)
        {
            Boundaries = boundaries.Select(b => new Point3List(b)).ToList();
            OuterIndices = outerIndices.ToList();
            ElArcs = elArcs.ToList();
            Arcs = arcs.ToList();
            FillStyle = fill;
        }

        public IReadOnlyList<Point3List> Boundaries { get; private set; }

        public IReadOnlyList<int> OuterIndices { get; }

        public IReadOnlyList<ElArcVals> ElArcs { get; private set; }

        public IReadOnlyList<ArcVals> Arcs { get; private set; }

        public FlexFill FillStyle { get; }

        public override void TransformBy(Matrix4 m)
        {
            Boundaries = Boundaries.Select(b => new Point3List(Tr(m, b))).ToList();
            ElArcs = ElArcs.Select(a => a.Transformed(m)).ToList();
            Arcs = Arcs.Select(a => a.Transformed(m)).ToList();
        }

        public override string ToString()
        {
            return "Fill " + FillStyle + ": " + string.Join(" | ", Boundaries.Select(Pts)) + " outer " + string.Join(",", OuterIndices);
        }
    }

    public abstract class EntDimBase : BaseEntity
    {
        protected EntDimBase(Point3 p1, Point3 p2, Point3 textMiddle, string text, DimOrientation orientation, FlexFont font) : base(EntityType.Dimension)
        {
            P1 = p1;
            P2 = p2;
            TextMiddle = textMiddle;
            Text = text;
            Orientation = orientation;
            Font = font;
        }

        public Point3 P1 { get; private set; }

        public Point3 P2 { get; private set; }

        public Point3 TextMiddle { get; private set; }

        public string Text { get; }

        public DimOrientation Orientation { get; }

        public FlexFont Font { get; }

        /// <summary>Radians: the angle of P1 to P2 when aligned, 0 horizontal, pi/2 vertical.</summary>
        public double ComputeTextRotation()
        {
            switch (Orientation)
            {
                case DimOrientation.Horizontal:
                    return 0;
                case DimOrientation.Vertical:
                    return Math.PI / 2;
                default:
                    return Math.Atan2(P2.y - P1.y, P2.x - P1.x);
            }
        }

        public override void TransformBy(Matrix4 m)
        {
            P1 = m.Transform(P1);
            P2 = m.Transform(P2);
            TextMiddle = m.Transform(TextMiddle);
        }
    }

    public class EntDimLine : EntDimBase
    {
        public EntDimLine(Point3 p1, Point3 p2, Point3 textMiddle, string text, DimOrientation orientation, FlexFont font)
            : base(p1, p2, textMiddle, text, orientation, font)
        {
        }

        public override string ToString() => "Dimension " + Orientation + " " + P1 + " " + P2 + " text \"" + Text + "\" at " + TextMiddle;
    }

    public class EntMarker : BaseEntity
    {
        public EntMarker(Point3 position, float size) : base(EntityType.Point)
        {
            Position = position;
            Size = size;
        }

        public Point3 Position { get; private set; }

        public float Size { get; }

        public override void TransformBy(Matrix4 m)
        {
            Position = m.Transform(Position);
        }

        public override string ToString() => "Marker " + Position + " size " + F(Size);
    }

    public static class Obsolete_EntDonut
    {
        /// <summary>
        /// The circular arc from start to end with the DXF bulge (tan of a quarter of the included angle;
        /// positive runs counter-clockwise from start to end). The result is counter-clockwise, so a negative
        /// bulge gives an arc from end to start.
        /// </summary>
        public static ArcVals ComputeArcD(Point3 start, Point3 end, double bulge)
        {
            double dx = end.x - start.x, dy = end.y - start.y;
            // Centre offset from the chord midpoint along the chord's left normal, in chord lengths.
            double f = (1 - bulge * bulge) / (4 * bulge);
            double cx = (start.x + end.x) / 2 - dy * f, cy = (start.y + end.y) / 2 + dx * f;
            double a1 = Math.Atan2(start.y - cy, start.x - cx) / (2 * Math.PI), a2 = Math.Atan2(end.y - cy, end.x - cx) / (2 * Math.PI);
            return new ArcVals
            {
                Center = new Point3((float)cx, (float)cy, (start.z + end.z) / 2),
                Radius = (float)Math.Sqrt((start.x - cx) * (start.x - cx) + (start.y - cy) * (start.y - cy)),
                Start = EllipseMath.Fraction((float)(bulge > 0 ? a1 : a2)),
                End = EllipseMath.Fraction((float)(bulge > 0 ? a2 : a1)),
            };
        }
    }

    public static class Utils
    {
        /// <summary>Length of the transformed X unit vector.</summary>
        public static double GetScale(Matrix4 m)
        {
            return Math.Sqrt(m.m00 * m.m00 + m.m10 * m.m10 + m.m20 * m.m20);
        }
    }
}
