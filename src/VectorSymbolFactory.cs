/*
 * Abstract factory from which FlexDxfLayer gets its root symbol and the text, dimension and
 * graphics sub-renderables it groups entities into. Each call takes an origin point plus the style
 * values that the layer later compares when deciding on reuse.
 */
using QUADATO.Harness.Graphics.Renderables.Common;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.Styling;

namespace QUADATO.Harness.Exchange.DXF
{
    internal abstract class VectorSymbolFactory
    {
        /// <summary>
        /// Derived are required to Create full assembly, if not already created
        /// </summary>
        internal abstract IImportedVectorSymbol GetRootRenderable();

        /// <summary>
        /// The fill defaults to a new FlexFill, so callers creating plain line graphics can omit
        /// it.
        /// </summary>
        internal abstract IImportedVectorGraphicsRenderable GetGraphicRenderable(Point3 point3, float lineWidth, LPattern lPattern, FlexColor flexColor, FlexFill flexFill = new FlexFill());

        internal abstract IImportedVectorDimensionRenderable GetDimensionRenderable(Point3 point3, FlexFont flexFont, float textRotation);

        internal abstract IImportedVectorTextRenderable GetTextRenderable(Point3 point3, FlexFont flexFont, FlexColor flexColor);
    }
}
