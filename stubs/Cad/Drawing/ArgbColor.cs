// Stand-in for the CAD library's colour value (WW.Drawing).
namespace WW.Drawing
{
    public struct ArgbColor
    {
        public ArgbColor(int argb)
        {
            Argb = argb;
        }

        public int Argb { get; }

        public int Rgb => Argb & 0xFFFFFF;

        public byte A => (byte)(Argb >> 24);

        public byte R => (byte)(Argb >> 16);

        public byte G => (byte)(Argb >> 8);

        public byte B => (byte)Argb;

        public static ArgbColor FromArgb(byte a, byte r, byte g, byte b) => new ArgbColor((a << 24) | (r << 16) | (g << 8) | b);

        public static explicit operator System.Drawing.Color(ArgbColor c) => System.Drawing.Color.FromArgb(c.Argb);
    }

    public static class ArgbColors
    {
        public static ArgbColor White => ArgbColor.FromArgb(255, 255, 255, 255);

        public static ArgbColor Black => ArgbColor.FromArgb(255, 0, 0, 0);
    }
}
