// Stand-in for the CAD library's general helpers (WW.Cad.Base): the view transform that fits one box
// into another.
using WW.Math;

namespace WW.Cad.Base
{
    public static class DxfUtil
    {
        /// <summary>
        /// A uniform scale (the smaller of the X and Y ratios, each axis keeping the sign of its own
        /// ratio so that swapped corners flip that axis) that maps fromRef onto toRef.
        /// </summary>
        public static Matrix4D GetScaleTransform(Point3D from1, Point3D from2, Point3D fromRef, Point3D to1, Point3D to2, Point3D toRef)
        {
            double fx = from2.X - from1.X, fy = from2.Y - from1.Y;
            double tx = to2.X - to1.X, ty = to2.Y - to1.Y;
            double s = double.PositiveInfinity;
            if (fx != 0)
                s = System.Math.Min(s, System.Math.Abs(tx / fx));
            if (fy != 0)
                s = System.Math.Min(s, System.Math.Abs(ty / fy));
            if (double.IsInfinity(s))
                s = 1;
            double sx = fx != 0 && tx / fx < 0 ? -s : s;
            double sy = fy != 0 && ty / fy < 0 ? -s : s;
            return new Matrix4D(sx, 0, 0, toRef.X - sx * fromRef.X,
                                0, sy, 0, toRef.Y - sy * fromRef.Y,
                                0, 0, s, toRef.Z - s * fromRef.Z,
                                0, 0, 0, 1);
        }
    }
}
