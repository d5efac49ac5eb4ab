/*
 * Drives the DXF model from Plugin.Get and checks two results. The Bounds helper checks the
 * model-space bounds, and the PNG written by OutputToBitmap is checked for its pixel size and
 * pixel colours. Every test writes to the same temp file path, so each run overwrites the last
 * bitmap.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.Geometries;
using Xunit;

namespace Tests
{
    public class DrawTests
    {
        private static readonly string Png = Path.Combine(Path.GetTempPath(), "draw-tests.png");

        /// <summary>
        /// Compares the box corners to the expected XY corners at z 0 through ImportTests.Near, so
        /// its tolerance decides how close they must be.
        /// </summary>
        private static void Bounds(IHrnsDxfModel model, float x0, float y0, float x1, float y1)
        {
            Box box = model.GetModelSpaceBounds();
            ImportTests.Near(new Point3(x0, y0, 0), box.Min);
            ImportTests.Near(new Point3(x1, y1, 0), box.Max);
        }

        [Fact]
        public void Figures_drawn_through_the_model_land_in_the_bounds_and_the_bitmap()
        {
            var model = Plugin.Get<IHrnsDxfModel>();
            model.AddLine(new Point2(0, 0), new Point2(100, 0), Color.Blue);
            model.AddCircle(new Point2(50, 40), 30);
            model.AddText("Hello", new Point2(50, 40), 8);
            model.AddTextsColumn(new[] { "one", "two" }, new Point2(0, -10), 5);
            // The text circle is centred at x 150, so its returned radius sets the drawing's right
            // edge.
            float radius = model.DrawTextInCircle("Hello", new Point2(150, 40), 8);

            // The radius is half the diagonal of the text's box, 8 high and as wide as "Hello".
            Assert.InRange(radius, 8, 20);
            // The line gives min x 0 and min y 0, because the column texts at y -10 don't count.
            // The circle at (50, 40) with radius 30 gives max y 70, and the text circle gives max
            // x 150 + radius.
            Bounds(model, 0, 0, 150 + radius, 70);
            Assert.True(model.OutputToBitmap(Png));
            using (var bitmap = new Bitmap(Png))
            {
                // The drawing, texts included, at 120 dots per inch.
                Assert.InRange(bitmap.Width, (int)((150 + radius) * 120 / 25.4), (int)((150 + radius) * 120 / 25.4) + 5);
                // The height runs from 70 mm (330 px) to 95 mm (448 px), leaving 25 units for
                // texts that the bounds leave out, such as the column below y 0.
                Assert.InRange(bitmap.Height, (int)(70 * 120 / 25.4), (int)(95 * 120 / 25.4));
                var pixels = Plugin.Pixels(bitmap);
                Assert.Contains(pixels, c => c.B > 200 && c.R < 100);
                // The blue line's pixels fail this dark test, so these must come from the circle
                // and the texts.
                Assert.True(pixels.Count(c => c.R < 100 && c.G < 100 && c.B < 100) > 500);
            }
        }

        [Fact]
        public void Bounds_start_empty_grow_with_each_figure_but_not_with_column_texts_and_survive_clear()
        {
            var model = Plugin.Get<IHrnsDxfModel>();
            // Only Min is compared with Box.Invalid.Min to tell that nothing has been added yet.
            Assert.Equal(Box.Invalid.Min, model.GetModelSpaceBounds().Min);
            model.AddCircle(new Point2(0, 0), 1);
            Bounds(model, -1, -1, 1, 1);
            model.AddLine(new Point2(5, 5), new Point2(2, -3), Color.Red);
            // The union of the circle's box and the line's end points (5, 5) and (2, -3) is (-1,
            // -3) to (5, 5).
            Bounds(model, -1, -3, 5, 5);
            model.AddTextsColumn(new[] { "far", "away" }, new Point2(100, 100), 5);
            Bounds(model, -1, -3, 5, 5);
            model.AddText("x", new Point2(0, 20), 2);
            // Max y lands near 21, half the 2-unit text height above the anchor at y 20.
            Assert.InRange(model.GetModelSpaceBounds().Max.y, 20.9f, 21.1f);
            model.Clear();
            // Clear leaves the bounds as they were.
            Assert.InRange(model.GetModelSpaceBounds().Max.y, 20.9f, 21.1f);
        }

        [Fact]
        public void An_empty_drawing_still_writes_a_one_pixel_bitmap()
        {
            Assert.True(Plugin.Get<IHrnsDxfModel>().OutputToBitmap(Png));
            using (var bitmap = new Bitmap(Png))
                Assert.Equal(new Size(1, 1), bitmap.Size);
        }
    }
}
