using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Core.Exchange;
using QUADATO.Harness.Graphics.Interfaces;
using QUADATO.Harness.Graphics.Renderables;
using QUADATO.Harness.Graphics.Renderables.Common;
using QUADATO.Harness.Graphics.Renderables.Lib2D;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.Styling;
using Xunit;

namespace Tests
{
    public class ImportTests
    {
        internal static List<ImportedVectorSubSymbol> Groups(IImportedVectorSymbol symbol) =>
            ((IRenderable)symbol).Children.OfType<ImportedVectorSubSymbol>().ToList();

        internal static void Near(double expected, double actual) => Assert.InRange(actual, expected - 1e-6, expected + 1e-6);

        internal static void Near(Point3 expected, Point3 actual)
        {
            Near(expected.x, actual.x);
            Near(expected.y, actual.y);
            Near(expected.z, actual.z);
        }

        internal static IEnumerable<Point3> Samples(EntNurbsCurve curve) =>
            Enumerable.Range(0, 11).Select(i => curve.PointAt(curve.Knots.First() + (curve.Knots.Last() - curve.Knots.First()) * i / 10));

        [Fact]
        public void Import2D_gives_lines_and_arcs_in_metres_grouped_by_style()
        {
            var importer = Plugin.Get<IImportSymbol>();
            var symbol = importer.Import2D(Plugin.Data("lines.dxf"));

            Assert.Equal(ExchangeResult.Ok, importer.OperationResult);
            Assert.Equal("lines", symbol.Name);
            var groups = Groups(symbol).Cast<IImportedVectorGraphicsRenderable>().ToList();
            Assert.Equal(3, groups.Count);

            // LINE on layer WALLS: red and dashed by layer, 0.5 mm wide by layer.
            Assert.Equal(new FlexColor(System.Drawing.Color.Red), groups[0].Color);
            Assert.Equal(LPattern.pattern11, groups[0].Pattern);
            Near(0.0005, groups[0].Width);
            var line = (EntNurbsCurve)Groups(symbol)[0].Entities.Single();
            Near(new Point3(0, 0, 0), Samples(line).First());
            Near(new Point3(0.1f, 0, 0), Samples(line).Last());

            // CIRCLE in ACI 3 (green): every point 25 mm from the centre (50 mm, 50 mm).
            Assert.Equal(new FlexColor(System.Drawing.Color.Lime), groups[1].Color);
            var circle = (EntNurbsCurve)Groups(symbol)[1].Entities.Single();
            Assert.All(Samples(circle), p => Near(0.025, System.Math.Sqrt((p.x - 0.05) * (p.x - 0.05) + (p.y - 0.05) * (p.y - 0.05))));

            // ARC from 0 to 90 degrees, radius 10 mm round (200 mm, 0), 0.35 mm wide.
            Near(0.00035, groups[2].Width);
            var arc = Samples((EntNurbsCurve)Groups(symbol)[2].Entities.Single()).ToList();
            Near(new Point3(0.21f, 0, 0), arc.First());
            Near(new Point3(0.2f, 0.01f, 0), arc.Last());
        }
    }
}
