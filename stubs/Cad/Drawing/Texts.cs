// Stand-in for the CAD library's text layout (WW.Cad.Model.Entities, WW.Cad.Drawing): text widths
// measured with System.Drawing, DxfText.TextBounds and the outline shape drawn for TEXT and MTEXT.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using WW.Cad.Drawing;
using WW.Cad.Model.Entities;
using WW.Math;
using WW.Math.Geometry;
using static System.Math;

namespace WW.Cad.Model.Entities
{
    public partial class DxfText
    {
        /// <summary>The box of the text (em height Height, measured width) placed by its alignment.</summary>
        public Bounds3D TextBounds
        {
            get
            {
                var bounds = new Bounds3D();
                Matrix4D m = Transform;
                bounds.Update(m.Transform(Point3D.Zero));
                foreach (Point3D p in TextLayout.Lines(this).SelectMany(l => l.Corners))
                    bounds.Update(m.Transform(p));
                return bounds;
            }
        }
    }
}

namespace WW.Cad.Drawing
{
    /// <summary>One line of text: its box in the text's own coordinates, from the left end of the baseline.</summary>
    internal sealed class TextLine
    {
        internal string Text;
        internal Point3D Origin;
        internal Vector3D Along, Up;

        internal Point3D[] Corners => new[] { Origin, Origin + Along, Origin + Along + Up, Origin + Up };
    }

    /// <summary>Texts as drawn: the outline boxes of their lines; exporters may draw the strings instead.</summary>
    internal sealed class TextShape : IShape4D
    {
        internal readonly List<TextLine> Lines;
        internal readonly Matrix4D Transform;

        internal TextShape(List<TextLine> lines, Matrix4D transform)
        {
            Lines = lines;
            Transform = transform;
        }

        public IList<Polyline4D> ToPolylines4D() =>
            Lines.Select(l => new Polyline4D(l.Corners.Concat(new[] { l.Origin }).Select(p => ModelPainter.ToVector(Transform, p))) { Closed = true }).ToList();
    }

    internal static class TextLayout
    {
        private static readonly object Sync = new object();
        private static Graphics _graphics;
        private static StringFormat _format;

        /// <summary>The width of the text at em height 1, measured at 100 px.</summary>
        private static double Measure(string text, FontFamily family)
        {
            lock (Sync)
            {
                if (_graphics == null)
                {
                    _graphics = Graphics.FromImage(new Bitmap(1, 1));
                    _format = (StringFormat)StringFormat.GenericTypographic.Clone();
                    _format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                }
                using (var font = new Font(family ?? FontFamily.GenericSansSerif, 100, GraphicsUnit.Pixel))
                    return text.Length == 0 ? 0 : _graphics.MeasureString(text, font, PointF.Empty, _format).Width / 100;
            }
        }

        /// <summary>A line whose box has its point (fx * width, fy * height) at the origin, rotated by rotation radians.</summary>
        internal static TextLine Line(string text, double height, double widthFactor, FontFamily family, double fx, double fy, double rotation = 0, double y = 0)
        {
            double width = Measure(text, family) * height * (widthFactor > 0 ? widthFactor : 1), c = Cos(rotation), s = Sin(rotation);
            double x0 = -fx * width, y0 = y - fy * height;
            return new TextLine
            {
                Text = text,
                Origin = new Point3D(c * x0 - s * y0, s * x0 + c * y0, 0),
                Along = new Vector3D(c * width, s * width, 0),
                Up = new Vector3D(-s * height, c * height, 0)
            };
        }

        internal static List<TextLine> Lines(DxfText t)
        {
            if (string.IsNullOrEmpty(t.Text))
                return new List<TextLine>();
            var h = t.HorizontalAlignment;
            var v = t.VerticalAlignment;
            // Aligned and Fit texts end at the second alignment point, which is the origin here.
            double fx = h == TextHorizontalAlignment.Center || h == TextHorizontalAlignment.Middle ? 0.5 : h == TextHorizontalAlignment.Left ? 0 : 1;
            double fy = h == TextHorizontalAlignment.Middle || v == TextVerticalAlignment.Middle ? 0.5 : v == TextVerticalAlignment.Top ? 1 : 0;
            return new List<TextLine> { Line(PlainText(t.Text), t.Height, t.WidthFactor, t.Style?.FontFamily, fx, fy, t.Rotation) };
        }

        /// <summary>Lines 5/3 of the height apart (times the spacing factor), the block placed by the attachment point.</summary>
        internal static List<TextLine> Lines(DxfMText t)
        {
            string[] texts = PlainMText(t.Text).Split('\n');
            int ap = (int)t.AttachmentPoint - 1;
            double h = t.Height, step = h * 5 / 3 * (t.LineSpacingFactor > 0 ? t.LineSpacingFactor : 1);
            double top = (ap / 3) / 2.0 * (h + (texts.Length - 1) * step);
            return texts.Select((s, i) => Line(s, h, 1, t.Style?.FontFamily, (ap % 3) / 2.0, 0, Atan2(t.XAxis.Y, t.XAxis.X), top - h - i * step))
                .Where(l => l.Text.Length > 0).ToList();
        }

        /// <summary>TEXT control codes: %%d degree, %%p plus-minus, %%c diameter; %%u and %%o dropped.</summary>
        internal static string PlainText(string s) =>
            Regex.Replace(s ?? "", "%%[dDpPcCuUoO%]", m => "dpc%".IndexOf(char.ToLowerInvariant(m.Value[2])) is int i && i >= 0 ? "\u00B0\u00B1\u00D8%"[i].ToString() : "");

        /// <summary>MTEXT: paragraphs (\P) become line breaks; format codes and grouping braces are dropped.</summary>
        internal static string PlainMText(string s)
        {
            s = Regex.Replace((s ?? "").Replace("\\P", "\n").Replace("\\~", " "), @"\\[ACcFfHhQTWp][^;]*;|\\[LlOoKk]", "");
            s = Regex.Replace(s, @"\\S([^;]*);", m => Regex.Replace(m.Groups[1].Value, "[\\^#]", "/"));
            s = Regex.Replace(s, @"\\U\+([0-9A-Fa-f]{4})", m => ((char)System.Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
            return PlainText(Regex.Replace(s, @"\\(.)|[{}]", m => m.Groups[1].Value));
        }
    }
}
