/*
 * Supplies the 2D renderable types for imported vector symbols: a root symbol plus text, graphics
 * and dimension sub-symbols, each built only from the arguments passed in. It is the 2D
 * counterpart of VectorSymbolFactory3D and keeps no state.
 */
using QUADATO.Harness.Graphics.Renderables.Common;
using QUADATO.Harness.Graphics.Renderables.Lib2D;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.Styling;

namespace QUADATO.Harness.Exchange.DXF
{
    class VectorSymbolFactory2D : VectorSymbolFactory
    {
        internal override IImportedVectorTextRenderable GetTextRenderable(Point3 point3, FlexFont flexFont,
            FlexColor flexColor)
        {
            return new ImportedVectorSubSymbolText(point3, flexFont, flexColor);
        }

        /// <summary>
        /// The fill is passed on as given, whether or not it is enabled.
        /// </summary>
        internal override IImportedVectorGraphicsRenderable GetGraphicRenderable(Point3 point3, float lineWidth, LPattern lPattern, FlexColor flexColor, FlexFill flexFill = new FlexFill())
        {
            return new ImportedVectorSubSymbolGraphics(point3, lineWidth, lPattern, flexColor, flexFill);
        }

        internal override IImportedVectorDimensionRenderable GetDimensionRenderable(Point3 point3, FlexFont flexFont,
            float textRotation)
        {
            return new ImportedVectorSubSymbolDim(point3, flexFont, textRotation);
        }

        internal override IImportedVectorSymbol GetRootRenderable()
        {
           return new R2DImportedSymbol();
        }
    }
}
