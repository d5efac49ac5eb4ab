// Stand-in for the CAD library's axis-aligned bounds (WW.Math) and its 4D polylines
// (WW.Math.Geometry).
using System.Collections.Generic;

namespace WW.Math
{
    public class Bounds3D
    {
        /// <summary>False until the first point is added; empty bounds have zero size at the origin.</summary>
        public bool Initialized { get; private set; }

        public Point3D Corner1 { get; set; }

        public Point3D Corner2 { get; set; }

        public Point3D Min => new Point3D(System.Math.Min(Corner1.X, Corner2.X), System.Math.Min(Corner1.Y, Corner2.Y), System.Math.Min(Corner1.Z, Corner2.Z));

        public Point3D Max => new Point3D(System.Math.Max(Corner1.X, Corner2.X), System.Math.Max(Corner1.Y, Corner2.Y), System.Math.Max(Corner1.Z, Corner2.Z));

        public Point3D Center => new Point3D((Corner1.X + Corner2.X) / 2, (Corner1.Y + Corner2.Y) / 2, (Corner1.Z + Corner2.Z) / 2);

        public Vector3D Delta => Max - Min;

        public void Update(Point3D p)
        {
            if (!Initialized)
            {
                Corner1 = Corner2 = p;
                Initialized = true;
                return;
            }
            Point3D min = Min, max = Max;
            Corner1 = new Point3D(System.Math.Min(min.X, p.X), System.Math.Min(min.Y, p.Y), System.Math.Min(min.Z, p.Z));
            Corner2 = new Point3D(System.Math.Max(max.X, p.X), System.Math.Max(max.Y, p.Y), System.Math.Max(max.Z, p.Z));
        }
    }
}

namespace WW.Math.Geometry
{
    public class Polyline4D : List<Vector4D>
    {
        public Polyline4D()
        {
        }

        public Polyline4D(IEnumerable<Vector4D> points) : base(points)
        {
        }

        public bool Closed { get; set; }
    }

    public interface IShape4D
    {
        IList<Polyline4D> ToPolylines4D();
    }
}
