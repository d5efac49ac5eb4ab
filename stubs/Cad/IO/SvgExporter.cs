// Stand-in for the CAD library's SVG exporter (WW.Cad.IO): one SVG document holding the model's drawn
// paths and texts on a page of the given paper size at 256 units per inch.
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using WW.Cad.Drawing;
using WW.Cad.Model;
using WW.Drawing;
using WW.Math;
using static System.Math;

namespace WW.Cad.IO
{
    public class SvgExporter
    {
        private const double UnitsPerInch = 256;

        private readonly Stream _stream;
        private readonly PaperSize _paperSize;

        public SvgExporter(Stream stream, PaperSize paperSize)
        {
            _stream = stream;
            _paperSize = paperSize;
        }

        /// <summary>transform maps the model to SVG units (256 per inch) and already turns Y downwards.</summary>
        public void Draw(DxfModel model, GraphicsConfig config, Matrix4D transform)
        {
            double w = _paperSize.Width / 100.0, h = _paperSize.Height / 100.0;
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>\n");
            sb.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.1\" width=\"{Num(w)}in\" height=\"{Num(h)}in\" viewBox=\"0 0 {Num(w * UnitsPerInch)} {Num(h * UnitsPerInch)}\">\n")
              .Append($"<rect width=\"100%\" height=\"100%\" fill=\"{Hex(config.OriginalBackgroundColor)}\"/>\n");
            foreach (DrawnItem item in DrawingRecorder.Record(model, config, transform))
            {
                string color = Hex(item.Color), lw = Num(Max(item.LineWeight * UnitsPerInch / 25.4, 1));
                if (item.Text != null)
                {
                    foreach (TextLine line in item.Text.Lines)
                    {
                        DrawnItem.PlaceText(item.Text, line, out Point3D o, out double angle, out double size);
                        sb.Append($"<text x=\"{Num(o.X)}\" y=\"{Num(o.Y)}\" font-family=\"Helvetica, Arial, sans-serif\" font-size=\"{Num(size)}\" fill=\"{color}\" ")
                          .Append($"transform=\"rotate({Num(angle * 180 / PI)} {Num(o.X)} {Num(o.Y)})\" xml:space=\"preserve\">{SecurityElement.Escape(line.Text)}</text>\n");
                    }
                }
                else if (item.Dot)
                {
                    Point3D p = DrawnItem.ToPoint(item.Polylines[0][0]);
                    sb.Append($"<circle cx=\"{Num(p.X)}\" cy=\"{Num(p.Y)}\" r=\"{lw}\" fill=\"{color}\"/>\n");
                }
                else
                {
                    string d = string.Join(" ", item.Polylines.Where(l => l.Count > 0).Select(l =>
                        "M" + string.Join(" L", l.Select(v => DrawnItem.ToPoint(v)).Select(p => Num(p.X) + " " + Num(p.Y))) + (item.Fill ? " Z" : "")));
                    sb.Append($"<path d=\"{d}\" ").Append(item.Fill ? $"fill=\"{color}\" fill-rule=\"evenodd\" stroke=\"none\"/>\n"
                        : $"fill=\"none\" stroke=\"{color}\" stroke-width=\"{lw}\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>\n");
                }
            }
            byte[] bytes = new UTF8Encoding(false).GetBytes(sb.Append("</svg>\n").ToString());
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
        }

        private static string Num(double v) => PageContent.Num(v);

        private static string Hex(ArgbColor c) => "#" + c.Rgb.ToString("x6");
    }
}
