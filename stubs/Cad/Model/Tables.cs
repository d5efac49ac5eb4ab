// Stand-in for the CAD library's table records (WW.Cad.Model.Tables: blocks, layers, line types,
// text and dimension styles) and objects (WW.Cad.Model.Objects: dictionaries, sort tables, layouts).
using System;
using System.Collections.Generic;
using System.Drawing;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Objects;
using WW.Math;

namespace WW.Cad.Model.Tables
{
    public class DxfBlock
    {
        public string Name { get; set; }
        public Point3D BasePoint { get; set; }
        public DxfBlockBegin BlockBegin { get; set; }
        public List<DxfEntity> Entities { get; } = new List<DxfEntity>();

        /// <summary>The dictionary its block record names (group 360); holds ACAD_SORTENTS.</summary>
        public DxfDictionary ExtensionDictionary { get; set; }

        /// <summary>A translation by minus the base point.</summary>
        public Matrix4D BaseTransformation => new Matrix4D(1, 0, 0, -BasePoint.X, 0, 1, 0, -BasePoint.Y, 0, 0, 1, -BasePoint.Z, 0, 0, 0, 1);
    }

    public class DxfLineType
    {
        public string Name { get; set; } = "Continuous";
    }

    public class DxfLayer
    {
        public string Name { get; set; } = "0";
        public bool IsZeroLayer => Name == "0";
        public EntityColor Color { get; set; } = EntityColor.CreateFromRgb(ColorType.ByColorIndex, 7);

        /// <summary>False when the layer is off.</summary>
        public bool Enabled { get; set; } = true;
        public bool Frozen { get; set; }
        public DxfLineType LineType { get; set; } = new DxfLineType();

        /// <summary>Hundredths of a millimetre; -3 default.</summary>
        public short LineWeight { get; set; } = -3;
    }

    public class DxfTextStyle
    {
        public string Name { get; set; } = "Standard";

        /// <summary>The font file as the file names it, e.g. "arial.ttf"; may be null.</summary>
        public string FontFileName { get; set; }
        public FontFamily FontFamily { get; set; } = FontFamily.GenericSansSerif;
        public FontStyle FontStyle { get; set; } = FontStyle.Regular;

        /// <summary>The family named like the font file's base name; the generic sans serif family
        /// when that is not on the machine.</summary>
        internal static FontFamily FamilyForFile(string fontFile)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(fontFile ?? "");
            try
            {
                return name.Length > 0 ? new FontFamily(name) : FontFamily.GenericSansSerif;
            }
            catch (ArgumentException)
            {
                return FontFamily.GenericSansSerif;
            }
        }
    }

    public class DxfDimensionStyle
    {
        public string Name { get; set; } = "Standard";
        public double TextHeight { get; set; } = 2.5;
        public double LinearScaleFactor { get; set; } = 1;
        public DxfTextStyle TextStyle { get; set; } = new DxfTextStyle();
    }
}

namespace WW.Cad.Model.Objects
{
    public class DxfObject
    {
    }

    public class DxfDictionary : DxfObject
    {
        public Dictionary<string, DxfObject> Entries { get; } = new Dictionary<string, DxfObject>(StringComparer.OrdinalIgnoreCase);
        public DxfObject GetValueByName(string name) => Entries.TryGetValue(name, out DxfObject o) ? o : null;
    }

    public class DxfSortEntsTable : DxfObject
    {
        public List<DxfEntitySortWrapper> EntitySortWrappers { get; } = new List<DxfEntitySortWrapper>();
    }

    public class DxfEntitySortWrapper
    {
        public DxfEntitySortWrapper()
        {
        }

        public DxfEntitySortWrapper(DxfEntity entity, ulong sortHandle)
        {
            Entity = entity;
            SortHandle = sortHandle;
        }

        public DxfEntity Entity { get; set; }
        public ulong SortHandle { get; set; }
    }

    public class DxfLayout : DxfObject
    {
        public string Name { get; set; }
        public Tables.DxfBlock OwnerBlock { get; set; }
    }
}
