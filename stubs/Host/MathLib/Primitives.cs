// Stand-in for the host application's float geometry: points, vectors, 4x4 matrices and NURBS data.
using System;
using System.Globalization;

namespace QUADATO.Harness.MathLib
{
    public struct Point2
    {
        public float x;
        public float y;

        public Point2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Point3 : IEquatable<Point3>
    {
        public static readonly Point3 Zero = new Point3(0, 0, 0);

        public float x;
        public float y;
        public float z;

        public Point3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public bool Equals(Point3 other) => x == other.x && y == other.y && z == other.z;

        public override bool Equals(object obj) => obj is Point3 p && Equals(p);

        public override int GetHashCode() => (x.GetHashCode() * 397 ^ y.GetHashCode()) * 397 ^ z.GetHashCode();

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.######}, {1:0.######}, {2:0.######})", x, y, z);
        }

        public static explicit operator Point3(Vector3 v) => new Point3(v.x, v.y, v.z);

        public static explicit operator Vector3(Point3 p) => new Vector3(p.x, p.y, p.z);
    }

    public struct Vector3
    {
        public static readonly Vector3 UnitZ = new Vector3(0, 0, 1);

        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator *(Vector3 v, float s) => new Vector3(v.x * s, v.y * s, v.z * s);

        public static Vector3 operator *(float s, Vector3 v) => v * s;

        public static Vector3 operator -(Vector3 v) => new Vector3(-v.x, -v.y, -v.z);
    }

    /// <summary>
    /// Column-vector convention: (A * B).Transform(p) == A.Transform(B.Transform(p)); the translation is
    /// in m03, m13, m23.
    /// </summary>
    public struct Matrix4
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        public Matrix4(float m00, float m01, float m02, float m03,
                       float m10, float m11, float m12, float m13,
                       float m20, float m21, float m22, float m23,
                       float m30, float m31, float m32, float m33)
        {
            this.m00 = m00; this.m01 = m01; this.m02 = m02; this.m03 = m03;
            this.m10 = m10; this.m11 = m11; this.m12 = m12; this.m13 = m13;
            this.m20 = m20; this.m21 = m21; this.m22 = m22; this.m23 = m23;
            this.m30 = m30; this.m31 = m31; this.m32 = m32; this.m33 = m33;
        }

        public static Matrix4 FromTranslation(Vector3 t)
        {
            return new Matrix4(1, 0, 0, t.x, 0, 1, 0, t.y, 0, 0, 1, t.z, 0, 0, 0, 1);
        }

        /// <summary>Rotates about X first, then Y, then Z (angles in radians).</summary>
        public static Matrix4 FromRotation(Vector3 eulerAngles)
        {
            return FromRotation(eulerAngles.z, Vector3.UnitZ)
                * FromRotation(eulerAngles.y, new Vector3(0, 1, 0))
                * FromRotation(eulerAngles.x, new Vector3(1, 0, 0));
        }

        /// <summary>Right-handed rotation by angle (radians) about a unit axis.</summary>
        public static Matrix4 FromRotation(float angle, Vector3 axis)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double x = axis.x, y = axis.y, z = axis.z;
            return new Matrix4(
                (float)(t * x * x + c), (float)(t * x * y - s * z), (float)(t * x * z + s * y), 0,
                (float)(t * x * y + s * z), (float)(t * y * y + c), (float)(t * y * z - s * x), 0,
                (float)(t * x * z - s * y), (float)(t * y * z + s * x), (float)(t * z * z + c), 0,
                0, 0, 0, 1);
        }

        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            float[] x = a.ToArray(), y = b.ToArray(), r = new float[16];
            for (int i = 0; i < 16; i++)
            {
                int row = i / 4 * 4, col = i % 4;
                r[i] = x[row] * y[col] + x[row + 1] * y[4 + col] + x[row + 2] * y[8 + col] + x[row + 3] * y[12 + col];
            }
            return new Matrix4(r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7], r[8], r[9], r[10], r[11], r[12], r[13], r[14], r[15]);
        }

        public Point3 Transform(Point3 p)
        {
            float w = m30 * p.x + m31 * p.y + m32 * p.z + m33;
            if (w == 0)
            {
                w = 1;
            }
            return new Point3((m00 * p.x + m01 * p.y + m02 * p.z + m03) / w,
                              (m10 * p.x + m11 * p.y + m12 * p.z + m13) / w,
                              (m20 * p.x + m21 * p.y + m22 * p.z + m23) / w);
        }

        internal Vector3 TransformVector(Vector3 v)
        {
            return new Vector3(m00 * v.x + m01 * v.y + m02 * v.z,
                               m10 * v.x + m11 * v.y + m12 * v.z,
                               m20 * v.x + m21 * v.y + m22 * v.z);
        }

        private float[] ToArray()
        {
            return new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
        }
    }

    public static class ParallelProjection
    {
        /// <summary>Orthographic projection onto the XY plane: z becomes 0.</summary>
        public static Matrix4 ComputeParallelProjector()
        {
            return new Matrix4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1);
        }
    }

    /// <summary>One NURBS curve: degree, control points, weights and a knot vector of length n + degree + 1.</summary>
    public class NurbsCurveParameters
    {
        internal NurbsCurveParameters(int degree, Point3[] controlPoints, float[] weights, float[] knots)
        {
            Degree = degree;
            ControlPoints = controlPoints;
            Weights = weights;
            Knots = knots;
        }

        internal int Degree { get; }

        internal Point3[] ControlPoints { get; }

        internal float[] Weights { get; }

        internal float[] Knots { get; }
    }
}
