/*
 * Parses multi-line text with inline formatting codes into WordData pieces for FormaterBase to lay
 * out. TransferToTexts first turns Unicode escapes and line-break codes into plain characters,
 * then walks the string. Plain runs become pieces, brace groups are parsed recursively, and
 * backslash codes change the colour, font, height or width factor for the pieces that follow in
 * the same call. A group starts with the values current where it opens. All recursive calls share
 * the running position through the ref xyOffset. AddText moves it right after each piece, or down
 * when a break follows. GetText separately strips a smaller set of codes to give plain text.
 */
using System;
using System.Collections.Generic;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Exchange;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Graphics;
using QUADATO.Harness.Graphics.Renderables.Lib2D;
using QUADATO.Harness.MathLib.Styling;
using WW.Math;

namespace QUADATO.Harness.Exchange.DXF.TextFormaters
{
    internal class MTextFormater : FormaterBase
    {
        public MTextFormater(Point3D xy, string srcText, FlexColor defColor, FlexFont defFont, FlexSpacing spacing, TxtVLocation vLocation,
            TxtHLocation hLocation, double rotation, double scale) : base(xy, srcText, defColor, defFont, vLocation,
                hLocation, rotation,
                scale, spacing)
        {
        }

        protected override List<WordData> TransferToTexts(string srcText, FlexColor color, FlexFont font,
            double scaleFactor, ref Point3D xyOffset, bool lineBreak)
        {
            int iCode;
            int iGroupStart;
            int iContinue;

            srcText = TranslateUnicodeChars(srcText);
            // ^J, \P and \p, except the \pi indent, all become line breaks before parsing, so
            // later code only has to look for NewLine.
            srcText = srcText.Replace("^J", Environment.NewLine);
            srcText = srcText.Replace("\\P", Environment.NewLine);
            srcText = System.Text.RegularExpressions.Regex.Replace(srcText, @"\\p(?!i)", Environment.NewLine);

            List<WordData> texts = new List<WordData>();
            // After each step parsing resumes at iContinue. If the consumed part held a NewLine,
            // one NewLine is put back in front of the remainder, so a break inside a consumed code
            // or group still reaches the text that follows.
            for (; srcText.Length > 0; srcText = srcText.Substring(0, iContinue).Contains(Environment.NewLine) ? Environment.NewLine + srcText.Substring(iContinue) : srcText.Substring(iContinue))
            {
                // The \pi indent moves the position right by its value times scaleFactor; \pi2.5;
                // with scaleFactor 0.001 adds 0.0025 to X. Without a ';', or when the ';' ends the
                // string, the code is not cut off and reaches the backslash branch below.
                if (srcText.StartsWith("\\pi"))
                {
                    int iend = srcText.IndexOf(';');
                    if (iend > 0)
                    {
                        string indentText = srcText.Substring("\\pi".Length, iend - "\\pi".Length);
                        // The indent is read with a dot as the decimal separator, in any culture.
                        if (TryParseFloat(indentText, out float indent))
                        {
                            xyOffset.X += indent * scaleFactor;
                        }

                        if (srcText.Length > iend + 1)
                        {
                            srcText = srcText.Substring(iend + 1);
                        }
                    }
                }

                // A '{' preceded by a backslash is not a group start; the backslash branch handles
                // it instead. A missing marker becomes int.MaxValue so that Math.Min picks
                // whichever one exists.
                int iNextBrace = IndexOfNonEscaped(srcText, '{');
                int iBackSlash = srcText.IndexOf('\\');
                if (iNextBrace < 0)
                {
                    iNextBrace = int.MaxValue;
                }

                if (iBackSlash < 0)
                {
                    iBackSlash = int.MaxValue;
                }

                // With no brace or backslash left, the rest becomes one piece, which takes this
                // call's lineBreak flag, and parsing ends.
                if ((Math.Min(iNextBrace, iBackSlash) == int.MaxValue) && (srcText.Length > 0))
                {
                    AddText(texts, srcText, ref xyOffset, font, color, _spacing, lineBreak);
                    break;
                }

                // Plain text before the next brace or backslash becomes a piece of its own.
                int iText = Math.Min(iNextBrace, iBackSlash);
                if (iText > 0)
                {
                    // Text before a code never moves the position down. The two indices are
                    // rebased so they still point at the same characters in the shortened string,
                    // which now starts with the brace or backslash.
                    AddText(texts, srcText.Substring(0, iText), ref xyOffset, font, color, _spacing, false);
                    srcText = srcText.Substring(iText);
                    iNextBrace -= iText;
                    iBackSlash -= iText;
                }

                if (iNextBrace < iBackSlash)
                {
                    iGroupStart = iNextBrace + 1;
                    // Braces are matched by nesting depth, so a nested group stays inside its
                    // outer group; a missing brace makes Substring throw.
                    int iBracketClose = IndexOfNonEscaped(srcText, '}', iGroupStart);
                    iContinue = iBracketClose + 1;
                    string localText = srcText.Substring(iGroupStart, iBracketClose - iGroupStart);
                    // This is true only when NewLine directly follows the closing brace. It then
                    // moves the position down after the group's final piece, if that piece is
                    // plain text.
                    bool linebreak = LineBreakFollows(srcText, iBracketClose);
                    texts.AddRange(TransferToTexts(localText, color, font, scaleFactor, ref xyOffset, linebreak));
                }
                else
                {
                    iCode = iBackSlash + 1;
                    // A lone backslash at the end of the string makes this index run past the end
                    // and throw.
                    switch (srcText[iCode])
                    {
                        case 'C':
                            // Codes ending in ';' search from the code itself.
                            iContinue = srcText.IndexOf(';', iCode) + 1;
                            // \C takes an ACI colour index: for \C1; the value read is "1". A code
                            // without ';' makes iContinue 0, and GetSubString then throws.
                            color = BaseEntity.Aci2FlexColor(short.Parse(GetSubString(srcText, iCode, iContinue)));
                            break;
                        case 'c':
                            iContinue = srcText.IndexOf(';', iCode) + 1;
                            // \c takes one integer colour value, which is handed to
                            // AcadRGB2FlexColor.
                            color = BaseEntity.AcadRGB2FlexColor(int.Parse(GetSubString(srcText, iCode, iContinue)));
                            break;
                        case 'F':
                        case 'f':
                            iContinue = srcText.IndexOf(';', iCode) + 1;
                            // Fields are split by '|'. The family name comes first, then fields
                            // whose second character '1' turns on bold, italic and underline in
                            // that order. \fName|b1|i0; gives bold, not italic, not underlined.
                            // Size and width factor carry over.
                            string[] def = GetSubString(srcText, iCode, iContinue).Split('|');
                            bool bold = (def.Length > 1) && (def[1].Length > 1) && (def[1][1] == '1');
                            bool ital = (def.Length > 2) && (def[2].Length > 1) && (def[2][1] == '1');
                            bool under = (def.Length > 3) && (def[3].Length > 1) && (def[3][1] == '1');
                            font = new FlexFont(def[0], font.Size, bold, ital, under) { WidthFactor = font.WidthFactor };
                            break;
                        case 'O':
                        case 'o':
                            // \O and \o are dropped without changing the font.
                            iContinue = iCode + 1;
                            break;
                        case 'L':
                            iContinue = iCode + 1;
                            // \L turns underline on and \l turns it off. Each builds a new
                            // FlexFont, so the previous font object is left unchanged.
                            font = new FlexFont(font.FamilyName, font.Size, font.Bold,font.Italic,true) { WidthFactor = font.WidthFactor };
                            break;
                        case 'l':
                            iContinue = iCode + 1;
                            font = new FlexFont(font.FamilyName, font.Size, font.Bold, font.Italic,false) { WidthFactor = font.WidthFactor };
                            break;
                        case 'H':
                            // \H sets the height. A value ending in x or X multiplies the current
                            // size: \H2x; reads "2" and doubles it. Any other value is multiplied
                            // by scaleFactor and converted by GraphUtil.ToPt.
                            iContinue = srcText.IndexOf(';', iCode) + 1;

                            char lastCh = srcText[iContinue - 2];
                            bool hasX = (lastCh == 'X') || (lastCh == 'x');
                            string lastPart = hasX ? srcText.Substring(iCode + 1, (iContinue - iCode) - 3) : srcText.Substring(iCode + 1, (iContinue - iCode) - 2);
                            float f = 0;
                            ConvertProp.ParseSingle(lastPart, ref f);
                            if (hasX)
                            {
                                font.Size *= f;
                            }
                            else
                            {
                                font.Size = GraphUtil.ToPt((float)(scaleFactor * f));
                            }
                            break;
                        case '{':
                        case '}':
                            // An escaped brace becomes a literal piece of its own, with default
                            // spacing and no line break.
                            AddText(texts, srcText[iCode], ref xyOffset, font, color);
                            iContinue = iCode + 1;
                            break;
                        case 'W':
                            iContinue = srcText.IndexOf(';', iCode) + 1;
                            // An unparsable width factor leaves the font unchanged, but the code
                            // is still skipped up to its ';'.
                            if (!TryParseFloat(GetSubString(srcText, iCode, iContinue), out float parsedVal))
                            {
                                break;
                            }
                            font.WidthFactor = parsedVal;
                            break;
                        case 'A':
                            // \A is dropped together with its value up to ';'.
                            iContinue = srcText.IndexOf(';', iCode) + 1;
                            break;
                        case 'Q':
                        case 'T':
                            // \Q and \T drop only the code letter, and anything after it is parsed
                            // as text.
                            iContinue = iCode + 1;
                            break;
                        default:
                            // An unknown code is logged, and only its letter is dropped.
                            Logger.Write($"MText: canot parse '\\{srcText[iCode]}'");
                            iContinue = iCode + 1;
                            break;
                    }
                }
            }

            return texts;
        }


        /// <summary>
        /// A closing brace at the very end of the string gives false.
        /// </summary>
        private static bool LineBreakFollows(string srcText, int iBracketClose)
        {
            return (srcText.Length > (iBracketClose + 1))
                   && srcText.Substring(iBracketClose + 1).StartsWith(Environment.NewLine);
        }

        /// <summary>
        /// Returns the text between the code letter and its ';', excluding both. With the letter at
        /// 1 and ';' at 3, iContinue is 4 and the result is the single character at 2.
        /// </summary>
        private static string GetSubString(string srcText, int iCode, int iContinue)
        {
            return srcText.Substring(iCode + 1, iContinue - iCode - 2);
        }


        /// <summary>
        /// NumberStyles.Float also accepts a sign, surrounding spaces and an exponent.
        /// </summary>
        private bool TryParseFloat(string text, out float val)
        {
            return float.TryParse(text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out val);
        }


        private static void AddText(List<WordData> txts, char ch, ref Point3D xyOffset, FlexFont font,
            FlexColor color)
        {
            AddText(txts, new string(ch, 1), ref xyOffset, font, color, FlexSpacing.Default,false);
        }

        /// <summary>
        /// Every piece's font passes through CorrectIvalidFont. The piece is created before
        /// xyOffset advances, so its offset is its own start.
        /// </summary>
        private static void AddText(List<WordData> txts, string text, ref Point3D xyOffset, FlexFont font,
            FlexColor color, FlexSpacing spacing, bool lineBreak)
        {
            font = FlexFont.CorrectIvalidFont(font);
            WordData wd = new WordData(xyOffset, text, font, color, spacing);
            txts.Add(wd);
            if (lineBreak)
            {
                // After a line break only Y changes, so X is not reset to the line start.
                xyOffset.Y += wd.GetTextSize().Y;
            }
            else
            {
                xyOffset.X += wd.GetTextSize().X;
            }
        }


        /// <summary>
        /// A character counts as escaped only when it is directly preceded by a backslash, so a
        /// double backslash before it still hides it. A '}' that closes a group opened after
        /// startIndex is passed over.
        /// </summary>
        private static int IndexOfNonEscaped(string srcText, char ch, int startIndex = 0)
        {
            int length = srcText.Length;
            char[] chars = srcText.ToCharArray();
            char prev = '\0';
            // depth counts unescaped '{' met while searching for '}', and each of them must be
            // closed before a '}' is returned. For "a{b}c}" searched from 0 the result is 5. When
            // searching for '{', depth never rises.
            int depth = 0;
            for (int i = startIndex; i < length; i++)
            {
                char curr = chars[i];
                if ((curr == ch) && (prev != '\\'))
                {
                    if (depth == 0)
                    {
                        return i;
                    }

                    depth--;
                }
                else if ((curr == '{') && (ch == '}') && (prev != '\\'))
                {
                    depth++;
                }

                prev = curr;
            }

            return -1;
        }


        /// <summary>
        /// \P becomes "\n". \C or \c with one to three digits is removed, as are \f and \F codes up
        /// to ';' and \L, \l, \O and \o, and every brace is dropped. Other codes such as \H or \W
        /// stay in the result. Null or empty input gives an empty string.
        /// </summary>
        public static string GetText(string from)
        {
            if ((from == null) || (from.Length == 0))
            {
                return "";
            }

            string stripped = from.Replace("\\P", "\n");
            System.Text.RegularExpressions.Regex codeRx = new System.Text.RegularExpressions.Regex(@"\\[C]\d{1,3};",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            stripped = codeRx.Replace(stripped, "");
            codeRx = new System.Text.RegularExpressions.Regex(@"\\[f][^;]*;",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            stripped = codeRx.Replace(stripped, "");
            codeRx = new System.Text.RegularExpressions.Regex(@"\\[LO]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            stripped = codeRx.Replace(stripped, "");
            codeRx = new System.Text.RegularExpressions.Regex(@"[\{\}]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            stripped = codeRx.Replace(stripped, "");
            return stripped;
        }
    }
}
