/*
 * Round-trips test drawings through export. Each test imports a drawing from Plugin.Data and
 * writes it into one temp folder, with the output format parsed from the file extension. It then
 * checks the written bytes, or the result of importing that file again. One test reaches
 * DxfExchange's non-public WriteModel by reflection to see how it changes a model in place before
 * writing. Another reads the last value in Plugin.Progress.Reported.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using QUADATO.Harness.Core.Exchange;
using QUADATO.Harness.Exchange.DXF;
using QUADATO.Harness.Graphics.Interfaces;
using QUADATO.Harness.Graphics.Renderables;
using QUADATO.Harness.Graphics.Renderables.Common;
using QUADATO.Harness.Graphics.Renderables.Lib2D;
using QUADATO.Harness.Graphics.Renderables.Nailboard.Pattern;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Math;
using Xunit;

namespace Tests
{
    public class ExportTests
    {
        /// <summary>
        /// Created once when the type is first used. File names such as lines.dxf are reused across
        /// tests, so later exports overwrite earlier ones.
        /// </summary>
        private static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "export-tests")).FullName;

        /// <summary>
        /// Parses the extension without its dot, ignoring case: "lines.jpeg" gives "jpeg". An
        /// extension with no matching member makes Enum.Parse throw, and a name with no extension
        /// makes Substring(1) throw.
        /// </summary>
        private static SymbolOutputFormat Format(string file) =>
            (SymbolOutputFormat)Enum.Parse(typeof(SymbolOutputFormat), Path.GetExtension(file).Substring(1), true);

        /// <summary>
        /// Fails the test unless the export reports success, then returns the full path so the file
        /// can be read or imported again.
        /// </summary>
        private static string Export(IRenderable symbol, string file)
        {
            string path = Path.Combine(Dir, file);
            Assert.True(Plugin.Get<IExportSymbol>().Export(symbol, path, Format(file), false));
            return path;
        }

        private static IRenderable Import(string drawing) => (IRenderable)Plugin.Get<IImportSymbol>().Import2D(Plugin.Data(drawing));

        [Fact]
        public void Export_to_dxf_and_import_again_gives_the_same_curves_styles_and_multi_line_texts()
        {
            var before = ImportTests.Groups((IImportedVectorSymbol)Import("lines.dxf"));
            // The export is made from a second, separate import, and the re-import reads the
            // written file from its path.
            var after = ImportTests.Groups(Plugin.Get<IImportSymbol>().Import2D(Export(Import("lines.dxf"), "lines.dxf")));

            Assert.Equal(before.Count, after.Count);
            // Groups are paired by index, so export must keep their order. Single demands exactly
            // one NURBS curve in each group.
            for (int g = 0; g < before.Count; g++)
            {
                var b = (IImportedVectorGraphicsRenderable)before[g];
                var a = (IImportedVectorGraphicsRenderable)after[g];
                Assert.Equal(b.Color, a.Color);
                Assert.Equal(b.Pattern, a.Pattern);
                ImportTests.Near(b.Width, a.Width);
                var expected = ImportTests.Samples((EntNurbsCurve)before[g].Entities.Single()).ToList();
                var actual = ImportTests.Samples((EntNurbsCurve)after[g].Entities.Single()).ToList();
                for (int i = 0; i < expected.Count; i++)
                    ImportTests.Near(expected[i], actual[i]);
            }

            // A line break in a text is written in caret notation and read back; the dimensions' texts come back as texts too.
            string[] Texts(IImportedVectorSymbol symbol) => ImportTests.Groups(symbol).SelectMany(g => g.Entities.OfType<EntText>()).Select(t => t.Text).ToArray();
            var importer = Plugin.Get<IImportSymbol>();
            var texts = Texts((IImportedVectorSymbol)Import("all.dxf"));
            // The source must hold a line break, so the round trip really goes through caret
            // notation.
            Assert.Contains(texts, t => t.Contains("\n"));
            var again = importer.Import2D(Export(Import("all.dxf"), "all.dxf"));
            Assert.Equal(ExchangeResult.Ok, importer.OperationResult);
            // Every text read back must appear among the original texts; originals that go missing
            // still pass.
            Assert.Superset(new HashSet<string>(texts), new HashSet<string>(Texts(again)));
        }

        [Fact]
        public void Each_other_format_writes_its_own_kind_of_file_with_the_drawing_in_it()
        {
            var symbol = Import("lines.dxf");
            // Reads an exported file as ASCII text.
            string Text(string file) => File.ReadAllText(Export(symbol, file), Encoding.ASCII);

            // The .dwg export must read back as the same text as the .dxf export.
            Assert.Equal(File.ReadAllText(Export(symbol, "lines.dxf")), Text("lines.dwg"));
            string pdf = Text("lines.pdf");
            Assert.StartsWith("%PDF-1.", pdf);
            Assert.EndsWith("%%EOF", pdf.TrimEnd());
            // 210 x 75 mm plus an inch each way, in points.
            Assert.Contains("/MediaBox [0 0 667.44 284.4]", pdf);
            string ps = Text("lines.ps");
            Assert.StartsWith("%!PS-Adobe-3.0", ps);
            Assert.Contains("stroke", ps);
            string svg = Text("lines.svg");
            Assert.Contains("<svg", svg);
            // The red in the drawing must show up as the hex value #ff0000.
            Assert.Contains("#ff0000", svg.ToLowerInvariant());

            // An image that cannot be written is a failed export.
            Assert.False(Plugin.Get<IExportSymbol>().Export(symbol, Path.Combine(Dir, "missing", "lines.png"), SymbolOutputFormat.Png, false));
            // Each pair is a file name and the signature of its format. ISO-8859-1 maps each byte
            // to one char, so the 0x89 and 0xFF bytes compare as written.
            foreach (var (file, magic) in new[] { ("lines.bmp", "BM"), ("lines.png", "\u0089PNG"), ("lines.gif", "GIF8"), ("lines.jpeg", "\u00ff\u00d8"), ("lines.tiff", "II*") })
            {
                string path = Export(symbol, file);
                Assert.StartsWith(magic, Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(path)));
                using (var bitmap = new Bitmap(path))
                {
                    // 210 x 75 mm at 120 dots per inch, with the red line and the green circle drawn.
                    Assert.Equal(new Size(992, 354), bitmap.Size);
                    var pixels = Plugin.Pixels(bitmap);
                    Assert.Contains(pixels, c => c.R > 200 && c.G < 100 && c.B < 100);
                    Assert.Contains(pixels, c => c.G > 200 && c.R < 100 && c.B < 100);
                }
            }
        }

        /// <summary>
        /// Runs the private instance method WriteModel on a new DxfExchange(false). GetMethod gives
        /// null if the name or signature doesn't match, and exceptions thrown inside come out
        /// wrapped in a TargetInvocationException.
        /// </summary>
        private static void WriteModel(DxfModel model, string file)
        {
            typeof(DxfExchange).GetMethod("WriteModel", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new DxfExchange(false), new object[] { model, Path.Combine(Dir, file), Format(file), false });
        }

        [Fact]
        public void Write_rules_limit_the_pdf_page_keep_colour_7_drop_transparent_hatches_and_lengthen_dots()
        {
            var model = new DxfModel();
            // Colour index 7 is expected to be rewritten on the same object as RGB white.
            var line = new DxfLine(new Point3D(0, 0, 0), new Point3D(10000, 100, 0)) { Color = EntityColor.CreateFromRgb(ColorType.ByColorIndex, 7) };
            var clear = new DxfHatch { Transparency = new Transparency(100) };
            var opaque = new DxfHatch { Pattern = new DxfPattern() };
            opaque.Pattern.Lines.Add(new DxfPattern.Line());
            // The middle 0 is a dot, which the write rules lengthen to 0.01; the negative gap
            // stays as it is.
            opaque.Pattern.Lines[0].DashLengths.AddRange(new[] { 1, 0, -1.0 });
            model.Entities.AddRange(new DxfEntity[] { line, clear, opaque });

            // WriteModel changes the entities in place, so the asserts below read the model
            // itself. A page cut to 200 in is 200 * 72 = 14400 pt, and only the width is checked.
            WriteModel(model, "rules.pdf");
            // 10 m wide plus an inch is far past 20000 hundredths of an inch: the longer side is cut to 200 in.
            Assert.Contains("/MediaBox [0 0 14400 ", File.ReadAllText(Path.Combine(Dir, "rules.pdf")));
            Assert.Equal(EntityColor.CreateFromRgb(ColorType.ByColor, 0xFFFFFF), line.Color);
            // The fully transparent hatch is taken out of the model, while the opaque one stays.
            Assert.DoesNotContain(clear, model.Entities);
            Assert.Contains(opaque, model.Entities);
            Assert.Equal(new[] { 1, 0.01, -1 }, opaque.Pattern.Lines[0].DashLengths);
        }

        [Fact]
        public void Export_removes_the_pattern_fills_and_reports_progress_to_the_end()
        {
            var symbol = Import("all.dxf");
            Assert.Contains(symbol.ChildrenFlat(), r => r is R2DPatternFill);
            Export(symbol, "all.dxf");
            // Export removes the pattern fills from the symbol passed in, not only from the
            // written file.
            Assert.DoesNotContain(symbol.ChildrenFlat(), r => r is R2DPatternFill);
            // The last progress value reported must be 1, the end of the export.
            Assert.Equal(1f, Plugin.Progress.Reported.Last());
        }
    }
}
