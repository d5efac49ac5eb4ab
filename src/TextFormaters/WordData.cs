/*
 * Holds one text piece's start offset, text, font, colour and spacing, with named properties over
 * the Tuple items. ComputeTextSize measures the text with the font chosen by FontMapper and scales
 * the width by that font's width factor. It returns the height negated, so adding it to a Y offset
 * moves downward.
 */
using System;
using QUADATO.Harness.Core;
using QUADATO.Harness.Graphics;
using QUADATO.Harness.Graphics.Renderables.Lib2D;
using QUADATO.Harness.MathLib.Styling;
using WW.Math;

namespace QUADATO.Harness.Exchange.DXF.TextFormaters
{
    internal class WordData : Tuple<Point3D, string, FlexFont, FlexColor, FlexSpacing>
    {
        public WordData(Point3D xyOffset, string text, FlexFont font, FlexColor color, FlexSpacing spacing) :
            base(xyOffset, text, font, color, spacing)
        {
        }


        public Point3D Offset => Item1;

        public string Text => Item2;

        public FlexFont Font => Item3;

        public FlexColor Color => Item4;

        public FlexSpacing Spacing => Item5;


        public Point3D GetTextSize()
        {
            return ComputeTextSize(Text, Font, Spacing, true, true);
        }

        /// <summary>
        /// An invalid spacing falls back to 1.25, and tight = false scales the height by the font's
        /// line-height factor. Example: a measured 10 by 4 with WidthFactor 0.8 gives (8, -4, 0).
        /// GetTextSize always measures tight, with the correction flag on.
        /// </summary>
        internal static Point3D ComputeTextSize(string text, FlexFont ff, FlexSpacing spacing, bool tight = true, bool useBulgarianCorrection = false)
        {
            FlexFont correctFont = FontMapper.MapFont(ff, text);
            System.Drawing.Font drgFont = correctFont.GetFont();
            QUADATO.Harness.MathLib.Point3 r = (QUADATO.Harness.MathLib.Point3)GraphUtil.GetTextSize(text,
                drgFont, spacing.IsValid ? spacing.Spacing : 1.25F, useBulgarianCorrection);
            r.x *= (float)correctFont.WidthFactor;
            if (!tight)
            {
                r.y *= GraphUtil.GetLineHeightFac(drgFont);
            }


            return new Point3D(r.x, -r.y, 0);
        }
    }
}
