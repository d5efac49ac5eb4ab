// Stand-in for the CAD library's PDF exporter (WW.Cad.IO): PDF 1.4 pages holding the model's drawn
// paths and texts (standard Helvetica font), content streams optionally Flate-compressed.
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Text;
using WW.Cad.Drawing;
using WW.Cad.Model;
using WW.Math;

namespace WW.Cad.IO
{
    public class PdfExporter
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly Stream _stream;
        private readonly List<string> _pageObjects = new List<string>();
        private readonly List<byte[]> _contents = new List<byte[]>();

        public PdfExporter(Stream stream)
        {
            _stream = stream;
        }

        /// <summary>The standard Helvetica font needs no embedding, so this changes nothing.</summary>
        public bool EmbedFonts { get; set; }

        /// <summary>Flate-compress the page contents (default).</summary>
        public bool PackContent { get; set; } = true;

        /// <summary>transform maps the model to page points (1/72 inch), Y up; paperSize is in hundredths of an inch.</summary>
        public void DrawPage(DxfModel model, GraphicsConfig config, Matrix4D transform, PaperSize paperSize)
        {
            string w = PageContent.Num(paperSize.Width * 0.72), h = PageContent.Num(paperSize.Height * 0.72);
            byte[] content = Latin1.GetBytes(PageContent.Build(DrawingRecorder.Record(model, config, transform), true, w, h, config.OriginalBackgroundColor));
            string filter = PackContent ? " /Filter /FlateDecode" : "";
            content = PackContent ? Zlib(content) : content;
            _pageObjects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] /Resources << /Font << /F1 3 0 R >> >> /Contents {{0}} 0 R >>");
            var body = new MemoryStream();
            foreach (byte[] part in new[] { Latin1.GetBytes("<< /Length " + content.Length + filter + " >>\nstream\n"), content, Latin1.GetBytes("\nendstream") })
                body.Write(part, 0, part.Length);
            _contents.Add(body.ToArray());
        }

        /// <summary>Writes the whole document and flushes; the stream stays open.</summary>
        public void EndDocument()
        {
            var ms = new MemoryStream();
            var offsets = new List<long>();
            void Write(string s) { byte[] b = Latin1.GetBytes(s); ms.Write(b, 0, b.Length); }
            void Object(byte[] body)
            {
                offsets.Add(ms.Position);
                Write(offsets.Count + " 0 obj\n");
                ms.Write(body, 0, body.Length);
                Write("\nendobj\n");
            }

            Write("%PDF-1.4\n%\u00E2\u00E3\u00CF\u00D3\n");
            var kids = new StringBuilder();
            for (int i = 0; i < _pageObjects.Count; i++)
                kids.Append(i == 0 ? "" : " ").Append(4 + 2 * i).Append(" 0 R");
            Object(Latin1.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"));
            Object(Latin1.GetBytes("<< /Type /Pages /Kids [" + kids + "] /Count " + _pageObjects.Count + " >>"));
            Object(Latin1.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            for (int i = 0; i < _pageObjects.Count; i++)
            {
                Object(Latin1.GetBytes(_pageObjects[i].Replace("{0}", (5 + 2 * i).ToString())));
                Object(_contents[i]);
            }
            long xref = ms.Position;
            Write("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
            foreach (long offset in offsets)
                Write(offset.ToString("D10") + " 00000 n \n");
            Write("trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            ms.WriteTo(_stream);
            _stream.Flush();
        }

        /// <summary>A zlib stream: header, raw deflate data, Adler-32 of the input (big-endian).</summary>
        private static byte[] Zlib(byte[] data)
        {
            var ms = new MemoryStream();
            ms.WriteByte(0x78);
            ms.WriteByte(0x9C);
            using (var deflate = new DeflateStream(ms, CompressionMode.Compress, true))
                deflate.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte x in data)
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            uint adler = (b << 16) | a;
            foreach (int shift in new[] { 24, 16, 8, 0 })
                ms.WriteByte((byte)(adler >> shift));
            return ms.ToArray();
        }
    }
}
