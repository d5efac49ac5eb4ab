// Stand-in for the host application's styling values: colours, fills, fonts, spacing and style enums.
using System;
using System.Drawing;
using System.Globalization;

namespace QUADATO.Harness.MathLib.Styling
{
    /// <summary>RGBA colour. The default value is Invalid (no colour).</summary>
    public struct FlexColor : IEquatable<FlexColor>
    {
        public static readonly FlexColor Invalid = default(FlexColor);
        public static readonly FlexColor White = new FlexColor(Color.White);

        private readonly int _argb;
        private readonly bool _valid;

        public FlexColor(Color c)
        {
            _argb = c.ToArgb();
            _valid = true;
        }

        /// <summary>The base colour with its alpha replaced; alpha is 0 (transparent) to 1 (opaque).</summary>
        public FlexColor(FlexColor baseColor, float alpha)
        {
            int a = (int)Math.Round(Math.Max(0, Math.Min(1, alpha)) * 255);
            _argb = (baseColor._argb & 0xFFFFFF) | (a << 24);
            _valid = true;
        }

        public Color ToColor() => _valid ? Color.FromArgb(_argb) : Color.Empty;

        public bool Equals(FlexColor other) => _valid == other._valid && _argb == other._argb;

        public override bool Equals(object obj) => obj is FlexColor c && Equals(c);

        public override int GetHashCode() => _valid ? _argb : 0;

        public static bool operator ==(FlexColor a, FlexColor b) => a.Equals(b);

        public static bool operator !=(FlexColor a, FlexColor b) => !a.Equals(b);

        /// <summary>"R, G, B" or, with alpha, "R, G, B, A" (0..255 each); "invalid" for Invalid.</summary>
        public string ToString(bool withAlpha)
        {
            if (!_valid)
            {
                return "invalid";
            }
            Color c = ToColor();
            return withAlpha ? string.Format("{0}, {1}, {2}, {3}", c.R, c.G, c.B, c.A) : string.Format("{0}, {1}, {2}", c.R, c.G, c.B);
        }

        public override string ToString() => ToString(true);
    }

    /// <summary>Fill style. The default value has Enable false.</summary>
    public struct FlexFill
    {
        public FlexFill(bool enable, FPattern pattern, FlexColor backgroundColor, FlexColor fillColor)
        {
            Enable = enable;
            Pattern = pattern;
            BackgroundColor = backgroundColor;
            FillColor = fillColor;
        }

        public bool Enable { get; }

        public FPattern Pattern { get; }

        public FlexColor BackgroundColor { get; }

        public FlexColor FillColor { get; }

        public override string ToString()
        {
            return Enable ? "{0} [{1}] on [{2}]".FormatInvariant(Pattern, FillColor.ToString(true), BackgroundColor.ToString(true)) : "no fill";
        }
    }

    /// <summary>Font description; Size is in points.</summary>
    public struct FlexFont
    {
        public FlexFont(Font font)
            : this(font.FontFamily.Name, font.SizeInPoints, font.Bold, font.Italic, font.Underline)
        {
        }

        public FlexFont(string familyName, float size, bool bold, bool italic, bool underline)
        {
            FamilyName = familyName;
            Size = size;
            Bold = bold;
            Italic = italic;
            Underlined = underline;
            WidthFactor = 1;
        }

        public string FamilyName { get; }

        public float Size { get; set; }

        public bool Bold { get; }

        public bool Italic { get; }

        public bool Underlined { get; set; }

        public float WidthFactor { get; set; }

        public Font GetFont()
        {
            FlexFont f = CorrectIvalidFont(this);
            FontStyle style = (f.Bold ? FontStyle.Bold : 0) | (f.Italic ? FontStyle.Italic : 0) | (f.Underlined ? FontStyle.Underline : 0);
            return new Font(f.FamilyName, f.Size, style, GraphicsUnit.Point);
        }

        /// <summary>Replaces an empty family by the generic sans-serif one, a non-positive or NaN size by 10 pt and such a width factor by 1.</summary>
        public static FlexFont CorrectIvalidFont(FlexFont f)
        {
            string family = string.IsNullOrWhiteSpace(f.FamilyName) ? FontFamily.GenericSansSerif.Name : f.FamilyName;
            return new FlexFont(family, f.Size > 0 ? f.Size : 10f, f.Bold, f.Italic, f.Underlined)
            {
                WidthFactor = f.WidthFactor > 0 ? f.WidthFactor : 1f
            };
        }

        public override bool Equals(object obj)
        {
            return obj is FlexFont f && f.FamilyName == FamilyName && f.Size.Equals(Size) && f.Bold == Bold && f.Italic == Italic
                && f.Underlined == Underlined && f.WidthFactor.Equals(WidthFactor);
        }

        public override int GetHashCode() => (FamilyName ?? "").GetHashCode() ^ Size.GetHashCode();

        public override string ToString()
        {
            return "{0} {1}pt{2}{3}{4} x{5}".FormatInvariant(FamilyName, Size, Bold ? " bold" : "", Italic ? " italic" : "", Underlined ? " underlined" : "", WidthFactor);
        }
    }

    /// <summary>Line spacing factor; Default is invalid, which lets the text layout use its own spacing.</summary>
    public struct FlexSpacing
    {
        public static readonly FlexSpacing Default = default(FlexSpacing);

        public FlexSpacing(float spacing)
        {
            Spacing = spacing;
        }

        public float Spacing { get; }

        public bool IsValid => Spacing > 0 && !float.IsInfinity(Spacing);
    }

    public enum LPattern
    {
        none,
        pattern1,
        pattern3,
        pattern11,
        pattern13,
        pattern14,
        pattern16,
        pattern17,
        pattern19,
        pattern20,
        pattern21,
        pattern25
    }

    public enum FPattern
    {
        none,
        undefined,
        solid,
        horizontal,
        vertical,
        forwardDiagonal,
        backDiagonal,
        forwardDiagonalHalf,
        backDiagonalHalf,
        crossDiagonal,
        quarter
    }

    public enum MSymbol
    {
        None,
        Circle
    }

    public enum TxtHLocation
    {
        Left,
        Center,
        Right
    }

    public enum TxtVLocation
    {
        Top,
        Center,
        Bottom
    }

    public enum TxtAlignment
    {
        Left,
        Center,
        Right
    }

    internal static class InvariantFormat
    {
        internal static string FormatInvariant(this string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);
    }
}
