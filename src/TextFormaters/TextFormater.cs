using System.Collections.Generic;
using QUADATO.Harness.MathLib.Styling;
using WW.Math;

namespace QUADATO.Harness.Exchange.DXF.TextFormaters
{
    /// <summary>
    /// Single-line text: the only inline code handled is %%U, which toggles underline for the rest
    /// of the string; other codes are dropped.
    /// </summary>
    internal class TextFormater : FormaterBase
    {
        public TextFormater(Point3D xy, string text, FlexColor defColor, FlexFont defFont, TxtVLocation vLocation,
            TxtHLocation hLocation, double dir, double scaleFac) :
            base(xy, text, defColor, defFont, vLocation, hLocation, dir, scaleFac, FlexSpacing.Default)
        {
        }


        protected override List<WordData> TransferToTexts(string srcText, FlexColor color, FlexFont font,
            double scaleFactor, ref Point3D xyOffset, bool lineBreak)
        {
            srcText = TranslateUnicodeChars(srcText);
            List<WordData> txts = new List<WordData>();
            int idx = srcText.IndexOf("%%");
            font = FlexFont.CorrectIvalidFont(font);
            if (idx < 0)
            {
                WordData wd = new WordData(xyOffset, srcText, font, color, _spacing);
                txts.Add(wd);
                xyOffset.X += wd.GetTextSize().X;
                return txts;
            }

            if (idx > 0)
            {
                WordData wd = new WordData(xyOffset, srcText.Substring(0, idx), font, color, _spacing);
                txts.Add(wd);
                xyOffset.X += wd.GetTextSize().X;
                srcText = srcText.Substring(idx);
            }

            // A trailing "%%" has no code letter and adds nothing.
            if (srcText.Length < 3)
            {
                return txts;
            }

            char ch = srcText[2];
            if ((ch == 'U') || (ch == 'u'))
            {
                FlexFont newFont = new FlexFont(font.GetFont());
                newFont.Underlined = !newFont.Underlined;
                txts.AddRange(TransferToTexts(srcText.Substring(3), color, newFont, scaleFactor, ref xyOffset, false));
            }
            else
            {
                // Any other code is passed over and the text after it is kept.
                txts.AddRange(TransferToTexts(srcText.Substring(3), color, font, scaleFactor, ref xyOffset, false));
            }

            return txts;
        }
    }
}
