// Stand-in for the CAD library's geometry types (WW.Math): plain double-precision points and
// vectors, written from the plug-in's calls alone.
using System;

namespace WW.Math
{
    public struct Point2D
    {
        public double X;
        public double Y;

        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public override string ToString() => FormattableString.Invariant($"({X}, {Y})");
    }

    public struct Vector2D
    {
        public double X;
        public double Y;

        public Vector2D(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public struct Point3D
    {
        public static readonly Point3D Zero = new Point3D(0, 0, 0);

        public double X;
        public double Y;
        public double Z;

        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Point3D(Point2D xy, double z) : this(xy.X, xy.Y, z)
        {
        }

        public static Vector3D operator -(Point3D a, Point3D b) => new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static Point3D operator +(Point3D p, Vector3D v) => new Point3D(p.X + v.X, p.Y + v.Y, p.Z + v.Z);

        /// <summary>Takes X, Y and Z as they are; W is not divided out.</summary>
        public static explicit operator Point3D(Vector4D v) => new Point3D(v.X, v.Y, v.Z);

        public static explicit operator Point3D(Vector3D v) => new Point3D(v.X, v.Y, v.Z);

        public override string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z})");
    }

    public struct Vector3D
    {
        public static readonly Vector3D ZAxis = new Vector3D(0, 0, 1);

        public double X;
        public double Y;
        public double Z;

        public Vector3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vector3D(Point3D p) : this(p.X, p.Y, p.Z)
        {
        }

        public Vector3D(Vector3D v) : this(v.X, v.Y, v.Z)
        {
        }

        public double GetLength() => System.Math.Sqrt(X * X + Y * Y + Z * Z);

        public void Normalize()
        {
            double l = GetLength();
            if (l > 0)
            {
                X /= l;
                Y /= l;
                Z /= l;
            }
        }

        public static Vector3D Subtract(Vector3D a, Vector3D b) => new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static Vector3D CrossProduct(Vector3D a, Vector3D b) =>
            new Vector3D(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3D operator *(double s, Vector3D v) => new Vector3D(s * v.X, s * v.Y, s * v.Z);

        public static Vector3D operator +(Vector3D a, Vector3D b) => new Vector3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }

    public struct Vector4D
    {
        public double X;
        public double Y;
        public double Z;
        public double W;

        public Vector4D(double x, double y, double z, double w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }
    }
}
