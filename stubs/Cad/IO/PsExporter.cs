// Stand-in for the CAD library's PostScript exporter (WW.Cad.IO): one page holding the model's drawn
// paths and texts, and the page-content writer that the PDF exporter shares.
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Text;
using WW.Cad.Drawing;
using WW.Cad.Model;
using WW.Drawing;
using WW.Math;
using static System.Math;

namespace WW.Cad.IO
{
    public class PsExporter
    {
        private readonly Stream _stream;
        private readonly PaperSize _paperSize;

        public PsExporter(Stream stream, PaperSize paperSize)
        {
            _stream = stream;
            _paperSize = paperSize;
        }

        /// <summary>transform maps the model to page points (1/72 inch), Y up.</summary>
        public void Draw(DxfModel model, GraphicsConfig config, Matrix4D transform)
        {
            string w = PageContent.Num(_paperSize.Width * 0.72), h = PageContent.Num(_paperSize.Height * 0.72);
            string text = $"%!PS-Adobe-3.0\n%%BoundingBox: 0 0 {PageContent.Num(Ceiling(_paperSize.Width * 0.72))} {PageContent.Num(Ceiling(_paperSize.Height * 0.72))}\n%%Pages: 1\n%%EndComments\n"
                + "%%BeginProlog\n/Helvetica findfont dup length dict begin {1 index /FID ne {def} {pop pop} ifelse} forall\n"
                + "/Encoding ISOLatin1Encoding def currentdict end /Helvetica-Latin1 exch definefont pop\n%%EndProlog\n"
                + $"%%Page: 1 1\n<< /PageSize [{w} {h}] >> setpagedevice\n"
                + PageContent.Build(DrawingRecorder.Record(model, config, transform), false, w, h, config.OriginalBackgroundColor)
                + "showpage\n%%Trailer\n%%EOF\n";
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
        }
    }

    /// <summary>Page content in PDF or PostScript operators; coordinates are page points, Y up.</summary>
    internal static class PageContent
    {
        internal static string Num(double v) =>
            double.IsNaN(v) || double.IsInfinity(v) ? "0" : Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);

        private static string Rgb(ArgbColor c) => $"{Num(c.R / 255.0)} {Num(c.G / 255.0)} {Num(c.B / 255.0)}";

        private static string Xy(Point3D p) => Num(p.X) + " " + Num(p.Y);

        /// <summary>Latin-1 with ( ) \ escaped and everything outside printable ASCII in octal.</summary>
        internal static string Escape(string s)
        {
            var sb = new StringBuilder();
            foreach (char ch in s)
            {
                int c = ch > 255 ? '?' : ch;
                if (c < 32 || c > 126)
                    sb.Append('\\').Append(System.Convert.ToString(c, 8).PadLeft(3, '0'));
                else
                    sb.Append(c == '(' || c == ')' || c == '\\' ? "\\" : "").Append((char)c);
            }
            return sb.ToString();
        }

        internal static string Build(List<DrawnItem> items, bool pdf, string width, string height, ArgbColor background)
        {
            var sb = new StringBuilder();
            string fill = pdf ? " rg\n" : " setrgbcolor\n", stroke = pdf ? " RG\n" : " setrgbcolor\n";
            if (background.Rgb != 0xFFFFFF)
                sb.Append(Rgb(background) + fill + $"0 0 {width} {height}" + (pdf ? " re f\n" : " rectfill\n"));
            sb.Append(pdf ? "1 J 1 j\n" : "1 setlinecap 1 setlinejoin\n");
            foreach (DrawnItem item in items)
            {
                double lw = item.LineWeight * 72 / 25.4;
                if (item.Text != null)
                {
                    sb.Append(Rgb(item.Color) + fill);
                    foreach (TextLine line in item.Text.Lines)
                    {
                        DrawnItem.PlaceText(item.Text, line, out Point3D o, out double angle, out double size);
                        string c = Num(Cos(angle)), s = Num(Sin(angle)), ms = Num(-Sin(angle)), str = Escape(line.Text);
                        sb.Append(pdf ? $"BT /F1 {Num(size)} Tf {c} {s} {ms} {c} {Xy(o)} Tm ({str}) Tj ET\n"
                            : $"gsave {Xy(o)} translate {Num(angle * 180 / PI)} rotate /Helvetica-Latin1 {Num(size)} selectfont 0 0 moveto ({str}) show grestore\n");
                    }
                }
                else if (item.Dot)
                {
                    Point3D p = DrawnItem.ToPoint(item.Polylines[0][0]);
                    double r = Max(lw, 0.5);
                    sb.Append(Rgb(item.Color) + fill + (pdf ? $"{Num(p.X - r)} {Num(p.Y - r)} {Num(2 * r)} {Num(2 * r)} re f\n" : $"newpath {Xy(p)} {Num(r)} 0 360 arc fill\n"));
                }
                else
                {
                    sb.Append(Rgb(item.Color) + (item.Fill ? fill : stroke + Num(lw) + (pdf ? " w\n" : " setlinewidth\n")) + (pdf ? "" : "newpath\n"));
                    foreach (var polyline in item.Polylines)
                    {
                        for (int i = 0; i < polyline.Count; i++)
                            sb.Append(Xy(DrawnItem.ToPoint(polyline[i])) + (i == 0 ? (pdf ? " m\n" : " moveto\n") : (pdf ? " l\n" : " lineto\n")));
                        if (item.Fill && polyline.Count > 0)
                            sb.Append(pdf ? "h\n" : "closepath\n");
                    }
                    sb.Append(item.Fill ? (pdf ? "f*\n" : "eofill\n") : (pdf ? "S\n" : "stroke\n"));
                }
            }
            return sb.ToString();
        }
    }
}
