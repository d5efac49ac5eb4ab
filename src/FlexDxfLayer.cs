/*
 * Groups imported DXF entities into sub-renderables under one root vector symbol. It reuses the
 * most recently chosen sub-renderable while its style matches and asks the factory for a new one
 * otherwise. AddEntity and AddText can first split an entity through DxfRoller, build EntityProps
 * for each piece, pick a target sub-renderable and add the piece to it. Only _lastRnd is tested
 * for a match, so consecutive entities with equal style share one renderable, but a differing
 * entity in between forces a new one even if an older renderable would fit. The root symbol is
 * obtained lazily from the factory the first time a sub-renderable is created.
 */
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Utils;
using QUADATO.Harness.Graphics.Renderables.Common;
using QUADATO.Harness.Graphics.Renderables.Lib2D;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.Extensions;
using QUADATO.Harness.MathLib.Styling;
using System.Collections.Generic;
using WW.Cad.Model.Tables;

namespace QUADATO.Harness.Exchange.DXF
{
    internal class FlexDxfLayer
    {
        public FlexDxfLayer(VectorSymbolFactory fac, bool flatten)
        {
            _symbolFac = fac;
            // When flatten is false, _roller stays null and entities are added without being
            // split.
            _roller = flatten ? new DxfRoller() : null;
        }
        public IImportedVectorSymbol Root
        {
            get
            {
                // The root is fetched once from the factory and cached, so all sub-renderables of
                // this layer hang under the same symbol.
                if (_root == null)
                    _root = _symbolFac.GetRootRenderable();
                return _root;
            }
        }
        public void AddEntity(BaseEntity obj, EntTuple dxfEntity, DxfBlock block, bool swapGreyscaleColors, double lineScale)
        {
            IEnumerable<BaseEntity> all = ObjectExtension.Enumerate(obj);
            // With flattening on, the roller's output replaces the sequence, and every piece it
            // yields is placed separately.
            if (_roller != null)
                all = _roller.FlattenEntity(obj);

            all.ForEach(e =>
            {
                // Every piece gets its own EntityProps built from the same DXF entity and block,
                // so all pieces share color, pattern, width and priority. IsMarker is true only
                // for EntMarker pieces, which sends them to marker-style matching.
                var entp = new EntityProps(dxfEntity, block, swapGreyscaleColors, lineScale, Core.Utils.Utils.ObjectIs<EntMarker>(e));
                var sub = GetSubRnd(e, entp);

                sub.Add(e);
            });
        }
        public void AddText(EntText obj, FlexColor color)
        {
            IEnumerable<BaseEntity> all = ObjectExtension.Enumerate(obj);
            if (_roller != null)
                all = _roller.FlattenEntity(obj);

            all.ForEach(e =>
            {
                // Only the color is set, so Priority keeps its default of zero and becomes the
                // RenderPriority of any text renderable created here. This path calls
                // GetSubRnd_Text directly, which skips the verbose log and leaves _lastRnd
                // unchanged.
                var entp = new EntityProps { Color = color };
                var sub = GetSubRnd_Text(e, entp);

                sub.Add(e);
            });
        }
        private IImportedVectorSubSymbol GetSubRnd(BaseEntity obj, EntityProps entp)
        {
            entp.LogVerbose();

            IImportedVectorSubSymbol res;

            // The first type test that succeeds decides the kind of sub-renderable; anything that
            // is not text, fill or dimension goes to plain graphics.
            if (obj is EntText)
                res = GetSubRnd_Text(obj, entp);

            else if (obj is EntFill)
                res = GetSubRnd_Hatch(obj, entp);

            else if (obj is EntDimBase)
                res = GetSubRnd_Dimension(obj, entp);

            else
                res = GetSubRnd_Graphics(obj, entp);

            // The choice is remembered so the next entity can be tested against it before a new
            // renderable is created.
            _lastRnd = res;

            return res;
        }
        private IImportedVectorSubSymbol GetSubRnd_Text(BaseEntity obj, EntityProps entityProps)
        {
            // The as-cast yields null when the last renderable is of another kind, and the match
            // then fails, so a new text renderable is created.
            if (MatchSubRnd_Text(_lastRnd as IImportedVectorTextRenderable, obj, entityProps))
                return _lastRnd;

            return CreateSubRnd_Text(obj, entityProps);
        }
        private IImportedVectorSubSymbol GetSubRnd_Hatch(BaseEntity obj, EntityProps entityProps)
        {
            if (MatchSubRnd_Hatch(_lastRnd as IImportedVectorGraphicsRenderable, obj, entityProps))
                return _lastRnd;

            return CreateSubRnd_Hatch(obj, entityProps);
        }
        private IImportedVectorSubSymbol GetSubRnd_Dimension(BaseEntity obj, EntityProps entityProps)
        {
            if (MatchSubRnd_Dimension(_lastRnd as IImportedVectorDimensionRenderable, obj, entityProps))
                return _lastRnd;

            return CreateSubRnd_Dimension(obj, entityProps);
        }
        private IImportedVectorSubSymbol GetSubRnd_Graphics(BaseEntity obj, EntityProps entityProps)
        {
            if (MatchSubRnd_Graphics(_lastRnd as IImportedVectorGraphicsRenderable, obj, entityProps))
                return _lastRnd;

            return CreateSubRnd_Graphics(obj, entityProps);
        }
        private bool MatchSubRnd_Text(IImportedVectorTextRenderable tr, BaseEntity obj, EntityProps entityProps)
        {
            EntText thsObj = (EntText)obj;
            bool result = false;

            // match only against text with properties having the same VALUE as passed object
            if (tr != null && tr.Color == entityProps.Color)
            {
                if (tr.Font.Equals(thsObj.Font))
                {
                    result = tr.Direction.EqualsWithEps(thsObj.Direction);
                }
            }

            return result;
        }
        private bool MatchSubRnd_Hatch(IImportedVectorGraphicsRenderable gr, BaseEntity obj, EntityProps entityProps)
        {
            EntFill thsObj = (EntFill)obj;
            bool result = false;

            // match only against graphics with properties having the same VALUE as passed object
            if (gr != null && gr.Color == entityProps.Color && gr.Pattern == entityProps.Pattern && gr.Width.EqualsWithEps((float)entityProps.LineWidth) && gr.MarkerVisible == false && AreSame(gr.Fill, thsObj.FillStyle))
                result = true;

            return result;
        }
        private bool MatchSubRnd_Dimension(IImportedVectorDimensionRenderable gr, BaseEntity obj, EntityProps entityProps)
        {
            EntDimBase thsObj = (EntDimBase)obj;
            var rotation = thsObj.ComputeTextRotation();
            bool result = false;

            // match only against text with properties having the same VALUE as passed object
            if (gr != null)
            {
                // Dimensions ignore color and require an equal font. A 3D sub-symbol then matches
                // on font alone. A 2D one matches when its stored direction is not valid or equals
                // the computed text rotation within tolerance.
                if (gr.Font.Equals(thsObj.Font))
                {
                    // case for 3D assemblies 
                    if (gr is IImportedVectorSubSymbol3D)
                    {
                        result = true;
                    }
                    // ordinary case for 2D
                    else
                    {
                        result = (!gr.Direction.IsValid() || ((double)(gr.Direction)).EqualsWithEps(rotation));
                    }
                }
            }

            return result;
        }
        private bool MatchSubRnd_Graphics(IImportedVectorGraphicsRenderable gr, BaseEntity obj, EntityProps entityProps)
        {
            bool result = false;

            // match only against graphics with properties having the same VALUE as passed object
            if (gr != null && gr.Color == entityProps.Color && gr.Pattern == entityProps.Pattern && gr.MarkerVisible == entityProps.IsMarker && (
                    (!entityProps.IsMarker && gr.Width.EqualsWithEps((float)entityProps.LineWidth)) ||
                    (entityProps.IsMarker && ((double)gr.MarkerSize).EqualsWithEps(entityProps.LineWidth) && gr.MarkerSymbol == entityProps.MSymbol)
                    ) && gr.Fill.Enable == false)
                result = true;

            return result;
        }
        private IImportedVectorSubSymbol CreateSubRnd_Text(BaseEntity obj, EntityProps entityProps)
        {
            // downcast the object
            EntText obj_casted = (EntText)obj;

            var res = _symbolFac.GetTextRenderable(Point3.Zero, obj_casted.Font, entityProps.Color);
            Root.Add(res);
            // The ulong priority is narrowed to int here; the same step is repeated in each Create
            // method.
            res.RenderPriority = (int)entityProps.Priority;
            return res;
        }
        private IImportedVectorSubSymbol CreateSubRnd_Hatch(BaseEntity obj, EntityProps entityProps)
        {
            // downcast the object
            EntFill obj_casted = (EntFill)obj;

            var res = _symbolFac.GetGraphicRenderable(Point3.Zero, (float)entityProps.LineWidth, entityProps.Pattern, entityProps.Color, obj_casted.FillStyle);
            // Markers are switched off explicitly so that MatchSubRnd_Hatch, which requires
            // MarkerVisible to be false, can match this renderable for later hatches.
            res.MarkerVisible = false;
            Root.Add(res);
            res.RenderPriority = (int)entityProps.Priority;
            return res;
        }
        private IImportedVectorSubSymbol CreateSubRnd_Dimension(BaseEntity obj, EntityProps entityProps)
        {
            // downcast the object
            EntDimBase obj_casted = (EntDimBase)obj;
            var rotation = obj_casted.ComputeTextRotation();

            // The dimension renderable receives only the font and rotation, the same two values
            // that MatchSubRnd_Dimension checks.
            var res = _symbolFac.GetDimensionRenderable(Point3.Zero, obj_casted.Font, (float)rotation);
            Root.Add(res);
            res.RenderPriority = (int)entityProps.Priority;
            return res;
        }
        private IImportedVectorSubSymbol CreateSubRnd_Graphics(BaseEntity obj, EntityProps entityProps)
        {
            // No fill is passed, so the factory's default FlexFill is used.
            var res = _symbolFac.GetGraphicRenderable(Point3.Zero, (float)(entityProps.LineWidth), entityProps.Pattern, entityProps.Color);
            Root.Add(res);
            res.RenderPriority = (int)entityProps.Priority;

            if (entityProps.IsMarker)
            {
                // For markers, LineWidth is stored as the marker size, which is the value
                // MatchSubRnd_Graphics compares for later markers.
                res.MarkerSize = (float)entityProps.LineWidth;
                res.MarkerSymbol = entityProps.MSymbol;
                res.MarkerVisible = true;
            }

            return res;
        }
        private bool AreSame(FlexFill f1, FlexFill f2)
        {
            // Fills count as equal when the enable flag, background color, fill color and pattern
            // all match; no other fill field is considered.
            return f1.Enable == f2.Enable && f1.BackgroundColor == f2.BackgroundColor && f1.FillColor == f2.FillColor && f1.Pattern == f2.Pattern;
        }

        private IImportedVectorSymbol _root;
        private readonly VectorSymbolFactory _symbolFac;
        private readonly DxfRoller _roller;
        /// <summary>
        /// This is null until the first GetSubRnd call and then always holds the last renderable
        /// chosen there.
        /// </summary>
        private IImportedVectorSubSymbol _lastRnd;
    }
}
