// Stand-in for the CAD library's bounds calculation (WW.Cad.Drawing), with the recording of drawn
// primitives that the bounds and the exporters use.
using System.Collections.Generic;
using System.Linq;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Drawing;
using WW.Math;
using WW.Math.Geometry;

namespace WW.Cad.Drawing
{
    public class BoundsCalculator
    {
        public Bounds3D Bounds { get; private set; } = new Bounds3D();

        /// <summary>The bounds of everything the model draws (texts by their boxes); empty for an empty model.</summary>
        public void GetBounds(DxfModel model)
        {
            Bounds = new Bounds3D();
            foreach (DrawnItem item in DrawingRecorder.Record(model, GraphicsConfig.BlackBackgroundCorrectForBackColor, Matrix4D.Identity))
                foreach (Vector4D v in item.Polylines.SelectMany(p => p))
                    Bounds.Update(DrawnItem.ToPoint(v));
        }
    }

    /// <summary>One drawn primitive in output coordinates.</summary>
    internal sealed class DrawnItem
    {
        internal ArgbColor Color;
        internal List<Polyline4D> Polylines;
        internal bool Fill, Dot;
        /// <summary>Millimetres; 0 draws the thinnest line.</summary>
        internal double LineWeight;
        /// <summary>Set for texts; Polylines then hold their outline boxes.</summary>
        internal TextShape Text;

        internal static Point3D ToPoint(Vector4D v) =>
            v.W == 0 || v.W == 1 ? new Point3D(v.X, v.Y, v.Z) : new Point3D(v.X / v.W, v.Y / v.W, v.Z / v.W);

        /// <summary>A text line's baseline start in output coordinates, its direction (radians) and its em height.</summary>
        internal static void PlaceText(TextShape shape, TextLine line, out Point3D origin, out double angle, out double size)
        {
            origin = ToPoint(ModelPainter.ToVector(shape.Transform, line.Origin));
            Point3D end = ToPoint(ModelPainter.ToVector(shape.Transform, line.Origin + line.Along));
            angle = System.Math.Atan2(end.Y - origin.Y, end.X - origin.X);
            size = (ToPoint(ModelPainter.ToVector(shape.Transform, line.Origin + line.Up)) - origin).GetLength();
        }
    }

    /// <summary>Collects what a model draws, in drawing order.</summary>
    internal sealed class DrawingRecorder : BaseWireframeGraphicsFactory
    {
        private readonly List<DrawnItem> _items = new List<DrawnItem>();

        internal static List<DrawnItem> Record(DxfModel model, GraphicsConfig config, Matrix4D transform)
        {
            var recorder = new DrawingRecorder();
            model.Draw(new DrawContext.Wireframe.ModelSpace(model, config, transform), recorder);
            return recorder._items;
        }

        /// <summary>Line weights ByLayer take the layer's; ByBlock and default ones are 0.25 mm.</summary>
        private void Add(DxfEntity entity, DrawContext.Wireframe context, ArgbColor color, IEnumerable<Polyline4D> polylines, bool fill, bool dot = false, TextShape text = null)
        {
            short weight = entity.LineWeight == -1 && entity.Layer != null ? entity.Layer.LineWeight : entity.LineWeight;
            double mm = context.Config.NoLineWidths ? 0 : (weight >= 0 ? weight : 25) / 100.0;
            _items.Add(new DrawnItem { Color = color, Polylines = polylines.ToList(), Fill = fill, Dot = dot, LineWeight = mm, Text = text });
        }

        public override void CreateDot(DxfEntity entity, DrawContext.Wireframe drawContext, ArgbColor color, bool forText, Vector4D position) =>
            Add(entity, drawContext, color, new[] { new Polyline4D { position } }, false, true);

        public override void CreateLine(DxfEntity entity, DrawContext.Wireframe drawContext, ArgbColor color, bool forText, Vector4D start, Vector4D end) =>
            Add(entity, drawContext, color, new[] { new Polyline4D { start, end } }, false);

        public override void CreatePath(DxfEntity entity, DrawContext.Wireframe drawContext, ArgbColor color, bool forText,
            IList<Polyline4D> polylines, bool fill, bool correctForBackgroundColor) =>
            Add(entity, drawContext, color, polylines, fill);

        public override void CreatePathAsOne(DxfEntity entity, DrawContext.Wireframe drawContext, ArgbColor color, bool forText,
            IList<Polyline4D> polylines, bool fill, bool correctForBackgroundColor) =>
            Add(entity, drawContext, color, polylines, fill);

        public override void CreateShape(DxfEntity entity, DrawContext.Wireframe drawContext, ArgbColor color, bool forText, IShape4D shape) =>
            Add(entity, drawContext, color, shape.ToPolylines4D(), false, false, shape as TextShape);
    }
}
