// Stand-in for the host application's DXF renderer: colour swapping and drawing a renderable tree into a CAD model.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using QUADATO.Harness.Graphics.Renderables;
using QUADATO.Harness.Graphics.Renderables.Common;
using QUADATO.Harness.Graphics.Renderables.Lib2D;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.DataHolders;
using QUADATO.Harness.MathLib.Styling;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Tables;
using WW.Math;

namespace QUADATO.Harness.Graphics.DXF
{
    public static class DxfLibrary
    {
        private const double Mm = 1000;

        /// <summary>Pure black becomes pure white and the other way round, keeping alpha; other colours stay.</summary>
        public static FlexColor SwapBlackWhite(FlexColor c)
        {
            Color col = c.ToColor();
            int rgb = col.ToArgb() & 0xFFFFFF;
            if (c == FlexColor.Invalid || (rgb != 0 && rgb != 0xFFFFFF))
            {
                return c;
            }
            byte v = (byte)(rgb == 0 ? 255 : 0);
            return new FlexColor(Color.FromArgb(col.A, v, v, v));
        }

        /// <summary>
        /// Adds the entities of every node that needs an update (or lies below one that does) to the model in
        /// millimetres, in its group's colour, width and line pattern; then raises the node's Updated event and
        /// clears its update flag. Arcs and elliptical arcs stored inside fills are not drawn.
        /// </summary>
        public static void RenderToModel(IRenderable root, DxfModel model)
        {
            model.Header.InsUnits = DrawingUnits.Millimeters;
            Render(root, model, false);
        }

        private static void Render(IRenderable node, DxfModel model, bool force)
        {
            bool draw = force || node._needUpdate != default(RenderableUpdateType);
            if (draw && node is ImportedVectorSubSymbol group)
            {
                foreach (BaseEntity e in group.Entities.Where(e => e.Visible))
                {
                    foreach (DxfEntity de in Convert(e))
                    {
                        Style(de, group, model);
                        model.Entities.Add(de);
                    }
                }
            }
            foreach (IRenderable child in node.Children.ToList())
            {
                Render(child, model, draw);
            }
            if (draw)
            {
                node._needUpdate = default(RenderableUpdateType);
                node.Dirty = false;
                node.RaiseUpdated();
            }
        }

        private static void Style(DxfEntity de, ImportedVectorSubSymbol group, DxfModel model)
        {
            de.Layer = model.Layers.FirstOrDefault();
            FlexColor color = FlexColor.Invalid;
            LPattern pattern = LPattern.pattern1;
            if (group is IImportedVectorGraphicsRenderable g)
            {
                color = g.Color;
                pattern = g.Pattern;
                de.LineWeight = (short)Math.Round(Math.Min(211, g.Width * Mm * 100));
            }
            else if (group is IImportedVectorTextRenderable t)
            {
                color = t.Color;
            }
            if (color != FlexColor.Invalid)
            {
                Color c = color.ToColor();
                de.Color = EntityColor.CreateFromRgb(c.R, c.G, c.B);
                if (c.A < 255)
                {
                    de.Transparency = new Transparency(c.A);
                }
            }
            // Pattern names are written as line type names, which the importer maps back.
            string ltName = pattern == LPattern.pattern1 || pattern == LPattern.none ? "Continuous" : pattern.ToString();
            de.LineType = model.LineTypes.FirstOrDefault(lt => lt.Name == ltName);
            if (de.LineType == null)
            {
                de.LineType = new DxfLineType { Name = ltName };
                model.LineTypes.Add(de.LineType);
            }
        }

        private static IEnumerable<DxfEntity> Convert(BaseEntity e)
        {
            switch (e)
            {
                case EntNurbsCurve n:
                    var spline = new DxfSpline { Degree = n.Degree };
                    spline.ControlPoints.AddRange(n.ControlPoints.Select(P));
                    spline.Weights.AddRange(n.Weights.Select(w => (double)w));
                    spline.Knots.AddRange(n.Knots.Select(k => (double)k));
                    if (n.Weights.Any(w => w != 1))
                    {
                        spline.Flags |= SplineFlags.Rational;
                    }
                    return new[] { spline };
                case EntPolyLine p:
                    return new[] { Polyline(p.Points) };
                case EntLeader l:
                    return new[] { Polyline(l.Vertices) };
                case EntLWPolyLine lw:
                    return lw.Polylines.Select(Polyline).Concat(lw.Arcs.Select(a =>
                        Ellipse(new ElArcVals(a.Center, new Vector3(a.Radius, 0, 0), new Vector3(0, a.Radius, 0), a.Start, a.End))));
                case EntEllipticalArc a:
                    return new[] { Ellipse(a.Vals) };
                case EntLine line:
                    return new[] { new DxfLine(P(line.Start), P(line.End)) };
                case EntText t:
                    return new[] { Text(t.Text, t.Position, t.Font, t.Direction) };
                case EntMarker m:
                    return new[] { new DxfPoint { Position = P(m.Position), Thickness = m.Size * Mm } };
                case EntFill f:
                    return new[] { Hatch(f) };
                case EntDimLine d:
                    return DimLines(d);
            }
            return Enumerable.Empty<DxfEntity>();
        }

        private static Point3D P(Point3 p) => new Point3D(p.x * Mm, p.y * Mm, p.z * Mm);

        private static DxfEntity Polyline(IEnumerable<Point3> points)
        {
            var pl = new DxfPolyline3D();
            pl.Vertices.AddRange(points.Select(p => new DxfVertex3D { X = p.x * Mm, Y = p.y * Mm, Z = p.z * Mm }));
            return pl;
        }

        /// <summary>A mirrored arc (minor axis clockwise from the major one) is turned into the counter-clockwise form.</summary>
        private static DxfEntity Ellipse(ElArcVals v)
        {
            Vector3 u = v.MajorAxis, w = v.MinorAxis;
            double major = Math.Sqrt(u.x * u.x + u.y * u.y + u.z * u.z);
            double minor = Math.Sqrt(w.x * w.x + w.y * w.y + w.z * w.z);
            bool mirrored = u.x * w.y - u.y * w.x < 0;
            double start = 2 * Math.PI * (mirrored ? -v.End : v.Start);
            double end = 2 * Math.PI * (mirrored ? -v.Start : v.End);
            bool full = Math.Abs(v.End - v.Start) < 1e-9;
            return new DxfEllipse
            {
                Center = P(v.Center),
                MajorAxisEndPoint = new Vector3D(u.x * Mm, u.y * Mm, u.z * Mm),
                MinorToMajorRatio = major > 0 ? minor / major : 1,
                StartParameter = full ? 0 : WrapAngle(start),
                EndParameter = full ? 2 * Math.PI : WrapAngle(end),
            };
        }

        private static double WrapAngle(double a) => MathLib.Utils.AngleUtils.AngleWrapTo2Pi(a);

        /// <summary>The text's position is the top-left corner; the DXF text sits on its baseline, one height lower.</summary>
        private static DxfText Text(string text, Point3 topLeft, FlexFont font, double direction)
        {
            font = FontMapper.MapFont(FlexFont.CorrectIvalidFont(font), text);
            double h = font.Size * 0.0254 / 72;
            var pos = new Point3((float)(topLeft.x + h * Math.Sin(direction)), (float)(topLeft.y - h * Math.Cos(direction)), topLeft.z);
            var style = new DxfTextStyle
            {
                Name = font.FamilyName,
                FontFamily = new FontFamily(font.FamilyName),
                FontStyle = (font.Bold ? FontStyle.Bold : 0) | (font.Italic ? FontStyle.Italic : 0),
            };
            return new DxfText(text, P(pos)) { Height = h * Mm, Rotation = direction, WidthFactor = font.WidthFactor, Style = style };
        }

        private static DxfEntity Hatch(EntFill f)
        {
            FPattern fp = f.FillStyle.Pattern;
            bool solid = fp == FPattern.none || fp == FPattern.undefined || fp == FPattern.solid;
            var hatch = new DxfHatch();
            if (!solid)
            {
                hatch.Name = "HEXPATTERN:" + fp;
                hatch.HatchPatternType = HatchPatternType.Custom;
                hatch.Pattern = Pattern(fp);
            }
            for (int i = 0; i < f.Boundaries.Count; i++)
            {
                var pl = new DxfHatch.BoundaryPath.Polyline();
                pl.Vertices.AddRange(f.Boundaries[i].Select(p => new DxfHatch.BoundaryPath.Polyline.Vertex { X = p.x * Mm, Y = p.y * Mm }));
                hatch.BoundaryPaths.Add(new DxfHatch.BoundaryPath { Flags = f.OuterIndices.Contains(i) ? 3 : 2, PolylineData = pl });
            }
            return hatch;
        }

        /// <summary>Hatch lines 2.5 mm apart.</summary>
        private static DxfPattern Pattern(FPattern fp)
        {
            int[] angles = fp == FPattern.vertical ? new[] { 90 }
                : fp == FPattern.forwardDiagonal || fp == FPattern.forwardDiagonalHalf ? new[] { 135 }
                : fp == FPattern.backDiagonal || fp == FPattern.backDiagonalHalf ? new[] { 45 }
                : fp == FPattern.crossDiagonal ? new[] { 45, 135 }
                : fp == FPattern.quarter ? new[] { 0, 90 } : new[] { 0 };
            var pattern = new DxfPattern();
            foreach (double a in angles.Select(deg => deg * Math.PI / 180))
            {
                pattern.Lines.Add(new DxfPattern.Line { Angle = a, Offset = new Vector2D(-Math.Sin(a) * 2.5, Math.Cos(a) * 2.5) });
            }
            return pattern;
        }

        /// <summary>The dimension line through the text middle (parallel to P1-P2, or horizontal or vertical), the extension lines to it, and the text.</summary>
        private static IEnumerable<DxfEntity> DimLines(EntDimLine d)
        {
            double rot = d.ComputeTextRotation(), c = Math.Cos(rot), s = Math.Sin(rot);
            Point3 m = d.TextMiddle;
            Func<Point3, Point3> foot = p =>
            {
                double off = (m.x - p.x) * -s + (m.y - p.y) * c;
                return new Point3((float)(p.x - s * off), (float)(p.y + c * off), p.z);
            };
            Point3 d1 = foot(d.P1), d2 = foot(d.P2);
            var result = new List<DxfEntity> { new DxfLine(P(d1), P(d2)) };
            if (!d1.Equals(d.P1))
            {
                result.Add(new DxfLine(P(d.P1), P(d1)));
            }
            if (!d2.Equals(d.P2))
            {
                result.Add(new DxfLine(P(d.P2), P(d2)));
            }
            DxfText text = Text(d.Text, m, d.Font, rot);
            text.HorizontalAlignment = TextHorizontalAlignment.Middle;
            text.VerticalAlignment = TextVerticalAlignment.Middle;
            text.AlignmentPoint1 = text.AlignmentPoint2 = P(m);
            result.Add(text);
            return result;
        }
    }
}
