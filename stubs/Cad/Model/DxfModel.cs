// Stand-in for the CAD library's drawing model (WW.Cad.Model): the model with its tables and
// blocks, the header, drawing units, the indexed colour palette and transparency.
using System;
using System.Collections.Generic;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Objects;
using WW.Cad.Model.Tables;
using WW.Drawing;
using WW.Math;

namespace WW.Cad.Model
{
    public partial class DxfModel
    {
        public const string ModelSpaceName = "*Model_Space";

        /// <summary>Starts with the model-space block (whose entity list is Entities) and the
        /// default table entries: layer "0", line types ByLayer, ByBlock and Continuous, text
        /// style and dimension style "Standard".</summary>
        public DxfModel()
        {
            var modelSpace = new DxfBlock { Name = ModelSpaceName };
            Blocks.Add(modelSpace);
            Entities = modelSpace.Entities;
            ModelLayout = new DxfLayout { Name = "Model", OwnerBlock = modelSpace };
            LineTypes.Add(new DxfLineType { Name = "ByLayer" });
            LineTypes.Add(new DxfLineType { Name = "ByBlock" });
            var continuous = new DxfLineType { Name = "Continuous" };
            LineTypes.Add(continuous);
            Layers.Add(new DxfLayer { Name = "0", LineType = continuous });
            var standard = new DxfTextStyle();
            TextStyles.Add(standard);
            CurrentDimensionStyle = new DxfDimensionStyle { TextStyle = standard };
            DimensionStyles.Add(CurrentDimensionStyle);
        }

        public DxfHeader Header { get; set; } = new DxfHeader();

        /// <summary>The model-space entities: the same list as the model-space block's.</summary>
        public List<DxfEntity> Entities { get; }
        public List<DxfLayer> Layers { get; } = new List<DxfLayer>();
        public List<DxfLineType> LineTypes { get; } = new List<DxfLineType>();
        public List<DxfTextStyle> TextStyles { get; } = new List<DxfTextStyle>();
        public List<DxfDimensionStyle> DimensionStyles { get; } = new List<DxfDimensionStyle>();

        /// <summary>All blocks, the model-space block included.</summary>
        public List<DxfBlock> Blocks { get; } = new List<DxfBlock>();
        public DxfLayout ModelLayout { get; set; }
        public DxfDimensionStyle CurrentDimensionStyle { get; set; }

        public DxfBlock GetBlockWithName(string name) =>
            Blocks.Find(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class DxfHeader
    {
        /// <summary>What a drawing without $EXTMIN holds; the plug-in tests for it.</summary>
        public const double UnsetExtent = 1.0000000200408773E+20;

        public string AcadVersionString { get; set; } = "AC1015";
        public DrawingUnits InsUnits { get; set; } = DrawingUnits.Unitless;
        public Point3D ExtMin { get; set; } = new Point3D(UnsetExtent, UnsetExtent, UnsetExtent);

        /// <summary>Radians.</summary>
        public double AngleBase { get; set; }
    }

    /// <summary>The $INSUNITS codes.</summary>
    public enum DrawingUnits
    {
        Unitless = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6,
        Kilometers = 7, Microinches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12,
        Microns = 13, Decimeters = 14, Dekameters = 15, Hectometers = 16, Gigameters = 17,
        AstronomicalUnits = 18, LightYears = 19, Parsecs = 20
    }

    public enum ColorType
    {
        ByLayer,
        ByBlock,
        ByColor,
        ByColorIndex,
        None
    }

    /// <summary>The 256-entry AutoCAD colour index palette (index 0 is unused and black).</summary>
    public class DxfIndexedColorSet
    {
        private readonly ArgbColor[] _colors;

        private DxfIndexedColorSet(ArgbColor[] colors)
        {
            _colors = colors;
        }

        /// <summary>The palette for a black background: index 7 is white.</summary>
        public static DxfIndexedColorSet AcadBlackBackgroundIndexedColors { get; } = new DxfIndexedColorSet(BuildAci());
        public ArgbColor this[int index] => _colors[index];

        // 1..9 are fixed; 10..249 run through 24 hues in 15 degree steps, each with five
        // brightness levels at full and half saturation; 250..255 are greys.
        private static ArgbColor[] BuildAci()
        {
            var c = new ArgbColor[256];
            int[] fixedRgb = { 0x000000, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 };
            for (int i = 0; i < fixedRgb.Length; i++)
                c[i] = new ArgbColor(unchecked((int)0xFF000000) | fixedRgb[i]);
            int[] levels = { 255, 165, 127, 76, 38 };
            for (int i = 10; i < 250; i++)
            {
                double hue = (i / 10 - 1) * 15.0;
                int v = levels[(i % 10) / 2];
                double min = (i % 2 == 0) ? 0 : System.Math.Floor(v / 2.0);
                c[i] = FromHue(hue, v, min);
            }
            for (int i = 250; i < 256; i++)
            {
                byte g = (byte)(51 + (i - 250) * 204 / 5);
                c[i] = ArgbColor.FromArgb(255, g, g, g);
            }
            return c;
        }

        private static ArgbColor FromHue(double hue, double max, double min)
        {
            int sector = (int)(hue / 60);
            double f = hue / 60 - sector;
            byte hi = (byte)max, lo = (byte)min;
            byte up = (byte)(min + (max - min) * f), down = (byte)(min + (max - min) * (1 - f));
            switch (sector)
            {
                case 0: return ArgbColor.FromArgb(255, hi, up, lo);
                case 1: return ArgbColor.FromArgb(255, down, hi, lo);
                case 2: return ArgbColor.FromArgb(255, lo, hi, up);
                case 3: return ArgbColor.FromArgb(255, lo, down, hi);
                case 4: return ArgbColor.FromArgb(255, up, lo, hi);
                default: return ArgbColor.FromArgb(255, hi, lo, down);
            }
        }
    }

    public struct Transparency
    {
        private readonly byte _alpha;
        private readonly bool _set;

        public Transparency(byte alpha)
        {
            _alpha = alpha;
            _set = true;
        }

        /// <summary>255 (opaque) unless set.</summary>
        public byte Alpha => _set ? _alpha : (byte)255;
    }
}
