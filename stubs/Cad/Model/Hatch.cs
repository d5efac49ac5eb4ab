// Stand-in for the CAD library's hatch entity (WW.Cad.Model.Entities): boundary paths made of a
// polyline or of edges, and the pattern definition lines. Angles are in radians.
using System.Collections.Generic;
using WW.Math;

namespace WW.Cad.Model.Entities
{
    /// <summary>DXF group 76 values.</summary>
    public enum HatchPatternType
    {
        UserDefined = 0, Predefined = 1, Custom = 2
    }

    public class DxfHatch : DxfEntity
    {
        public override string EntityType => "HATCH";

        /// <summary>The pattern name; "SOLID" for a solid fill.</summary>
        public string Name { get; set; } = "SOLID";
        public HatchPatternType HatchPatternType { get; set; } = HatchPatternType.Predefined;

        /// <summary>Null when the file gives no pattern lines.</summary>
        public DxfPattern Pattern { get; set; }
        public List<BoundaryPath> BoundaryPaths { get; } = new List<BoundaryPath>();

        public class BoundaryPath
        {
            /// <summary>DXF group 92 bits: 1 external, 2 polyline, 4 derived, 8 text box, 16 outermost.</summary>
            public int Flags { get; set; } = 1;
            public bool IsPolyline => (Flags & 2) != 0;

            /// <summary>An external or outermost path.</summary>
            public bool IsOutermost => (Flags & 17) != 0;

            /// <summary>Set when IsPolyline.</summary>
            public Polyline PolylineData { get; set; }
            public List<Edge> Edges { get; } = new List<Edge>();

            public class Polyline
            {
                public bool Closed { get; set; } = true;
                public List<Vertex> Vertices { get; } = new List<Vertex>();

                public class Vertex
                {
                    public double X { get; set; }
                    public double Y { get; set; }
                    public double Bulge { get; set; }
                }
            }

            public abstract class Edge
            {
            }

            public class LineEdge : Edge
            {
                public Point2D Start { get; set; }
                public Point2D End { get; set; }
            }

            /// <summary>Angles in radians; a clockwise arc keeps the file's mirrored angles.</summary>
            public class ArcEdge : Edge
            {
                public Point2D Center { get; set; }
                public double Radius { get; set; }
                public double StartAngle { get; set; }
                public double EndAngle { get; set; }
                public bool CounterClockWise { get; set; } = true;
            }

            public class EllipseEdge : Edge
            {
                public Point2D Center { get; set; }

                /// <summary>Relative to the centre.</summary>
                public Vector2D MajorAxisEndPoint { get; set; }
                public double MinorToMajorRatio { get; set; } = 1;
                public double StartAngle { get; set; }
                public double EndAngle { get; set; }
                public bool CounterClockWise { get; set; } = true;
            }

            public class SplineEdge : Edge
            {
                public int Degree { get; set; } = 3;
                public bool Rational { get; set; }
                public bool Periodic { get; set; }
                public List<double> Knots { get; } = new List<double>();
                public List<Point2D> ControlPoints { get; } = new List<Point2D>();

                /// <summary>Empty unless Rational.</summary>
                public List<double> Weights { get; } = new List<double>();
            }
        }
    }

    public class DxfPattern
    {
        public List<Line> Lines { get; } = new List<Line>();

        public class Line
        {
            public double Angle { get; set; }
            public Point2D BasePoint { get; set; }
            public Vector2D Offset { get; set; }

            /// <summary>Positive dashes, negative gaps, zero dots.</summary>
            public List<double> DashLengths { get; } = new List<double>();
        }
    }
}
