// Stand-in for the CAD library's model drawing (WW.Cad.Model, WW.Cad.Drawing): walks a model's
// entities (block inserts through their insertion transform) and hands their sampled geometry to a
// wireframe graphics factory.
using System.Collections.Generic;
using System.Linq;
using WW.Cad.Drawing;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Drawing;
using WW.Math;
using WW.Math.Geometry;
using static System.Math;

namespace WW.Cad.Model
{
    public partial class DxfModel
    {
        public void Draw(DrawContext.Wireframe context, IWireframeGraphicsFactory factory)
        {
            new ModelPainter(context, factory).DrawEntities(Entities, context.Transform, null, 0);
        }
    }
}

namespace WW.Cad.Drawing
{
    internal sealed class ModelPainter
    {
        private const double MaxStep = PI / 36;
        private const int MaxInsertDepth = 32;

        private readonly DrawContext.Wireframe _context;
        private readonly IWireframeGraphicsFactory _factory;

        internal ModelPainter(DrawContext.Wireframe context, IWireframeGraphicsFactory factory)
        {
            _context = context;
            _factory = factory;
        }

        /// <summary>blockColor: the enclosing insert's colour, for ByBlock entities.</summary>
        internal void DrawEntities(IEnumerable<DxfEntity> entities, Matrix4D transform, ArgbColor? blockColor, int depth)
        {
            foreach (DxfEntity e in entities)
            {
                if (e != null && e.Visible && (e.Layer == null || (e.Layer.Enabled && !e.Layer.Frozen)))
                    DrawEntity(e, transform, ResolveColor(e, blockColor), depth);
            }
        }

        private ArgbColor ResolveColor(DxfEntity e, ArgbColor? blockColor)
        {
            EntityColor ec = e.Color == EntityColor.ByLayer && e.Layer != null ? e.Layer.Color : e.Color;
            ArgbColor? c = ec == EntityColor.ByBlock ? blockColor
                : ec == EntityColor.ByLayer || ec == EntityColor.None ? (ArgbColor?)null
                : ec.ToArgbColor(DxfIndexedColorSet.AcadBlackBackgroundIndexedColors);
            ArgbColor a = c ?? DxfIndexedColorSet.AcadBlackBackgroundIndexedColors[7];
            // Correction for the background: a colour equal to it (white on white) takes the contrasting one.
            ArgbColor bg = _context.Config.OriginalBackgroundColor;
            if (a.Rgb == bg.Rgb)
                return bg.R + bg.G + bg.B > 3 * 127 ? ArgbColors.Black : ArgbColors.White;
            return ArgbColor.FromArgb(255, a.R, a.G, a.B);
        }

        private void DrawEntity(DxfEntity e, Matrix4D parent, ArgbColor color, int depth)
        {
            Matrix4D m = parent * e.Transform;
            switch (e)
            {
                case DxfLine l:
                    _factory.CreateLine(e, _context, color, false, ToVector(m, l.Start), ToVector(m, l.End));
                    return;
                case DxfPoint p:
                    _factory.CreateDot(e, _context, color, false, ToVector(m, p.Position));
                    return;
                case DxfText t:
                    _factory.CreateShape(e, _context, color, true, new TextShape(TextLayout.Lines(t), m));
                    return;
                case DxfMText mt:
                    _factory.CreateShape(e, _context, color, true, new TextShape(TextLayout.Lines(mt), m));
                    return;
                case DxfDimension d:
                    DrawDimension(d, m, color);
                    return;
                case DxfInsert ins when ins.Block != null && depth < MaxInsertDepth:
                    DrawEntities(ins.Block.Entities, m * ins.BasicBlockInsertionTransformation * ins.Block.BaseTransformation, color, depth + 1);
                    return;
                case DxfTable tb when tb.Block != null && depth < MaxInsertDepth:
                    DrawEntities(tb.Block.Entities, m * Translation(tb.InsertionPoint) * tb.Block.BaseTransformation, color, depth + 1);
                    return;
                case DxfHatch h:
                    // Every hatch's boundary loops are filled solid in this stub, whatever its
                    // pattern. The CAD library draws a patterned hatch as its pattern lines.
                    Path(e, color, m, true, h.BoundaryPaths.Select(HatchLoop).Where(l => l.Count > 1).ToArray());
                    return;
            }
            List<Point3D> points = Geometry(e);
            if (points != null)
                Path(e, color, m, false, points);
        }

        /// <summary>The sampled outline of a curve entity in its own coordinates.</summary>
        private static List<Point3D> Geometry(DxfEntity e)
        {
            switch (e)
            {
                case DxfCircle c:
                    return Arc(c.Center, c.Radius, 0, 2 * PI);
                case DxfArc a:
                    return Arc(a.Center, a.Radius, a.StartAngle, a.EndAngle);
                case DxfEllipse el:
                    return Ellipse(el.Center, el.MajorAxisEndPoint, el.MinorToMajorRatio, el.ZAxis, el.StartParameter, el.EndParameter);
                case DxfLwPolyline lw:
                    return BulgePolyline(lw.Vertices.Select(v => new Point3D(v.X, v.Y, v.Bulge)).ToList(), lw.Closed);
                case DxfPolyline2D p2:
                    return BulgePolyline(p2.Vertices.Select(v => new Point3D(v.X, v.Y, v.Bulge)).ToList(), p2.Closed);
                case DxfPolyline3D p3:
                    return Closed(p3.Vertices.Select(v => new Point3D(v.X, v.Y, v.Z)).ToList(), p3.Closed);
                case Dxf3DFace f:
                    // A triangle repeats its third corner.
                    return Closed(f.Points.Where((p, i) => i < 3 || !Same(p, f.Points[2])).ToList(), true);
                case DxfSpline s:
                    // With fewer than two control points, this stub joins the fit points with
                    // straight segments, while the CAD library fits a spline through them.
                    return s.ControlPoints.Count >= 2 ? Nurbs.Evaluate(s.ControlPoints, s.Weights, s.Knots, s.Degree) : Closed(s.FitPoints.ToList(), s.Closed);
                case DxfLeader ld:
                    return ld.Vertices.ToList();
                // Any entity type without a case here draws nothing in this stub. The CAD library
                // also draws other kinds, such as 2D solids.
                default:
                    return null;
            }
        }

        /// <summary>Extension lines, the dimension line through the definition point, and the text.</summary>
        private void DrawDimension(DxfDimension d, Matrix4D m, ArgbColor color)
        {
            string text = d.Text ?? "";
            if (d is DxfDimension.Aligned a)
            {
                Point3D p1 = a.ExtensionLine1StartPoint, p2 = a.ExtensionLine2StartPoint, dp = d.DefinitionPoint;
                Vector3D dir = a is DxfDimension.Linear l ? new Vector3D(Cos(l.Rotation), Sin(l.Rotation), 0) : p2 - p1;
                dir.Normalize();
                Point3D q1 = dp + Dot(p1 - dp, dir) * dir, q2 = dp + Dot(p2 - dp, dir) * dir;
                Path(d, color, m, false, new List<Point3D> { p1, q1, q2, p2 });
                string value = (d.Measurement > 0 ? d.Measurement : (q2 - q1).GetLength()).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                text = text.Length == 0 ? value : text.Replace("<>", value);
            }
            if (text.Length == 0)
                return;
            double height = d.DimensionStyle != null && d.DimensionStyle.TextHeight > 0 ? d.DimensionStyle.TextHeight : 2.5;
            var line = TextLayout.Line(TextLayout.PlainMText(text), height, 1, null, 0.5, 0.5);
            _factory.CreateShape(d, _context, color, true, new TextShape(new List<TextLine> { line }, m * Translation(d.TextMiddlePoint)));
        }

        private void Path(DxfEntity e, ArgbColor color, Matrix4D m, bool fill, params List<Point3D>[] loops)
        {
            var polylines = loops.Select(loop => new Polyline4D(loop.Select(p => ToVector(m, p)))).ToList();
            if (polylines.Count > 0)
                _factory.CreatePath(e, _context, color, false, polylines, fill, true);
        }

        internal static Vector4D ToVector(Matrix4D m, Point3D p) => m.Transform(new Vector4D(p.X, p.Y, p.Z, 1));

        private static Matrix4D Translation(Point3D p) => new Matrix4D(1, 0, 0, p.X, 0, 1, 0, p.Y, 0, 0, 1, p.Z, 0, 0, 0, 1);

        private static double Dot(Vector3D a, Vector3D b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        private static bool Same(Point3D a, Point3D b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;

        private static List<Point3D> Closed(List<Point3D> points, bool closed)
        {
            if (closed && points.Count > 1)
                points.Add(points[0]);
            return points;
        }

        private static int Steps(double sweep) => Max(1, (int)Ceiling(Abs(sweep) / MaxStep));

        /// <summary>Angles in radians, counter-clockwise from start to end.</summary>
        private static List<Point3D> Arc(Point3D center, double radius, double start, double end) =>
            Ellipse(center, new Vector3D(radius, 0, 0), 1, Vector3D.ZAxis, start, end);

        private static List<Point3D> Ellipse(Point3D center, Vector3D major, double ratio, Vector3D normal, double start, double end)
        {
            normal.Normalize();
            Vector3D minor = ratio * Vector3D.CrossProduct(normal.GetLength() == 0 ? Vector3D.ZAxis : normal, major);
            double sweep = end - start;
            sweep = sweep <= 0 || sweep > 2 * PI ? sweep - 2 * PI * Floor(sweep / (2 * PI)) : sweep;
            if (sweep == 0)
                sweep = 2 * PI;
            int n = Steps(sweep);
            return Enumerable.Range(0, n + 1).Select(i => start + sweep * i / n).Select(t => center + Cos(t) * major + Sin(t) * minor).ToList();
        }

        /// <summary>Vertices carry their bulge (tan of a quarter of the arc's sweep) in Z.</summary>
        private static List<Point3D> BulgePolyline(List<Point3D> vertices, bool closed)
        {
            var points = new List<Point3D>();
            int count = vertices.Count;
            for (int i = 0; i < (closed ? count : count - 1); i++)
            {
                Point3D a = vertices[i], b = vertices[(i + 1) % count];
                points.Add(new Point3D(a.X, a.Y, 0));
                double dx = b.X - a.X, dy = b.Y - a.Y, chord = Sqrt(dx * dx + dy * dy);
                if (a.Z == 0 || chord == 0)
                    continue;
                double sweep = 4 * Atan(a.Z), h = chord / 2 / Tan(sweep / 2);
                var center = new Point3D((a.X + b.X - dy / chord * 2 * h) / 2, (a.Y + b.Y + dx / chord * 2 * h) / 2, 0);
                double radius = Sqrt((a.X - center.X) * (a.X - center.X) + (a.Y - center.Y) * (a.Y - center.Y));
                double start = Atan2(a.Y - center.Y, a.X - center.X);
                List<Point3D> arc = sweep > 0 ? Arc(center, radius, start, start + sweep) : Mirror(Arc(center, radius, -start, -start - sweep), center.Y);
                points.AddRange(arc.Skip(1).Take(arc.Count - 2));
            }
            if (count > 0)
                points.Add(new Point3D(vertices[closed ? 0 : count - 1].X, vertices[closed ? 0 : count - 1].Y, 0));
            return points;
        }

        /// <summary>Reflects the points in the horizontal line y = cy.</summary>
        private static List<Point3D> Mirror(List<Point3D> points, double cy) =>
            points.Select(p => new Point3D(p.X, 2 * cy - p.Y, p.Z)).ToList();

        private static List<Point3D> HatchLoop(DxfHatch.BoundaryPath path)
        {
            if (path.IsPolyline)
                return BulgePolyline(path.PolylineData.Vertices.Select(v => new Point3D(v.X, v.Y, v.Bulge)).ToList(), true);
            var points = new List<Point3D>();
            foreach (DxfHatch.BoundaryPath.Edge edge in path.Edges)
            {
                List<Point3D> part;
                switch (edge)
                {
                    case DxfHatch.BoundaryPath.LineEdge l:
                        part = new List<Point3D> { new Point3D(l.Start, 0), new Point3D(l.End, 0) };
                        break;
                    // A clockwise edge's angles are measured clockwise.
                    case DxfHatch.BoundaryPath.ArcEdge a:
                        part = Arc(new Point3D(a.Center, 0), a.Radius, a.StartAngle, a.EndAngle);
                        part = a.CounterClockWise ? part : Mirror(part, a.Center.Y);
                        break;
                    case DxfHatch.BoundaryPath.EllipseEdge el:
                        var major = new Vector3D(el.MajorAxisEndPoint.X, el.MajorAxisEndPoint.Y, 0);
                        part = Ellipse(new Point3D(el.Center, 0), major, el.MinorToMajorRatio, Vector3D.ZAxis, el.StartAngle, el.EndAngle);
                        break;
                    case DxfHatch.BoundaryPath.SplineEdge sp when sp.ControlPoints.Count >= 2:
                        part = Nurbs.Evaluate(sp.ControlPoints.Select(p => new Point3D(p, 0)).ToList(), sp.Weights, sp.Knots, sp.Degree);
                        break;
                    default:
                        continue;
                }
                points.AddRange(points.Count > 0 && Same(points[points.Count - 1], part[0]) ? part.Skip(1) : part);
            }
            return Closed(points, points.Count > 1 && !Same(points[0], points[points.Count - 1]));
        }
    }

    /// <summary>NURBS curves evaluated by de Boor's algorithm on homogeneous points.</summary>
    internal static class Nurbs
    {
        /// <summary>Knots that do not fit (count n + p + 1, non-decreasing) give way to a clamped uniform vector.</summary>
        internal static List<Point3D> Evaluate(IList<Point3D> control, IList<double> weights, IList<double> knots, int degree)
        {
            int n = control.Count, p = Max(1, Min(degree, n - 1));
            double[] u = knots != null && knots.Count == n + p + 1 && knots[n] > knots[p] && knots.Zip(knots.Skip(1), (a, b) => a <= b).All(x => x)
                ? knots.ToArray()
                : Enumerable.Range(0, n + p + 1).Select(i => i <= p ? 0 : i >= n ? 1 : (double)(i - p) / (n - p)).ToArray();
            bool rational = weights != null && weights.Count == n && weights.All(w => w > 0);
            int samples = Min(1000, Max(32, 8 * n * p));
            var result = new List<Point3D>(samples + 1);
            for (int s = 0; s <= samples; s++)
                result.Add(PointAt(control, rational ? weights : null, u, p, s == samples ? u[n] : u[p] + (u[n] - u[p]) * s / samples));
            return result;
        }

        /// <summary>One point at t by de Boor's algorithm; no weights means all 1, a zero total weight counts as 1.</summary>
        internal static Point3D PointAt(IList<Point3D> control, IList<double> weights, IList<double> u, int p, double t)
        {
            int n = control.Count, k = p;
            while (k < n - 1 && u[k + 1] <= t)
                k++;
            var d = new Vector4D[p + 1];
            for (int j = 0; j <= p; j++)
            {
                Point3D c = control[j + k - p];
                double w = weights != null ? weights[j + k - p] : 1;
                d[j] = new Vector4D(c.X * w, c.Y * w, c.Z * w, w);
            }
            for (int r = 1; r <= p; r++)
            {
                for (int j = p; j >= r; j--)
                {
                    double lo = u[j + k - p], hi = u[j + 1 + k - r], a = hi != lo ? (t - lo) / (hi - lo) : 0;
                    Vector4D d0 = d[j - 1], d1 = d[j];
                    d[j] = new Vector4D((1 - a) * d0.X + a * d1.X, (1 - a) * d0.Y + a * d1.Y, (1 - a) * d0.Z + a * d1.Z, (1 - a) * d0.W + a * d1.W);
                }
            }
            double wt = d[p].W == 0 ? 1 : d[p].W;
            return new Point3D(d[p].X / wt, d[p].Y / wt, d[p].Z / wt);
        }
    }
}
