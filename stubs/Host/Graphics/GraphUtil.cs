// Stand-in for the host application's text measuring, font mapping and symbol import/export interfaces.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using QUADATO.Harness.Core.Exchange;
using QUADATO.Harness.Graphics.Renderables;
using QUADATO.Harness.Graphics.Renderables.Common;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.Styling;

namespace QUADATO.Harness.Graphics
{
    public static class GraphUtil
    {
        private const float MetresPerPoint = 0.0254f / 72f;
        private static readonly object Sync = new object();
        private static System.Drawing.Graphics _measure;

        /// <summary>Metres to typographic points.</summary>
        public static float ToPt(float size)
        {
            return size / MetresPerPoint;
        }

        /// <summary>
        /// Size of the text in metres: width as drawn (trailing spaces included), height one em per line
        /// plus lineSpacing em per further line. The Bulgarian correction flag has no effect here.
        /// </summary>
        public static Vector3 GetTextSize(string text, Font font, float lineSpacing, bool useBulgarianCorrection)
        {
            text = text ?? "";
            SizeF size;
            lock (Sync)
            {
                if (_measure == null)
                {
                    _measure = System.Drawing.Graphics.FromImage(new Bitmap(1, 1));
                    _measure.PageUnit = GraphicsUnit.Point;
                }
                using (var format = (StringFormat)StringFormat.GenericTypographic.Clone())
                {
                    format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                    size = _measure.MeasureString(text, font, PointF.Empty, format);
                }
            }
            int lines = text.Split('\n').Length;
            float spacing = lineSpacing > 0 ? lineSpacing : 1f;
            float height = font.SizeInPoints * (1 + (lines - 1) * spacing);
            return new Vector3(size.Width * MetresPerPoint, height * MetresPerPoint, 0);
        }

        /// <summary>Line spacing of the font family divided by its em size.</summary>
        public static float GetLineHeightFac(Font font)
        {
            return (float)font.FontFamily.GetLineSpacing(font.Style) / font.FontFamily.GetEmHeight(font.Style);
        }
    }

    public static class FontMapper
    {
        private static HashSet<string> _installed;

        /// <summary>The font itself when its family is installed, else the same font in the generic sans-serif family.</summary>
        public static FlexFont MapFont(FlexFont font, string text)
        {
            lock (typeof(FontMapper))
            {
                if (_installed == null)
                {
                    _installed = new HashSet<string>(FontFamily.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
                }
            }
            if (font.FamilyName != null && _installed.Contains(font.FamilyName))
            {
                return font;
            }
            return new FlexFont(FontFamily.GenericSansSerif.Name, font.Size, font.Bold, font.Italic, font.Underlined) { WidthFactor = font.WidthFactor };
        }
    }
}

namespace QUADATO.Harness.Graphics.Interfaces
{
    public interface IImportSymbol
    {
        ExchangeResult OperationResult { get; }

        IImportedVectorSymbol Import2D(string sourcePath);

        IImportedVectorSymbol Import3D(string sourcePath, IRenderableParams param);
    }

    public interface IExportSymbol
    {
        bool Export(IRenderable root, string targetPath, SymbolOutputFormat format, bool exportPDFA);
    }

    public enum SymbolOutputFormat
    {
        Dxf,
        Dwg,
        Pdf,
        Ps,
        Svg,
        Bmp,
        Tiff,
        Gif,
        Jpeg,
        Png
    }
}
