// Stand-in for the CAD library's drawing entities (WW.Cad.Model.Entities): plain data classes
// with the entity colour and each entity's own transform. Angles are in radians.
using System;
using System.Collections.Generic;
using WW.Cad.Model.Tables;
using WW.Drawing;
using WW.Math;

namespace WW.Cad.Model.Entities
{
    /// <summary>An ACI index, an RGB colour, ByLayer, ByBlock or None. The default value is ByLayer.</summary>
    public struct EntityColor : IEquatable<EntityColor>
    {
        private readonly ColorType _type;
        private readonly int _value;

        private EntityColor(ColorType type, int value)
        {
            _type = type;
            _value = value;
        }

        public static EntityColor ByLayer => new EntityColor(ColorType.ByLayer, 0);
        public static EntityColor ByBlock => new EntityColor(ColorType.ByBlock, 0);
        public static EntityColor None => new EntityColor(ColorType.None, 0);

        /// <summary>The ACI index; 256 for ByLayer, 0 for ByBlock, 257 for None, -1 for RGB colours.</summary>
        public short ColorIndex
        {
            get
            {
                switch (_type)
                {
                    case ColorType.ByColorIndex: return (short)_value;
                    case ColorType.ByLayer: return 256;
                    case ColorType.ByBlock: return 0;
                    case ColorType.None: return 257;
                    default: return -1;
                }
            }
        }

        public static EntityColor CreateFromRgb(byte r, byte g, byte b) => new EntityColor(ColorType.ByColor, (r << 16) | (g << 8) | b);

        /// <summary>With ByColor the value is 0xRRGGBB, with ByColorIndex an ACI index (1..255); the
        /// other types ignore it.</summary>
        public static EntityColor CreateFromRgb(ColorType type, int value)
        {
            if (type == ColorType.ByColorIndex && (value < 1 || value > 255))
                throw new ArgumentOutOfRangeException(nameof(value), "A colour index lies in 1..255.");
            return new EntityColor(type, type == ColorType.ByColor ? value & 0xFFFFFF : type == ColorType.ByColorIndex ? value : 0);
        }

        /// <summary>An RGB colour is itself; an index is looked up; the others have no colour of
        /// their own and give the colour of index 7.</summary>
        public ArgbColor ToArgbColor(DxfIndexedColorSet colors)
        {
            if (_type == ColorType.ByColor)
                return new ArgbColor(unchecked((int)0xFF000000) | _value);
            return colors[_type == ColorType.ByColorIndex ? _value : 7];
        }

        public ArgbColor ToArgbColor() => ToArgbColor(DxfIndexedColorSet.AcadBlackBackgroundIndexedColors);
        public bool Equals(EntityColor other) => _type == other._type && _value == other._value;
        public override bool Equals(object obj) => obj is EntityColor c && Equals(c);
        public override int GetHashCode() => ((int)_type << 24) ^ _value;
        public static bool operator ==(EntityColor a, EntityColor b) => a.Equals(b);
        public static bool operator !=(EntityColor a, EntityColor b) => !a.Equals(b);
    }

    public abstract class DxfEntity
    {
        /// <summary>The DXF entity name, e.g. "LINE".</summary>
        public abstract string EntityType { get; }

        /// <summary>The entity's own transform, applied before its coordinates are placed.</summary>
        public virtual Matrix4D Transform => Matrix4D.Identity;
        public EntityColor Color { get; set; } = EntityColor.ByLayer;
        public DxfLayer Layer { get; set; }
        public DxfLineType LineType { get; set; }

        /// <summary>Hundredths of a millimetre; -1 ByLayer, -2 ByBlock, -3 default.</summary>
        public short LineWeight { get; set; } = -1;
        public bool Visible { get; set; } = true;
        public Transparency Transparency { get; set; }

        internal static Matrix4D Translation(Point3D p) => new Matrix4D(1, 0, 0, p.X, 0, 1, 0, p.Y, 0, 0, 1, p.Z, 0, 0, 0, 1);
    }

    /// <summary>The BLOCK entity that opens a block definition: its layer, colour, line type and weight.</summary>
    public class DxfBlockBegin : DxfEntity
    {
        public override string EntityType => "BLOCK";
    }

    public class DxfLine : DxfEntity
    {
        public DxfLine()
        {
        }

        public DxfLine(Point3D start, Point3D end)
        {
            Start = start;
            End = end;
        }

        public override string EntityType => "LINE";
        public Point3D Start { get; set; }
        public Point3D End { get; set; }
    }

    public class DxfCircle : DxfEntity
    {
        public DxfCircle()
        {
        }

        public DxfCircle(Point3D center, double radius)
        {
            Center = center;
            Radius = radius;
        }

        public override string EntityType => "CIRCLE";
        public Point3D Center { get; set; }
        public double Radius { get; set; }
        public Vector3D ZAxis { get; set; } = Vector3D.ZAxis;
    }

    public class DxfArc : DxfEntity
    {
        public override string EntityType => "ARC";
        public Point3D Center { get; set; }
        public double Radius { get; set; }
        public Vector3D ZAxis { get; set; } = Vector3D.ZAxis;
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
    }

    public class DxfEllipse : DxfEntity
    {
        public override string EntityType => "ELLIPSE";
        public Point3D Center { get; set; }

        /// <summary>Relative to the centre.</summary>
        public Vector3D MajorAxisEndPoint { get; set; }
        public double MinorToMajorRatio { get; set; } = 1;
        public double StartParameter { get; set; }
        public double EndParameter { get; set; } = 2 * System.Math.PI;
        public Vector3D ZAxis { get; set; } = Vector3D.ZAxis;
    }

    public interface IVertex2D
    {
        Point2D Position { get; }
    }

    public class DxfLwPolyline : DxfEntity
    {
        public override string EntityType => "LWPOLYLINE";
        public List<Vertex> Vertices { get; } = new List<Vertex>();
        public bool Closed { get; set; }
        public double ConstantWidth { get; set; }

        public class Vertex : IVertex2D
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double Bulge { get; set; }
            public Point2D Position => new Point2D(X, Y);
        }
    }

    public abstract class DxfVertex
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class DxfVertex2D : DxfVertex, IVertex2D
    {
        public double Bulge { get; set; }
        public Point2D Position => new Point2D(X, Y);
    }

    public class DxfVertex3D : DxfVertex
    {
        public double Z { get; set; }
    }

    public class DxfPolyline2D : DxfEntity
    {
        public override string EntityType => "POLYLINE";
        public List<DxfVertex2D> Vertices { get; } = new List<DxfVertex2D>();
        public bool Closed { get; set; }
    }

    public class DxfPolyline3D : DxfEntity
    {
        public override string EntityType => "POLYLINE";
        public List<DxfVertex3D> Vertices { get; } = new List<DxfVertex3D>();
        public bool Closed { get; set; }
    }

    [Flags]
    public enum SplineFlags
    {
        Closed = 1,
        Periodic = 2,
        Rational = 4,
        Planar = 8,
        Linear = 16
    }

    public class DxfSpline : DxfEntity
    {
        public override string EntityType => "SPLINE";
        public int Degree { get; set; } = 3;
        public SplineFlags Flags { get; set; }

        public bool Closed
        {
            get => (Flags & SplineFlags.Closed) != 0;
            set => Flags = value ? Flags | SplineFlags.Closed : Flags & ~SplineFlags.Closed;
        }

        public List<Point3D> ControlPoints { get; } = new List<Point3D>();
        public List<double> Weights { get; } = new List<double>();
        public List<double> Knots { get; } = new List<double>();
        public List<Point3D> FitPoints { get; } = new List<Point3D>();
        public bool KnotsValid => Knots.Count > 0 && Knots.Count == ControlPoints.Count + Degree + 1;
    }

    /// <summary>DXF group 72 values.</summary>
    public enum TextHorizontalAlignment
    {
        Left = 0, Center = 1, Right = 2, Aligned = 3, Middle = 4, Fit = 5
    }

    /// <summary>DXF group 73 values.</summary>
    public enum TextVerticalAlignment
    {
        Baseline = 0, Bottom = 1, Middle = 2, Top = 3
    }

    public partial class DxfText : DxfEntity
    {
        public DxfText()
        {
        }

        /// <summary>Both alignment points start at the position.</summary>
        public DxfText(string text, Point3D position)
        {
            Text = text;
            AlignmentPoint1 = AlignmentPoint2 = position;
        }

        public override string EntityType => "TEXT";

        /// <summary>A translation to the first alignment point for Left/Baseline text, else to the second.</summary>
        public override Matrix4D Transform =>
            Translation(HorizontalAlignment == TextHorizontalAlignment.Left && VerticalAlignment == TextVerticalAlignment.Baseline
                ? AlignmentPoint1 : AlignmentPoint2);

        public string Text { get; set; } = "";
        public DxfTextStyle Style { get; set; } = new DxfTextStyle();
        public double Height { get; set; } = 1;
        public double WidthFactor { get; set; } = 1;
        public double Rotation { get; set; }
        public TextHorizontalAlignment HorizontalAlignment { get; set; }
        public TextVerticalAlignment VerticalAlignment { get; set; }

        /// <summary>Group 10.</summary>
        public Point3D AlignmentPoint1 { get; set; }

        /// <summary>Group 11.</summary>
        public Point3D AlignmentPoint2 { get; set; }
    }

    /// <summary>DXF group 71 values of MTEXT.</summary>
    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight
    }

    public class DxfMText : DxfEntity
    {
        public override string EntityType => "MTEXT";
        public override Matrix4D Transform => Translation(InsertionPoint);

        /// <summary>With its inline format codes (\P, {\C1;...}).</summary>
        public string Text { get; set; } = "";
        public DxfTextStyle Style { get; set; } = new DxfTextStyle();
        public double Height { get; set; } = 1;
        public double LineSpacingFactor { get; set; } = 1;
        public AttachmentPoint AttachmentPoint { get; set; } = AttachmentPoint.TopLeft;
        public Point3D InsertionPoint { get; set; }
        public Vector3D XAxis { get; set; } = new Vector3D(1, 0, 0);
    }

    public class DxfPoint : DxfEntity
    {
        public override string EntityType => "POINT";
        public Point3D Position { get; set; }
        public double Thickness { get; set; }
    }

    public class Dxf3DFace : DxfEntity
    {
        public override string EntityType => "3DFACE";

        /// <summary>The corners (four in a file; the fourth repeats the third for a triangle).</summary>
        public List<Point3D> Points { get; } = new List<Point3D>();
    }

    public class DxfLeader : DxfEntity
    {
        public override string EntityType => "LEADER";
        public List<Point3D> Vertices { get; } = new List<Point3D>();
        public bool ArrowHeadEnabled { get; set; } = true;
        public DxfEntity AssociatedAnnotation { get; set; }
    }

    public class DxfDimension : DxfEntity
    {
        public override string EntityType => "DIMENSION";

        /// <summary>Empty means the measurement; "<>" stands for it inside a text.</summary>
        public string Text { get; set; } = "";
        public DxfDimensionStyle DimensionStyle { get; set; }

        /// <summary>Group 10.</summary>
        public Point3D DefinitionPoint { get; set; }
        public Point3D TextMiddlePoint { get; set; }

        /// <summary>0 when unknown.</summary>
        public double Measurement { get; set; }

        public class Aligned : DxfDimension
        {
            public Point3D ExtensionLine1StartPoint { get; set; }
            public Point3D ExtensionLine2StartPoint { get; set; }
        }

        /// <summary>A rotated (horizontal, vertical or any angle) linear dimension.</summary>
        public class Linear : Aligned
        {
            public double Rotation { get; set; }
        }
    }

    public abstract class DxfInsertBase : DxfEntity
    {
        public DxfBlock Block { get; set; }
        public Point3D InsertionPoint { get; set; }
    }

    public class DxfInsert : DxfInsertBase
    {
        public override string EntityType => "INSERT";
        public Vector3D ScaleFactor { get; set; } = new Vector3D(1, 1, 1);
        public double Rotation { get; set; }

        /// <summary>T(insertion) * Rz(rotation) * S(scale).</summary>
        public Matrix4D BasicBlockInsertionTransformation
        {
            get
            {
                double c = System.Math.Cos(Rotation), s = System.Math.Sin(Rotation);
                Vector3D k = ScaleFactor;
                Point3D p = InsertionPoint;
                return new Matrix4D(c * k.X, -s * k.Y, 0, p.X, s * k.X, c * k.Y, 0, p.Y, 0, 0, k.Z, p.Z, 0, 0, 0, 1);
            }
        }
    }

    public class DxfTable : DxfInsertBase
    {
        public override string EntityType => "ACAD_TABLE";
    }
}
