// Stand-in for the host application's arc data, point lists, boxes, knot vectors and 2D math helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.MathLib.DataHolders;

namespace QUADATO.Harness.MathLib.DataHolders
{
    /// <summary>
    /// Circular arc. Start and End are fractions of a turn in [0, 1), measured counter-clockwise from +X; the
    /// arc runs counter-clockwise from Start to End, wrapping through 0 when End is below Start. Start == End
    /// is a full circle.
    /// </summary>
    public struct ArcVals
    {
        public Point3 Center { get; set; }

        public float Radius { get; set; }

        public float Start { get; set; }

        public float End { get; set; }

        public IEnumerable<NurbsCurveParameters> ToNURBSParams()
        {
            return EllipseMath.ToNurbs(Center, new Vector3(Radius, 0, 0), new Vector3(0, Radius, 0), Start, EllipseMath.Sweep(Start, End));
        }

        /// <summary>The arc under an affine map whose XY part keeps circles circular (e.g. rotation, uniform scale, mirror).</summary>
        internal ArcVals Transformed(Matrix4 m)
        {
            Vector3 u = m.TransformVector(new Vector3(1, 0, 0));
            Vector3 v = m.TransformVector(new Vector3(0, 1, 0));
            double rot = Math.Atan2(u.y, u.x) / (2 * Math.PI);
            bool mirrored = u.x * v.y - u.y * v.x < 0;
            float start = mirrored ? -End : Start;
            float end = mirrored ? -Start : End;
            return new ArcVals
            {
                Center = m.Transform(Center),
                Radius = Radius * (float)Math.Sqrt(u.x * u.x + u.y * u.y + u.z * u.z),
                Start = EllipseMath.Fraction((float)(start + rot)),
                End = EllipseMath.Fraction((float)(end + rot)),
            };
        }
    }

    /// <summary>
    /// Elliptical arc: the point at parameter t is Center + MajorAxis cos t + MinorAxis sin t, with t = 2 pi
    /// times a fraction of a turn. It runs from Start to End (fractions in [0, 1)) with growing t, wrapping
    /// through 0; Start == End is the full ellipse.
    /// </summary>
    public struct ElArcVals
    {
        public ElArcVals(Point3 center, Vector3 major, Vector3 minor, double start, double end)
        {
            Center = center;
            MajorAxis = major;
            MinorAxis = minor;
            Start = start;
            End = end;
        }

        public Point3 Center { get; }

        public Vector3 MajorAxis { get; }

        public Vector3 MinorAxis { get; }

        public double Start { get; }

        public double End { get; }

        /// <summary>True when the sweep is almost nothing (under 1e-5 of a turn) but the arc is not a full ellipse.</summary>
        public bool AngleTooSmall
        {
            get
            {
                double d = EllipseMath.Fraction(End - Start);
                return d > EllipseMath.FullEps && d < 1e-5;
            }
        }

        public Point3[] ToLine()
        {
            return new[] { EllipseMath.At(Center, MajorAxis, MinorAxis, Start), EllipseMath.At(Center, MajorAxis, MinorAxis, End) };
        }

        public IEnumerable<NurbsCurveParameters> ToNURBSParams()
        {
            return EllipseMath.ToNurbs(Center, MajorAxis, MinorAxis, Start, EllipseMath.Sweep(Start, End));
        }

        internal ElArcVals Transformed(Matrix4 m)
        {
            return new ElArcVals(m.Transform(Center), m.TransformVector(MajorAxis), m.TransformVector(MinorAxis), Start, End);
        }
    }

    internal static class EllipseMath
    {
        internal const double FullEps = 1e-9;

        internal static double Fraction(double f)
        {
            f %= 1;
            return f < 0 ? f + 1 : f;
        }

        internal static float Fraction(float f)
        {
            float r = (float)Fraction((double)f);
            return r >= 1 ? 0 : r;
        }

        /// <summary>Sweep in turns, in (0, 1]; equal start and end give a full turn.</summary>
        internal static double Sweep(double start, double end)
        {
            double d = Fraction(end - start);
            return d <= FullEps ? 1 : d;
        }

        internal static Point3 At(Point3 c, Vector3 u, Vector3 v, double turns)
        {
            double t = 2 * Math.PI * turns, cs = Math.Cos(t), sn = Math.Sin(t);
            return new Point3((float)(c.x + u.x * cs + v.x * sn), (float)(c.y + u.y * cs + v.y * sn), (float)(c.z + u.z * cs + v.z * sn));
        }

        internal static Point3[] Sample(Point3 c, Vector3 u, Vector3 v, double start, double sweep)
        {
            int segments = Math.Max(2, (int)Math.Ceiling(72 * sweep));
            return Enumerable.Range(0, segments + 1).Select(i => At(c, u, v, start + sweep * i / segments)).ToArray();
        }

        /// <summary>
        /// Exact rational quadratic NURBS: the sweep is cut into n equal pieces of at most a quarter turn; each
        /// piece has its two end points (weight 1) and the intersection of their tangents (weight cos(half piece)).
        /// </summary>
        internal static IEnumerable<NurbsCurveParameters> ToNurbs(Point3 c, Vector3 u, Vector3 v, double start, double sweep)
        {
            int n = Math.Max(1, (int)Math.Ceiling(sweep * 4 - 1e-9));
            double piece = sweep / n;
            float w = (float)Math.Cos(Math.PI * piece);
            var points = new Point3[2 * n + 1];
            var weights = new float[2 * n + 1];
            var knots = new float[2 * n + 4];
            Vector3 um = u * (1 / w), vm = v * (1 / w);
            for (int i = 0; i <= n; i++)
            {
                points[2 * i] = At(c, u, v, start + piece * i);
                weights[2 * i] = 1;
                if (i < n)
                {
                    points[2 * i + 1] = At(c, um, vm, start + piece * (i + 0.5));
                    weights[2 * i + 1] = w;
                }
            }
            for (int i = 0; i < knots.Length; i++)
            {
                knots[i] = i < 3 ? 0 : i >= knots.Length - 3 ? 1 : (float)((i - 1) / 2) / n;
            }
            yield return new NurbsCurveParameters(2, points, weights, knots);
        }
    }
}

namespace QUADATO.Harness.MathLib.Lists
{
    public class Point3List : List<Point3>
    {
        public Point3List()
        {
        }

        public Point3List(int capacity) : base(capacity)
        {
        }

        public Point3List(IEnumerable<Point3> points) : base(points)
        {
        }
    }

    public class Point3ListList : List<Point3List>
    {
    }

    public class ArcValList : List<ArcVals>
    {
    }

    public class ElArcValList : List<ElArcVals>
    {
    }
}

namespace QUADATO.Harness.MathLib.Geometries
{
    /// <summary>Axis-aligned box. Invalid is empty (min above max), so adding any box to it gives that box.</summary>
    public struct Box
    {
        public static readonly Box Invalid = new Box(
            new Point3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity),
            new Point3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity));

        public Box(Point3 min, Point3 max)
        {
            Min = min;
            Max = max;
        }

        public Point3 Min { get; private set; }

        public Point3 Max { get; private set; }

        public void Add(Box other)
        {
            Min = new Point3(Math.Min(Min.x, other.Min.x), Math.Min(Min.y, other.Min.y), Math.Min(Min.z, other.Min.z));
            Max = new Point3(Math.Max(Max.x, other.Max.x), Math.Max(Max.y, other.Max.y), Math.Max(Max.z, other.Max.z));
        }

        public override string ToString() => Min + " - " + Max;
    }
}

namespace QUADATO.Harness.MathLib.Interpolation
{
    public static class Interpolation
    {
        /// <summary>Clamped uniform knot vector in [0, 1] of length controlPointCount + degree + 1.</summary>
        public static float[] ComputeKnots(int degree, int controlPointCount)
        {
            var knots = new float[controlPointCount + degree + 1];
            int spans = Math.Max(1, controlPointCount - degree);
            for (int i = 0; i < knots.Length; i++)
            {
                knots[i] = Math.Min(1f, Math.Max(0f, (float)(i - degree) / spans));
            }
            return knots;
        }
    }
}

namespace QUADATO.Harness.MathLib.Utils
{
    public static class Math2D
    {
        /// <summary>segments + 1 points from startRad to endRad (radians, counter-clockwise when endRad is larger).</summary>
        public static IEnumerable<Point3> GenerateArcPoints(Point3 center, float radius, float startRad, float endRad, int segments)
        {
            segments = Math.Max(1, segments);
            return Enumerable.Range(0, segments + 1).Select(i =>
            {
                double a = startRad + (double)(endRad - startRad) * i / segments;
                return new Point3((float)(center.x + radius * Math.Cos(a)), (float)(center.y + radius * Math.Sin(a)), center.z);
            }).ToArray();
        }

        public static IEnumerable<Point3> GenerateArcPoints(ArcVals arc)
        {
            return EllipseMath.Sample(arc.Center, new Vector3(arc.Radius, 0, 0), new Vector3(0, arc.Radius, 0), arc.Start, EllipseMath.Sweep(arc.Start, arc.End));
        }

        public static IEnumerable<Point3> GenerateEllipticalArcPoints(ElArcVals arc)
        {
            return EllipseMath.Sample(arc.Center, arc.MajorAxis, arc.MinorAxis, arc.Start, EllipseMath.Sweep(arc.Start, arc.End));
        }
    }

    public static class AngleUtils
    {
        /// <summary>Wraps an angle in radians into [0, 2 pi).</summary>
        public static double AngleWrapTo2Pi(double angle)
        {
            double r = angle % (2 * Math.PI);
            if (r < 0)
            {
                r += 2 * Math.PI;
            }
            return r >= 2 * Math.PI ? 0 : r;
        }
    }

    public static class MathUtils
    {
        /// <summary>Count values evenly spaced from first to last; (1, 1, n) gives n ones.</summary>
        public static float[] GenerateSequence(float first, float last, int count)
        {
            return Enumerable.Range(0, Math.Max(0, count)).Select(i => count == 1 ? first : first + (last - first) * i / (count - 1)).ToArray();
        }

        public static bool IsCloseToZero(this double v, double eps = 1e-10)
        {
            return Math.Abs(v) <= eps;
        }

        public static bool IsCloseToZero(this float v, float eps = 1e-6f)
        {
            return Math.Abs(v) <= eps;
        }

        /// <summary>Same point within 1e-5 per coordinate (10 micrometres in metres).</summary>
        public static bool PointEqual(this Point3 a, Point3 b)
        {
            return Math.Abs(a.x - b.x) <= 1e-5f && Math.Abs(a.y - b.y) <= 1e-5f && Math.Abs(a.z - b.z) <= 1e-5f;
        }

        /// <summary>Unit vector in the same direction; the zero vector stays zero.</summary>
        public static Vector3 ToNormalized(this Vector3 v)
        {
            double len = Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
            return len == 0 ? v : v * (float)(1 / len);
        }
    }
}

namespace QUADATO.Harness.MathLib.Extensions
{
    public static class NumericExtensions
    {
        public static bool EqualsWithEps(this float a, float b, float eps = 1e-6f)
        {
            return a == b || Math.Abs(a - b) <= eps;
        }

        public static bool EqualsWithEps(this double a, double b, double eps = 1e-6)
        {
            return a == b || Math.Abs(a - b) <= eps;
        }

        public static bool EqualsWithEps(this Point3 a, Point3 b, float eps = 1e-6f)
        {
            return a.x.EqualsWithEps(b.x, eps) && a.y.EqualsWithEps(b.y, eps) && a.z.EqualsWithEps(b.z, eps);
        }

        /// <summary>Neither NaN nor infinite.</summary>
        public static bool IsValid(this float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>Equal within relEps times the larger magnitude.</summary>
        public static bool EqualsRelative(this double a, double b, double relEps)
        {
            return a == b || Math.Abs(a - b) <= relEps * Math.Max(Math.Abs(a), Math.Abs(b));
        }

        public static Vector3 ToVector3(this Point3 p)
        {
            return (Vector3)p;
        }
    }
}
