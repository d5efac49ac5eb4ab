/*
 * Checks the DXF mapping rules one at a time on WW.Cad model objects built in memory, without
 * reading a file, except in the units test. The formatter helpers place text at the origin,
 * aligned top-left, in ACI colour 3 and the shared font, then read the pieces back out. Each
 * inline code is expected to end a piece, and brace groups limit a code to the text inside them.
 * The DxfUtils tests build an entity with a layer and a block and check how "by layer" and "by
 * block" values resolve, and how hatches, units and draw order map.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using QUADATO.Harness.Exchange.DXF;
using QUADATO.Harness.Exchange.DXF.TextFormaters;
using QUADATO.Harness.Graphics.Renderables.Lib2D;
using QUADATO.Harness.MathLib.Styling;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Objects;
using WW.Cad.Model.Tables;
using WW.Math;
using Xunit;

namespace Tests
{
    public class ImportRuleTests
    {
        /// <summary>
        /// The base height of 10 is the value the height codes scale from, so \H2x is expected to
        /// give 20.
        /// </summary>
        private static readonly FlexFont Font = new FlexFont("DejaVu Sans", 10, false, false, false);

        /// <summary>
        /// Returns each text piece paired with its colour, in the formatter's order.
        /// </summary>
        private static KeyValuePair<EntText, FlexColor>[] MTextPieces(string text) =>
            new MTextFormater(Point3D.Zero, text, BaseEntity.Aci2FlexColor(3), Font, FlexSpacing.Default, TxtVLocation.Top, TxtHLocation.Left, 0, 1)
                .Texts.ToArray();

        private static EntText[] MText(string text) => MTextPieces(text).Select(p => p.Key).ToArray();

        /// <summary>
        /// Keeps only the text pieces of the plain TEXT formatter and drops their colours.
        /// </summary>
        private static EntText[] Text(string text) =>
            new TextFormater(Point3D.Zero, text, BaseEntity.Aci2FlexColor(3), Font, TxtVLocation.Top, TxtHLocation.Left, 0, 1).Texts.Keys.ToArray();

        [Fact]
        public void Mtext_codes_set_colour_font_height_width_and_underline_within_their_group()
        {
            // Inside the braces, \C1; gives ACI 1; after the closing brace the colour goes back to
            // the base ACI 3, and \P moves the next piece down to a smaller y.
            var texts = MTextPieces("{\\C1;red}\\Pnext");
            Assert.Equal(BaseEntity.Aci2FlexColor(1), texts[0].Value);
            Assert.Equal(BaseEntity.Aci2FlexColor(3), texts[1].Value);
            Assert.True(texts[1].Key.Position.y < texts[0].Key.Position.y);

            // In \f, the b1 and i0 flags after the font name set bold on and italic off.
            Assert.True(MText("\\fDejaVu Sans|b1|i0;bold").Single().Font.Bold);
            // \H with an x suffix multiplies the base height: 10 × 2 = 20.
            Assert.Equal(20, MText("\\H2x;big").Single().Font.Size, 3);
            Assert.Equal(0.5, MText("\\W0.5;narrow").Single().Font.WidthFactor, 3);
            // \L turns underline on and \l turns it off; the braces end the first underline before
            // "plain".
            var underline = MText("{\\Lunder}\\lplain");
            Assert.True(underline[0].Font.Underlined);
            Assert.False(underline[1].Font.Underlined);
            var words = MText("First line\\PSecond {\\Ltext}");
            // Inside one piece, \P becomes Environment.NewLine; the group with \L starts a second
            // piece.
            Assert.Equal(new[] { "First line" + System.Environment.NewLine + "Second ", "text" }, words.Select(t => t.Text));
            Assert.True(words[1].Font.Underlined);
            // %%C, %%D and %%P, and the \U+ escape, are each replaced by their single character.
            Assert.Equal("\u00f81 \u00b0 \u00b1 \u00b0", MText("%%C1 %%D %%P \\U+00B0").Single().Text);
            // GetText strips the codes and turns \P into a bare "\n", not Environment.NewLine.
            Assert.Equal("a\nb", MTextFormater.GetText("{\\C1;a}\\Pb"));
            // \pi2.5; indents the paragraph, so the piece starts at x = 2.5.
            var indented = MText("\\pi2.5;Indented").Single();
            Assert.Equal("Indented", indented.Text);
            Assert.Equal(2.5, indented.Position.x, 3);
            // The inner group takes the outer colour 1 and adds underline only for "b"; after the
            // outer brace closes, "d" is back to colour 3 without underline.
            var nested = MTextPieces("{\\C1;a{\\Lb}c}d");
            Assert.Equal(new[] { "a", "b", "c", "d" }, nested.Select(t => t.Key.Text));
            Assert.Equal(new[] { 1, 1, 1, 3 }.Select(c => BaseEntity.Aci2FlexColor((short)c)), nested.Select(t => t.Value));
            Assert.Equal(new[] { false, true, false, false }, nested.Select(t => t.Key.Font.Underlined));
        }

        [Fact]
        public void Text_percent_codes_take_either_case_and_percent_u_toggles_underline_for_the_rest()
        {
            // Lowercase %%c is expected to map the same as %%C.
            Assert.Equal("Plan \u00f820 room", Text("Plan %%c20 room").Single().Text);
            // %%U splits the text and underlines everything after it; the second piece sits
            // further right.
            var texts = Text("ab%%Ucd");
            Assert.Equal(new[] { "ab", "cd" }, texts.Select(t => t.Text));
            Assert.False(texts[0].Font.Underlined);
            Assert.True(texts[1].Font.Underlined);
            Assert.True(texts[1].Position.x > texts[0].Position.x);
            // A trailing %% with no code letter after it is dropped.
            Assert.Equal(new[] { "ab" }, Text("ab%%").Select(t => t.Text));
            // %%O splits the text the same way; the test does not check any overline state.
            Assert.Equal(new[] { "ab", "cd" }, Text("ab%%Ocd").Select(t => t.Text));
        }

        [Fact]
        public void Line_types_map_by_name_by_layer_and_by_block()
        {
            var layer = new DxfLayer { Name = "L", LineType = new DxfLineType { Name = "HIDDEN" } };
            var block = new DxfBlock { BlockBegin = new DxfBlockBegin { LineType = new DxfLineType { Name = "DOT" } } };
            // The entity carries the given line-type name; the layer stands behind ByLayer
            // (HIDDEN) and the block behind ByBlock (DOT).
            LPattern Pattern(string name) => DxfUtils.GetPattern(new DxfLine { Layer = layer, LineType = new DxfLineType { Name = name } }, block);

            // ByLayer resolves through HIDDEN and ByBlock through DOT. A name of the form
            // PatternNN maps straight to that pattern, and an unknown name falls back to pattern1,
            // the same as Continuous.
            Assert.Equal(LPattern.pattern11, Pattern("ByLayer"));
            Assert.Equal(LPattern.pattern16, Pattern("ByBlock"));
            Assert.Equal(LPattern.pattern13, Pattern("CENTER"));
            Assert.Equal(LPattern.pattern21, Pattern("Pattern21"));
            Assert.Equal(LPattern.pattern1, Pattern("Continuous"));
            Assert.Equal(LPattern.pattern1, Pattern("UNKNOWN"));
            // A leader with an unnamed line type, and no block, gets pattern25.
            Assert.Equal(LPattern.pattern25, DxfUtils.GetPattern(new DxfLeader { LineType = new DxfLineType() }, null));
        }

        [Fact]
        public void Hatch_patterns_map_by_predefined_name_custom_name_and_line_angles()
        {
            // Each angle given adds one pattern line to the hatch; with no angles, the hatch has
            // no Pattern at all.
            FPattern Fill(string name, HatchPatternType type, params double[] angles)
            {
                var hatch = new DxfHatch { Name = name, HatchPatternType = type };
                if (angles.Length > 0)
                {
                    hatch.Pattern = new DxfPattern();
                    hatch.Pattern.Lines.AddRange(angles.Select(a => new DxfPattern.Line { Angle = a }));
                }
                return DxfUtils.GetFillPattern(hatch);
            }

            // A known predefined name maps by name, and an unknown predefined name falls back to
            // crossDiagonal.
            Assert.Equal(FPattern.forwardDiagonalHalf, Fill("ANSI37", HatchPatternType.Predefined));
            Assert.Equal(FPattern.quarter, Fill("dots", HatchPatternType.Predefined));
            Assert.Equal(FPattern.crossDiagonal, Fill("NOSUCH", HatchPatternType.Predefined));
            // A user-defined hatch with no pattern lines is solid. A custom name with the suffix
            // ":Vertical" picks vertical. One line at 0 gives horizontal and one at π/2 gives
            // vertical. The pairs (0, π/2) and (π/4, 3π/4) give forwardDiagonalHalf and
            // backDiagonalHalf.
            Assert.Equal(FPattern.solid, Fill("USER", HatchPatternType.UserDefined));
            Assert.Equal(FPattern.vertical, Fill("HEXPATTERN:Vertical", HatchPatternType.Custom, 0));
            Assert.Equal(FPattern.horizontal, Fill("USER", HatchPatternType.UserDefined, 0));
            Assert.Equal(FPattern.vertical, Fill("USER", HatchPatternType.UserDefined, System.Math.PI / 2));
            Assert.Equal(FPattern.forwardDiagonalHalf, Fill("USER", HatchPatternType.UserDefined, 0, System.Math.PI / 2));
            Assert.Equal(FPattern.backDiagonalHalf, Fill("USER", HatchPatternType.UserDefined, System.Math.PI / 4, 3 * System.Math.PI / 4));
        }

        [Fact]
        public void Colours_and_line_weights_resolve_by_layer_and_by_block_and_invert_black_and_white()
        {
            var layer = new DxfLayer { Name = "L", Color = EntityColor.CreateFromRgb(ColorType.ByColorIndex, 1), LineWeight = 50 };
            var block = new DxfBlock { BlockBegin = new DxfBlockBegin { Color = EntityColor.CreateFromRgb(ColorType.ByColorIndex, 5), LineWeight = 70 } };
            // The swap flag asks for black and white to be turned into each other.
            FlexColor ColorOf(EntityColor c, bool swap = false) => DxfUtils.GetColor(new DxfLine { Color = c, Layer = layer }, block, swap);
            // The 0.001 factor turns millimetres into metres; a line weight is in hundredths of a
            // millimetre, so 50 becomes 0.5 mm and then 0.0005 m.
            double WidthOf(short lw) => DxfUtils.GetWidth(new DxfLine { LineWeight = lw, Layer = layer }, block, 0.001);

            // ByLayer gives the layer's ACI 1, ByBlock the block's ACI 5, None gives Invalid, and
            // plain RGB passes through. With swap, RGB black becomes white and ACI 7 becomes
            // black, but MTEXT in ACI 7 keeps its own colour.
            Assert.Equal(BaseEntity.Aci2FlexColor(1), ColorOf(EntityColor.ByLayer));
            Assert.Equal(BaseEntity.Aci2FlexColor(5), ColorOf(EntityColor.ByBlock));
            Assert.Equal(FlexColor.Invalid, ColorOf(EntityColor.None));
            Assert.Equal(new FlexColor(Color.FromArgb(1, 2, 3)), ColorOf(EntityColor.CreateFromRgb(1, 2, 3)));
            Assert.Equal(new FlexColor(Color.FromArgb(255, 255, 255)), ColorOf(EntityColor.CreateFromRgb(0, 0, 0), true));
            Assert.Equal(new FlexColor(Color.FromArgb(0, 0, 0)), ColorOf(EntityColor.CreateFromRgb(ColorType.ByColorIndex, 7), true));
            Assert.Equal(BaseEntity.Aci2FlexColor(7), DxfUtils.GetColor(new DxfMText { Color = EntityColor.CreateFromRgb(ColorType.ByColorIndex, 7) }, null, true));

            // -1 takes the layer's 50 (0.0005), -2 the block's 70 (0.0007), -3 gives 0, and 20
            // gives 0.0002; a point's Thickness of 4 comes back unscaled.
            Assert.Equal(0.0005, WidthOf(-1), 9);
            Assert.Equal(0.0007, WidthOf(-2), 9);
            Assert.Equal(0, WidthOf(-3));
            Assert.Equal(0.0002, WidthOf(20), 9);
            Assert.Equal(4, DxfUtils.GetWidth(new DxfPoint { Thickness = 4 }, null, 0.001));
        }

        [Fact]
        public void Visibility_needs_the_entity_and_its_layer_on_and_not_frozen_with_layer_0_taking_the_block_layer()
        {
            // This layer, left with its defaults, acts as layer 0, the one that takes the block's
            // layer.
            var zero = new DxfLayer();
            var off = new DxfLayer { Name = "OFF", Enabled = false };
            var block = new DxfBlock { BlockBegin = new DxfBlockBegin { Layer = off } };

            Assert.True(DxfUtils.GetVisibility(new DxfLine { Layer = zero }, null));
            Assert.False(DxfUtils.GetVisibility(new DxfLine { Layer = zero, Visible = false }, null));
            Assert.False(DxfUtils.GetVisibility(new DxfLine { Layer = new DxfLayer { Name = "F", Frozen = true } }, null));
            // The line is on layer 0 inside a block whose BlockBegin is on the off layer, so it is
            // hidden.
            Assert.False(DxfUtils.GetVisibility(new DxfLine { Layer = zero }, block));
        }

        [Fact]
        public void Units_scale_to_metres_and_a_drawing_without_units_reads_as_millimetres()
        {
            // Feet and miles scale to metres; Unitless returns the fallback factor passed in.
            Assert.Equal(0.3048, DxfUtils.GetScaleFromUnit(DrawingUnits.Feet, 1), 12);
            Assert.Equal(1609.344, DxfUtils.GetScaleFromUnit(DrawingUnits.Miles, 1), 9);
            Assert.Equal(0.5, DxfUtils.GetScaleFromUnit(DrawingUnits.Unitless, 0.5));

            string path = System.IO.Path.GetTempFileName() + ".dxf";
            // The file has no header units, and the line runs to x = 1000; ending at x = 1 below
            // means the coordinates were read as millimetres.
            System.IO.File.WriteAllText(path, "0\nSECTION\n2\nENTITIES\n0\nLINE\n8\n0\n10\n0\n20\n0\n30\n0\n11\n1000\n21\n0\n31\n0\n0\nENDSEC\n0\nEOF\n");
            var curve = (EntNurbsCurve)ImportTests.Groups(Plugin.Get<QUADATO.Harness.Graphics.Interfaces.IImportSymbol>().Import2D(path))[0].Entities[0];
            ImportTests.Near(1, ImportTests.Samples(curve).Last().x);
        }

        [Fact]
        public void Draw_order_puts_sorted_entities_first_by_sort_handle_then_the_rest_in_block_order()
        {
            // The extension dictionary holds the ACAD_SORTENTS table that GetEntities looks for.
            var block = new DxfBlock { ExtensionDictionary = new DxfDictionary() };
            var a = new DxfLine();
            var b = new DxfCircle();
            var c = new DxfPoint();
            block.Entities.AddRange(new DxfEntity[] { a, b, c });
            var sort = new DxfSortEntsTable();
            // Only b and c get sort handles (4 and 9); a has none.
            sort.EntitySortWrappers.Add(new DxfEntitySortWrapper(c, 9));
            sort.EntitySortWrappers.Add(new DxfEntitySortWrapper(b, 4));
            block.ExtensionDictionary.Entries["ACAD_SORTENTS"] = sort;

            var ordered = DxfUtils.GetEntities(block);
            // Sorted entities come first by handle (b, then c), then a in block order, which gets
            // priority 3.
            Assert.Equal(new DxfEntity[] { b, c, a }, ordered.Select(t => (DxfEntity)t));
            Assert.Equal(new ulong[] { 4, 9, 3 }, ordered.Select(t => t.Priority));
        }
    }
}
