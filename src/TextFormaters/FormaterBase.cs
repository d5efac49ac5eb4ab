/*
 * Turns one text string into positioned, coloured text entities. A subclass's TransferToTexts
 * parses the string into WordData pieces, each with its own offset, font and colour.
 * TransferToText then groups the pieces into lines by their Y offset and aligns the lines
 * vertically and horizontally. It then rotates each offset by the text direction and moves it to
 * the insertion point. The result is built on the first read of Texts and kept, so later changes
 * to the protected fields do not alter it. TranslateUnicodeChars is a shared helper that
 * subclasses call before they parse.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Exchange;
using QUADATO.Harness.Graphics;
using QUADATO.Harness.Graphics.Renderables.Lib2D;
using QUADATO.Harness.MathLib.Styling;
using WW.Math;

namespace QUADATO.Harness.Exchange.DXF.TextFormaters
{
    internal abstract class FormaterBase
    {
        private Dictionary<EntText, FlexColor> _texts;

        protected string _text;
        protected Point3D _xy;
        protected FlexColor _defColor;
        protected FlexFont _defFont;
        protected double _scaleFac;
        protected TxtHLocation _hLocation;
        protected TxtVLocation _vLocation;
        protected double _dir;
        protected FlexSpacing _spacing;

        /// <summary>
        /// Implementations set each piece's Offset, and the ref xyOffset carries the running
        /// position from one piece to the next; pieces with exactly equal Offset.Y end up in one
        /// line.
        /// </summary>
        protected abstract List<WordData> TransferToTexts(string srcText, FlexColor color, FlexFont font,
            double scaleFactor, ref Point3D xyoffset, bool lineBreakFollows);


        protected FormaterBase(Point3D xy, string text, FlexColor defColor, FlexFont defFont,
            TxtVLocation vLocation, TxtHLocation hLocation, double dir,
            double scaleFac, FlexSpacing spacing)
        {
            _dir = dir;
            _vLocation = vLocation;
            _hLocation = hLocation;
            _scaleFac = scaleFac;
            _defFont = defFont;
            _defColor = defColor;
            _xy = xy;
            _text = text;
            _spacing = spacing;
        }


        public Dictionary<EntText, FlexColor> Texts => _texts ?? (_texts = TransferToText(_text, _defColor, _defFont, _scaleFac, _vLocation, _hLocation));

        private Dictionary<EntText, FlexColor> TransferToText(string srcText, FlexColor color, FlexFont font,
            double scaleFactor, TxtVLocation valign, TxtHLocation halign)
        {
            Point3D xyOffset = Point3D.Zero;
            // Parsing starts at the origin; the insertion point _xy is added only after rotation.
            List<WordData> texts = TransferToTexts(srcText, color, font, scaleFactor, ref xyOffset, false);
            // Trailing pieces that are empty or only whitespace would otherwise count toward line
            // width and height.
            RemoveEmptyTextsAtEnd(texts);

            //ok, now we need to arrange the text to proper location...
            //get all texts, split into lines by offset and calculate base offsets
            List<LineData> lines = texts.GroupBy(wd => wd.Offset.Y).Select(g => new LineData(g)).ToList();

            //compute final width/height of entire text
            double w = lines.Select(l => l.Width).Prepend(0).Max();
            // Prepend(0) on the line above keeps Max from throwing when no pieces are left. The
            // heights are summed because the lines stack.
            double h = lines.Select(l => l.Height).Sum();

            //adjust each line by enum
            Logger.WriteVerbose("MText size W: {0:0.00}mm H: {1:0.00}mm".FormatMe(w * 1000, h * 1000));
            // ComputeTextSize returns heights negated, so each line break moves the position down.
            // Top therefore lifts the block by its full height and Center by half; Bottom and any
            // other value leave it in place. Example: h = 0.01 with Center gives baseOffset.Y =
            // 0.005.
            Point3D baseOffset = Point3D.Zero;
            switch (valign)
            {
                case TxtVLocation.Top:
                    baseOffset.Y = h;
                    break;
                case TxtVLocation.Center:
                    baseOffset.Y = 0.5 * h;
                    break;
                default:
                    baseOffset.Y = 0;
                    break;
            }

            switch (halign)
            {
                case TxtHLocation.Center:
                    lines.ForEach(ld => ld.OffsetX = (-0.5) * ld.Width);
                    break;
                case TxtHLocation.Right:
                    lines.ForEach(ld => ld.OffsetX = (-1) * ld.Width);
                    break;
            }

            Dictionary<EntText, FlexColor> textList = new Dictionary<EntText, FlexColor>();
            // _dir becomes the Z component of a rotation vector. The rotation acts on the aligned
            // offset before the insertion point is added, so the whole block turns about _xy.
            WW.Math.Matrix4D rotation = DxfUtils.ToMatrix4D(QUADATO.Harness.MathLib.Matrix4.FromRotation(QUADATO.Harness.MathLib.Vector3.UnitZ * (float) _dir));
            foreach (LineData line in lines)
            {
                Point3D offset = DxfUtils.Point3DAdd(baseOffset,line.Offset);
                foreach (WordData wd in line)
                {
                    QUADATO.Harness.MathLib.Vector3 size = GraphUtil.GetTextSize(wd.Text,
                        FontMapper.MapFont(wd.Font, wd.Text).GetFont(), _spacing.Spacing, true);
                    // Only X comes from the piece's own offset. Its Y is replaced by the line
                    // offset, which is the first piece's Y, so every piece in a line shares one
                    // baseline.
                    Point3D xy = wd.Offset;
                    xy.Y = 0;
                    xy = DxfUtils.Point3DAdd(xy, offset);
                    xy = rotation.Transform(xy);
                    xy = DxfUtils.Point3DAdd(xy, _xy);

                    size.x *= (float) wd.Font.WidthFactor;
                    // Each piece is placed as left and bottom aligned, because alignment is
                    // already done through the offsets. The requested horizontal alignment is
                    // still passed to the entity by name, so each TxtHLocation value used must
                    // have a TxtAlignment of the same name, or Enum.Parse throws.
                    EntText t = new EntText(EntText.GetTextPosByAlignment(size, DxfUtils.ToPoint3(xy), (float) this._dir, TxtHLocation.Left, TxtVLocation.Bottom), wd.Text,
                        FontMapper.MapFont(wd.Font, wd.Text), _spacing, (TxtAlignment) System.Enum.Parse(typeof(TxtAlignment), halign.ToString()), (float) this._dir);
                    textList.Add(t, wd.Color);
                }
            }

            return textList;
        }


        /// <summary>
        /// Walks backward and stops at the first piece with visible characters, so empty pieces
        /// before it are kept.
        /// </summary>
        private static void RemoveEmptyTextsAtEnd(List<WordData> txts)
        {
            for (int i = txts.Count - 1; i >= 0; i--)
            {
                if (txts[i].Text.Trim().Length != 0)
                {
                    break;
                }

                txts.RemoveAt(i);
            }
        }


        /// <summary>
        /// Replaces the %%C, %%D and %%P codes in either case, then each \U escape, with the matching character;
        /// every \U must be followed by exactly four digits (after an optional '+' meaning hex), or
        /// Substring and Parse throw.
        /// </summary>
        protected string TranslateUnicodeChars(string srcText)
        {
            // UnicodeEncoding reads UTF-16 little-endian, so each two-byte array holds the low
            // byte first and yields one character.
            UnicodeEncoding unicode = new UnicodeEncoding();
            // Folding the lower-case forms to upper case first lets each code be replaced only
            // once.
            srcText = srcText.Replace("%%c", "%%C").Replace("%%d", "%%D").Replace("%%p", "%%P");
            srcText = srcText.Replace("%%C", unicode.GetString(new byte[]
            {
                248,
                0
            }));
            srcText = srcText.Replace("%%D", unicode.GetString(new byte[]
            {
                176,
                0
            }));
            srcText = srcText.Replace("%%P", unicode.GetString(new byte[]
            {
                177,
                0
            }));
            // Each pass replaces the first remaining escape and searches again from the start, so
            // the loop ends only when no \U is left.
            for (int idx = srcText.IndexOf("\\U"); idx >= 0; idx = srcText.IndexOf("\\U"))
            {
                idx += 2;
                byte[] arr = new byte[2];
                bool hex = srcText[idx] == '+';
                int add = idx + (hex ? 1 : 0);
                // The four digits are split into a high pair and a low pair. With '+' each pair is
                // hex, so \U+0041 gives bytes 0x00 and 0x41, which is 'A'. Without it each pair is
                // a decimal byte, so \U0065 gives 0 and 65, which is also 'A'.
                arr[1] = ByteFromString(srcText.Substring(add, 2), hex);
                arr[0] = ByteFromString(srcText.Substring(add + 2, 2), hex);
                // "\U+" plus four hex digits removes seven characters, an escape without '+' six.
                srcText = srcText.Remove(idx - 2, hex ? 7 : 6)
                    .Insert(idx - 2, unicode.GetString(arr));
            }

            return srcText;
        }


        /// <summary>
        /// allowHex reads the two digits in base 16; otherwise they are parsed as a decimal byte
        /// using the current culture.
        /// </summary>
        private byte ByteFromString(string s, bool allowHex)
        {
            if (allowHex)
            {
                return byte.Parse(s, System.Globalization.NumberStyles.AllowHexSpecifier);
            }

            return byte.Parse(s);
        }
    }
}
