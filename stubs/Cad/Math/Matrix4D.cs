// Stand-in for the CAD library's 4x4 matrix (WW.Math): column vectors, so that
// (A * B).Transform(p) == A.Transform(B.Transform(p)) and the translation stands in M03, M13, M23.
namespace WW.Math
{
    public struct Matrix4D
    {
        public static readonly Matrix4D Identity = new Matrix4D(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

        public double M00, M01, M02, M03;
        public double M10, M11, M12, M13;
        public double M20, M21, M22, M23;
        public double M30, M31, M32, M33;

        /// <summary>The sixteen elements row by row.</summary>
        public Matrix4D(double m00, double m01, double m02, double m03,
                        double m10, double m11, double m12, double m13,
                        double m20, double m21, double m22, double m23,
                        double m30, double m31, double m32, double m33)
        {
            M00 = m00; M01 = m01; M02 = m02; M03 = m03;
            M10 = m10; M11 = m11; M12 = m12; M13 = m13;
            M20 = m20; M21 = m21; M22 = m22; M23 = m23;
            M30 = m30; M31 = m31; M32 = m32; M33 = m33;
        }

        /// <summary>The four columns; the last one is the translation.</summary>
        public Matrix4D(Vector4D c0, Vector4D c1, Vector4D c2, Vector4D c3)
            : this(c0.X, c1.X, c2.X, c3.X,
                   c0.Y, c1.Y, c2.Y, c3.Y,
                   c0.Z, c1.Z, c2.Z, c3.Z,
                   c0.W, c1.W, c2.W, c3.W)
        {
        }

        private double this[int r, int c]
        {
            get
            {
                switch (r * 4 + c)
                {
                    case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03;
                    case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13;
                    case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23;
                    case 12: return M30; case 13: return M31; case 14: return M32; default: return M33;
                }
            }
        }

        private static Matrix4D FromArray(double[] a) =>
            new Matrix4D(a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], a[9], a[10], a[11], a[12], a[13], a[14], a[15]);

        public static Matrix4D Multiply(Matrix4D a, Matrix4D b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += a[i, k] * b[k, j];
            return FromArray(r);
        }

        public static Matrix4D operator *(Matrix4D a, Matrix4D b) => Multiply(a, b);

        /// <summary>Gauss-Jordan elimination with partial pivoting; a singular matrix throws.</summary>
        public Matrix4D GetInverse()
        {
            var m = new double[4, 8];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                    m[i, j] = this[i, j];
                m[i, 4 + i] = 1;
            }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++)
                    if (System.Math.Abs(m[r, c]) > System.Math.Abs(m[p, c]))
                        p = r;
                if (m[p, c] == 0)
                    throw new System.InvalidOperationException("Matrix is singular.");
                for (int j = 0; j < 8; j++)
                {
                    double t = m[c, j]; m[c, j] = m[p, j]; m[p, j] = t;
                }
                double d = m[c, c];
                for (int j = 0; j < 8; j++)
                    m[c, j] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c || m[r, c] == 0)
                        continue;
                    double f = m[r, c];
                    for (int j = 0; j < 8; j++)
                        m[r, j] -= f * m[c, j];
                }
            }
            var res = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    res[i * 4 + j] = m[i, 4 + j];
            return FromArray(res);
        }

        public Point3D Transform(Point3D p)
        {
            double x = M00 * p.X + M01 * p.Y + M02 * p.Z + M03;
            double y = M10 * p.X + M11 * p.Y + M12 * p.Z + M13;
            double z = M20 * p.X + M21 * p.Y + M22 * p.Z + M23;
            double w = M30 * p.X + M31 * p.Y + M32 * p.Z + M33;
            return w == 1 || w == 0 ? new Point3D(x, y, z) : new Point3D(x / w, y / w, z / w);
        }

        public Point2D Transform(Point2D p)
        {
            Point3D r = Transform(new Point3D(p.X, p.Y, 0));
            return new Point2D(r.X, r.Y);
        }

        /// <summary>Directions ignore the translation.</summary>
        public Vector3D Transform(Vector3D v) =>
            new Vector3D(M00 * v.X + M01 * v.Y + M02 * v.Z,
                         M10 * v.X + M11 * v.Y + M12 * v.Z,
                         M20 * v.X + M21 * v.Y + M22 * v.Z);

        public Vector4D Transform(Vector4D v) =>
            new Vector4D(M00 * v.X + M01 * v.Y + M02 * v.Z + M03 * v.W,
                         M10 * v.X + M11 * v.Y + M12 * v.Z + M13 * v.W,
                         M20 * v.X + M21 * v.Y + M22 * v.Z + M23 * v.W,
                         M30 * v.X + M31 * v.Y + M32 * v.Z + M33 * v.W);
    }
}
