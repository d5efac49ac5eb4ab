/*
 * Supplies the 3D renderable types for imported vector symbols: the root symbol and its text,
 * graphics and dimension sub-symbols. Every object it creates receives the IRenderableParams given
 * to the constructor, so all parts made by one factory share those parameters.
 */
using QUADATO.Harness.Graphics.Renderables;
using QUADATO.Harness.Graphics.Renderables.Common;
using QUADATO.Harness.Graphics.Renderables.Workdesk;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.Styling;

namespace QUADATO.Harness.Exchange.DXF
{
    class VectorSymbolFactory3D : VectorSymbolFactory
    {
        private readonly IRenderableParams _renderParams;


        public VectorSymbolFactory3D(IRenderableParams renderParams)
        {
            _renderParams = renderParams;
        }

        internal override IImportedVectorTextRenderable GetTextRenderable(Point3 point3, FlexFont flexFont,
            FlexColor flexColor)
        {
            return new R3DImportedVectorSubSymbolText(point3, flexFont, flexColor, _renderParams);
        }

        internal override IImportedVectorGraphicsRenderable GetGraphicRenderable(Point3 point3, float lineWidth, LPattern lPattern, FlexColor flexColor, FlexFill flexFill = new FlexFill())
        {
            // A fill whose Enable flag is off is passed on as null, so the 3D graphics receive no
            // fill at all, while the 2D factory passes the fill through unchanged.
            System.Nullable<FlexFill> nullFFill = flexFill.Enable ? flexFill : (System.Nullable<FlexFill>)null;
            return new R3DImportedVectorSubSymbolGraphics(point3, lineWidth, lPattern, flexColor, nullFFill,  _renderParams);
        }

        internal override IImportedVectorDimensionRenderable GetDimensionRenderable(Point3 point3, FlexFont flexFont,
            float textRotation)
        {
            return new R3DImportedVectorSubSymbolDim(point3, flexFont, textRotation, _renderParams);
        }

        internal override IImportedVectorSymbol GetRootRenderable()
        {
            return new R3DImportedVectorSymbol(_renderParams);
        }
    }
}
