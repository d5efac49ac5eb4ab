/*
 * Builds a small DXF model from lines, circles and centered texts and can render it to a PNG file.
 * Each Add method turns 2D points into DXF points with z = 0 and appends an entity to the model.
 * Most Add methods also grow _box, which GetModelSpaceBounds returns. OutputToBitmap instead
 * measures the whole model through the library's bounds calculator. The class is registered in IoC
 * as a transient IHrnsDxfModel.
 */
using QUADATO.Harness.Common.IoC;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.MathLib.Geometries;
using QUADATO.Harness.MathLib.Styling;
using System.Collections.Generic;
using System;

namespace QUADATO.Harness.Exchange.DXF
{
    using System.Drawing;
    using Point2 = MathLib.Point2;
    using Point3 = MathLib.Point3;
    using Size = System.Drawing.Size;
    using DxfModel = WW.Cad.Model.DxfModel;
    using DxfEntity = WW.Cad.Model.Entities.DxfEntity;
    using EntityColor = WW.Cad.Model.Entities.EntityColor;
    using TextHorizontalAlignment = WW.Cad.Model.Entities.TextHorizontalAlignment;
    using TextVerticalAlignment = WW.Cad.Model.Entities.TextVerticalAlignment;

    [IoCRegister(typeof(IHrnsDxfModel), LifeDefinition.Transient)]
    public class HrnsDxfModel : IHrnsDxfModel
    {
        private DxfModel _model;
        /// <summary>
        /// The box starts invalid and is grown by AddBox. AddTextsColumn does not grow it, and
        /// Clear does not reset it.
        /// </summary>
        private Box _box;

        public HrnsDxfModel()
        {
            _model = new DxfModel();
            _box = Box.Invalid;
        }

        public void AddLine(Point2 pt1, Point2 pt2, Color color)
        {
            var line = new WW.Cad.Model.Entities.DxfLine(ToPoint3D(pt1), ToPoint3D(pt2));
            line.Color = EntityColor.CreateFromRgb(color.R, color.G, color.B);
            _model.Entities.Add(line);
            // The box is built from the endpoints' minimum and maximum, so a line from (3,5) to
            // (1,2) yields a box from (1,2,0) to (3,5,0).
            AddBox(new Box(new Point3(Math.Min(pt1.x, pt2.x), Math.Min(pt1.y, pt2.y), 0f),
                   new Point3(Math.Max(pt1.x, pt2.x), Math.Max(pt1.y, pt2.y), 0f)));
        }

        public void AddCircle(Point2 center, float radius)
        {
            var circle = new WW.Cad.Model.Entities.DxfCircle(ToPoint3D(center), radius);
            _model.Entities.Add(circle);
            // The box extends the center by the radius on each axis; center (10,10) with radius 2
            // gives (8,8)-(12,12).
            AddBox(new Box(new Point3(center.x - radius, center.y - radius, 0f),
                   new Point3(center.x + radius, center.y + radius, 0f)));
        }

        public void AddText(string text, Point2 point, float height)
        {
            var txt = new WW.Cad.Model.Entities.DxfText(text, ToPoint3D(point));
            txt.Height = height;
            txt.HorizontalAlignment = TextHorizontalAlignment.Middle;
            txt.VerticalAlignment = TextVerticalAlignment.Middle;

            _model.Entities.Add(txt);

            // The text bounds are read after alignment and height are set, so the box reflects the
            // centered text.
            var bounds = txt.TextBounds;
            AddBox(new Box(new Point3((float)bounds.Min.X, (float)bounds.Min.Y, 0),
                   new Point3((float)bounds.Max.X, (float)bounds.Max.Y, 0)));
        }

        public void AddTextsColumn(IEnumerable<string> texts, Point2 position, float height)
        {
            var pt3d = ToPoint3D(position);
            foreach (var txt in texts)
            {
                var tx = new WW.Cad.Model.Entities.DxfText(txt, pt3d);
                tx.Height = height;
                _model.Entities.Add(tx);
                var bounds = tx.TextBounds;
                // Each following text is moved down by the previous text's bounds height. Starting
                // at y = 100 with a first text 5 units high, the second is placed at y = 95. These
                // texts do not enter _box.
                pt3d = new WW.Math.Point3D(pt3d.X, pt3d.Y - bounds.Delta.Y, 0);
            }
        }

        public Box GetModelSpaceBounds()
        {
            return _box;
        }   

        public float DrawTextInCircle(string text, Point2 point, float height)
        {
            var txt = new WW.Cad.Model.Entities.DxfText(text, ToPoint3D(point));
            txt.Height = height;
            txt.AlignmentPoint2 = ToPoint3D(point);

            txt.HorizontalAlignment = TextHorizontalAlignment.Middle;
            txt.VerticalAlignment = TextVerticalAlignment.Middle;

            _model.Entities.Add(txt);

            // adjust alignment of text to center
            txt.HorizontalAlignment = TextHorizontalAlignment.Middle;
            txt.VerticalAlignment = TextVerticalAlignment.Middle;

            var bounds = txt.TextBounds;

            // The radius is the distance from the bounds center to its minimum corner, which is
            // half the diagonal. For text bounds 8 wide and 6 high, dx = 4 and dy = 3, giving
            // radius 5. The circle is centered on the given point, not on the bounds center.
            var dx = bounds.Center.X - bounds.Min.X;
            var dy = bounds.Center.Y - bounds.Min.Y;

            var radius = (float)Math.Sqrt(dx * dx + dy * dy);

            var circle = new WW.Cad.Model.Entities.DxfCircle(ToPoint3D(point), radius);
            _model.Entities.Add(circle);
            AddBox(new Box(new Point3(point.x - radius, point.y - radius, 0f),
                   new Point3(point.x + radius, point.y + radius, 0f)));

            return radius;
        }

        private WW.Math.Point3D ToPoint3D(Point2 point)
        {
            return new WW.Math.Point3D(point.x, point.y, 0);
        }

        private Point2 ToPoint2(WW.Math.Point3D point)
        {
            return new Point2((float)point.X, (float)point.Y);
        }

        public bool OutputToBitmap(string path)
        {
            // Since Dxf uses coordinates in mm, we need to transform it into pixels.
            double pixPerMm = DxfUtils.DotsPerInch / DxfUtils.MilimetresPerInch;

            WW.Math.Bounds3D bounds = GetBounds(_model);

            var conf = new WW.Cad.Drawing.GraphicsConfig(noLineWidths: false, originalBackgroundColor: WW.Drawing.ArgbColors.White);
            // The pixel size is the model extent times pixPerMm, truncated to int; each side is
            // then raised to at least 1.
            var size = new Size((int)(pixPerMm * bounds.Delta.X), (int)(pixPerMm * bounds.Delta.Y));

            if (size.Height < 1)
                size.Height = 1;

            if (size.Width < 1)
                size.Width = 1;

            // The step is one tenth of the smaller side. For 500 x 300 pixels the step is 30, so
            // failed attempts give 470 x 270, then 440 x 240, and so on. With a side under 10
            // pixels the step is 0 and retries keep the same size.
            var step = System.Math.Min(size.Width, size.Height)/10;

            int attempt = 1;
            System.Drawing.Bitmap bm = null;
            bool isSaved = false;

            // At most nine attempts are made. Only an exception shrinks the size, while a null
            // bitmap retries at the same size.
            while (attempt <= 9) // try down to 10% of the original size
            {
                try
                {
                    bm = WW.Cad.IO.ImageExporter.CreateAutoSizedBitmap(_model, WW.Math.Matrix4D.Identity, conf, size);
                    if(bm != null)
                    {
                        // The bitmap is disposed once encoded, but bm still holds the reference,
                        // which the later non-null checks rely on.
                        using (bm)
                        using (var stream = System.IO.File.Create(path))
                        {
                            WW.Cad.IO.ImageExporter.EncodeImageToPng(bm, stream);
                        }
                        isSaved = true;
                    }
                }
                catch (System.Exception)
                {
                    size = new Size(size.Width - step, size.Height - step);
                }

                if(bm != null)
                {
                    if (isSaved)
                        break;
                }

                attempt++;
            }

            // False is returned when no attempt wrote the PNG file.
            if(bm == null || !isSaved)
                return false;

            return true;
        }

        public void Clear()
        {
            // Only the entities are removed; _box keeps the extents collected so far.
            _model.Entities.Clear();
        }

        private WW.Math.Bounds3D GetBounds(DxfModel model)
        {
            // These bounds come from all entities in the model, including column texts that _box
            // does not include.
            var dbc = new WW.Cad.Drawing.BoundsCalculator();

            dbc.GetBounds(model);

            return dbc.Bounds;
        }

        private void AddBox(Box box)
        {
            _box.Add(box);
        }
    }
}
