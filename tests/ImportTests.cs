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
    

        [Fact]
        public void Import2D_gives_every_entity_kind_with_its_styles()
        {
            var importer = Plugin.Get<IImportSymbol>();
            var groups = Groups(importer.Import2D(Plugin.Data("all.dxf")));
            Assert.Equal(ExchangeResult.Ok, importer.OperationResult);
            var all = groups.SelectMany(g => g.Entities.Select(e => new { g, e })).ToList();
            T Single<T>(System.Func<T, bool> where) where T : BaseEntity => all.Select(x => x.e).OfType<T>().Single(where);
            ImportedVectorSubSymbol GroupOf(BaseEntity e) => all.Single(x => x.e == e).g;

            // ACAD_SORTENTS puts the true-colour circle before the line that comes first in the file.
            var circle = (EntNurbsCurve)groups[0].Entities.Single();
            Assert.Equal(new FlexColor(System.Drawing.Color.FromArgb(0x12, 0x34, 0x56)), ((IImportedVectorGraphicsRenderable)groups[0]).Color);
            Assert.All(Samples(circle), p => Near(0.025, System.Math.Sqrt((p.x - 0.05) * (p.x - 0.05) + (p.y - 0.05) * (p.y - 0.05))));

            // ELLIPSE: half of a 20 x 10 mm ellipse round (300 mm, 0).
            var ellipse = Samples(Single<EntNurbsCurve>(c => Near(c.ControlPoints[0], 0.32f, 0))).ToList();
            Near(new Point3(0.3f, 0.01f, 0), ellipse[5]);
            Near(new Point3(0.28f, 0, 0), ellipse.Last());

            // LWPOLYLINE: a semicircle bulge, then straight closed segments, 2 mm constant width.
            var lw = Single<EntPolyLine>(p => Near(p.Points[0], 0.01f, 0.1f));
            Assert.Equal(3, lw.Points.Count);
            Near(0.002, ((IImportedVectorGraphicsRenderable)GroupOf(lw)).Width);
            Near(new Point3(0.005f, 0.095f, 0), Samples(Single<EntNurbsCurve>(c => Near(c.ControlPoints[0], 0, 0.1f))).ElementAt(5));

            // POLYLINE 2D closed, 3D flattened, SPLINE by control points (weights 1 where none are given) and by fit points, 3DFACE closed.
            Assert.Equal(4, Single<EntPolyLine>(p => Near(p.Points[0], 0, 0.2f)).Points.Count);
            Near(new Point3(0.01f, 0.3f, 0), Single<EntPolyLine>(p => Near(p.Points[0], 0, 0.3f)).Points[1]);
            Assert.Equal(new[] { 1f, 0.5f, 1f }, Single<EntNurbsCurve>(c => Near(c.ControlPoints[0], 0, 0.4f)).Weights);
            Assert.Equal(new[] { 1f, 1f, 1f, 1f }, Single<EntNurbsCurve>(c => Near(c.ControlPoints[0], 0, 0.45f)).Weights);
            Assert.Equal(4, Single<EntPolyLine>(p => Near(p.Points[0], 0, 0.5f)).Points.Count);
            var face = Single<EntPolyLine>(p => Near(p.Points[0], 0, 0.8f));
            Assert.Equal(5, face.Points.Count);
            // The 3DFACE after the POINT has the marker's colour and width but stays out of its group.
            Assert.False(((IImportedVectorGraphicsRenderable)GroupOf(face)).MarkerVisible);

            // TEXT: %%U underlines, %%D is the degree sign, rotated a quarter turn; Middle centres on point 2.
            var ab = Single<EntText>(t => t.Text == "AB\u00b0");
            Assert.True(ab.Font.Underlined);
            Near(System.Math.PI / 2, ab.Direction);
            Near(new Point3(-0.005f, 0.6f, 0), ab.Position);
            var mid = Single<EntText>(t => t.Text == "mid");
            Near(0.6525, mid.Position.y);

            // MTEXT: \C1; gives red inside its group only; LEADER ends at its MTEXT's insertion point.
            Assert.Equal(BaseEntity.Aci2FlexColor(1), ((IImportedVectorTextRenderable)GroupOf(Single<EntText>(t => t.Text == "red"))).Color);
            Near(new Point3(0.02f, 1.11f, 0), Single<EntLeader>(l => true).Vertices.Last());

            // POINT as a circle marker; HATCH with a predefined pattern and a solid one with edge boundaries.
            Assert.Equal(MSymbol.Circle, ((IImportedVectorGraphicsRenderable)GroupOf(Single<EntMarker>(m => true))).MarkerSymbol);
            Assert.Equal(FPattern.horizontal, Single<EntFill>(f => f.FillStyle.Pattern != FPattern.solid).FillStyle.Pattern);
            var solid = Single<EntFill>(f => f.FillStyle.Pattern == FPattern.solid).Boundaries.Single();
            Assert.Contains(solid, p => p.x < -0.0024f);

            // DIMENSION: the measured "<>" in millimetres, aligned and horizontal.
            Assert.Equal(new[] { "100mm", "L=100mm" }, all.Select(x => x.e).OfType<EntDimLine>().Select(d => d.Text));

            // INSERT of a nested block, scaled 2 and turned 90 degrees at (100, 1400); the blue circle in it.
            var inner = Single<EntNurbsCurve>(c => Near(c.ControlPoints[0], 0.1f, 1.4f) && c.Degree == 1);
            Near(new Point3(0.1f, 1.42f, 0), Samples(inner).Last());
            Assert.Equal(BaseEntity.Aci2FlexColor(5), ((IImportedVectorGraphicsRenderable)GroupOf(Single<EntNurbsCurve>(c => Near(c.ControlPoints[0], 0.1f, 1.41f)))).Color);
            Near(new Point3(0.04f, 1.5f, 0), Samples(Single<EntNurbsCurve>(c => Near(c.ControlPoints[0], 0, 1.5f))).Last());

            // Lines on an off layer, on a frozen layer and marked invisible are kept but hidden.
            Assert.Equal(3, all.Count(x => !x.e.Visible));
        }

        private static bool Near(Point3 p, float x, float y) => System.Math.Abs(p.x - x) < 1e-6 && System.Math.Abs(p.y - y) < 1e-6;
    }
}
