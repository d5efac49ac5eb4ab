// Stand-in for the CAD library's raster exporter (WW.Cad.IO): the model drawn with System.Drawing into
// a bitmap, and bitmaps encoded with Bitmap.Save.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using WW.Cad.Drawing;
using WW.Cad.Model;
using WW.Math;
using static System.Math;

namespace WW.Cad.IO
{
    public static class ImageExporter
    {
        private const double PixelsPerMillimetre = 96 / 25.4;

        /// <summary>The model, after transform, fitted into a bitmap of the given size with a small margin (Y up).</summary>
        public static Bitmap CreateAutoSizedBitmap(DxfModel model, Matrix4D transform, GraphicsConfig config, Size size)
        {
            var items = DrawingRecorder.Record(model, config, transform);
            var bounds = new Bounds3D();
            foreach (Vector4D v in items.SelectMany(i => i.Polylines).SelectMany(p => p))
                bounds.Update(DrawnItem.ToPoint(v));
            var bitmap = new Bitmap(size.Width, size.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear((Color)config.OriginalBackgroundColor);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                double margin = Max(1, Min(size.Width, size.Height) * 0.02);
                double s = Min(bounds.Delta.X > 0 ? (size.Width - 2 * margin) / bounds.Delta.X : double.PositiveInfinity,
                               bounds.Delta.Y > 0 ? (size.Height - 2 * margin) / bounds.Delta.Y : double.PositiveInfinity);
                s = double.IsInfinity(s) ? 1 : Max(s, 0);
                Point3D c = bounds.Center;
                PointF Px(Vector4D v)
                {
                    Point3D p = DrawnItem.ToPoint(v);
                    return new PointF((float)(size.Width / 2.0 + s * (p.X - c.X)), (float)(size.Height / 2.0 - s * (p.Y - c.Y)));
                }

                foreach (DrawnItem item in items)
                {
                    float width = (float)Max(1, item.LineWeight * PixelsPerMillimetre);
                    using (var brush = new SolidBrush((Color)item.Color))
                    using (var pen = new Pen(brush, width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    using (var path = new GraphicsPath(FillMode.Alternate))
                    {
                        if (item.Text != null)
                        {
                            foreach (TextLine line in item.Text.Lines)
                                DrawText(g, config.TryDrawingTextAsText, brush, item.Text, line, Px, s);
                        }
                        else if (item.Dot)
                        {
                            PointF p = Px(item.Polylines[0][0]);
                            g.FillEllipse(brush, p.X - width / 2, p.Y - width / 2, width, width);
                        }
                        else if (item.Fill)
                        {
                            foreach (var polyline in item.Polylines.Where(p => p.Count > 2))
                                path.AddPolygon(polyline.Select(Px).ToArray());
                            g.FillPath(brush, path);
                        }
                        else
                        {
                            foreach (var polyline in item.Polylines.Where(p => p.Count > 1))
                                g.DrawLines(pen, polyline.Select(Px).ToArray());
                        }
                    }
                }
            }
            return bitmap;
        }

        /// <summary>As a string with its baseline at the line's origin or, otherwise, as filled glyph outlines.</summary>
        private static void DrawText(Graphics g, bool asText, Brush brush, TextShape shape, TextLine line, System.Func<Vector4D, PointF> px, double scale)
        {
            DrawnItem.PlaceText(shape, line, out Point3D o, out double angle, out double size);
            float em = (float)(size * scale);
            if (em < 0.5f)
                return;
            PointF origin = px(new Vector4D(o.X, o.Y, o.Z, 1));
            FontFamily family = FontFamily.GenericSansSerif;
            var topLeft = new PointF(0, -em * family.GetCellAscent(FontStyle.Regular) / family.GetEmHeight(FontStyle.Regular));
            GraphicsState state = g.Save();
            g.TranslateTransform(origin.X, origin.Y);
            g.RotateTransform((float)(-angle * 180 / PI));
            if (asText)
            {
                using (var font = new Font(family, em, GraphicsUnit.Pixel))
                    g.DrawString(line.Text, font, brush, topLeft, StringFormat.GenericTypographic);
            }
            else
            {
                using (var path = new GraphicsPath())
                {
                    path.AddString(line.Text, family, (int)FontStyle.Regular, em, topLeft, StringFormat.GenericTypographic);
                    g.FillPath(brush, path);
                }
            }
            g.Restore(state);
        }

        public static void EncodeImageToBmp(Bitmap bitmap, Stream stream) => bitmap.Save(stream, ImageFormat.Bmp);

        public static void EncodeImageToTiff(Bitmap bitmap, Stream stream) => bitmap.Save(stream, ImageFormat.Tiff);

        public static void EncodeImageToGif(Bitmap bitmap, Stream stream) => bitmap.Save(stream, ImageFormat.Gif);

        public static void EncodeImageToJpeg(Bitmap bitmap, Stream stream) => bitmap.Save(stream, ImageFormat.Jpeg);

        public static void EncodeImageToPng(Bitmap bitmap, Stream stream) => bitmap.Save(stream, ImageFormat.Png);
    }
}
