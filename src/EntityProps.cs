/*
 * Gathers the drawing style of one DXF entity (color, line pattern, width, marker symbol, marker
 * flag and sort priority) into one object, resolving each value through DxfUtils from the entity
 * and its block. It can also write these values to the verbose log. FlexDxfLayer compares these
 * values against an existing sub-renderable to decide whether a new entity may join it.
 */
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Exchange;
using QUADATO.Harness.Graphics.Renderables.Lib2D;
using QUADATO.Harness.MathLib.Styling;
using System.Globalization;
using WW.Cad.Model.Tables;

namespace QUADATO.Harness.Exchange.DXF
{
    internal class EntityProps
    {
        /// <summary>
        /// Color alone has a public setter, so the parameterless constructor can be used with an
        /// object initializer that sets only the color, as is done for text.
        /// </summary>
        public FlexColor Color { get; set; }
        public LPattern Pattern { get; private set; }
        public double LineWidth { get; private set; }
        public MSymbol MSymbol { get; private set; }
        public bool IsMarker { get; private set; }

        public ulong Priority { get; private set; }

        public EntityProps()
        {
        }

        /// <summary>
        ///     Sets properties of EntityProps object with respect to color and line width and pattern,
        ///     based on the line colors and weights and patterns
        /// </summary>
        public EntityProps(EntTuple dxfEntity, DxfBlock block, bool swapGreyscaleColors, double lineScale, bool isMarker)
        { 
            // Get entity properties (color, pattern, width).
            Color = DxfUtils.GetColor(dxfEntity, block, swapGreyscaleColors);
            Pattern = DxfUtils.GetPattern(dxfEntity, block);
            // A width below ImportedVectorSubSymbol.DefaultLineWidth is raised to that default, so
            // LineWidth never falls under it. For markers, the same value later serves as the
            // marker size.
            LineWidth = System.Math.Max(ImportedVectorSubSymbol.DefaultLineWidth, DxfUtils.GetWidth(dxfEntity, block, lineScale));
            MSymbol = DxfUtils.GetMarkerSymbol(dxfEntity);

            IsMarker = isMarker;

            // The priority comes from the sort handle carried by EntTuple and later becomes the
            // RenderPriority of a newly created sub-renderable.
            Priority = dxfEntity.Priority;
        }

        public void LogVerbose()
        {
            Core.Exchange.Logger.WriteVerbose("EntityProps");
            Core.Exchange.Logger.IncreaseIndentationLevel("{", true);
            Core.Exchange.Logger.WriteVerbose(StringExtension.FormatMe("Color [RGBA]:\t{0}", Color.ToString(true)));

            // Markers log their symbol, and lines log width and pattern. The width is formatted
            // with the invariant culture so the decimal separator does not depend on the machine
            // locale.
            if (IsMarker)
            {
                Core.Exchange.Logger.WriteVerbose(StringExtension.FormatMe("IsMarker:\t{0}", IsMarker.ToString()));
                Core.Exchange.Logger.WriteVerbose(StringExtension.FormatMe("MSymbol:\t{0}", MSymbol.ToString()));
            }
            else
            {
                Core.Exchange.Logger.WriteVerbose(StringExtension.FormatMe("LineWidth:\t{0}", LineWidth.ToString(CultureInfo.InvariantCulture)));
                Core.Exchange.Logger.WriteVerbose(StringExtension.FormatMe("LinePat:\t{0}", Pattern.ToString()));
            }

            Core.Exchange.Logger.DecreaseIndentationLevel("}", true);
        }
    }
}
