/*
 * Picks, for each entity type, an object that turns an entity into simpler entities.
 * ConverterFactory is a singleton whose constructor fills a fixed map once, and GetConverter looks
 * up the entity's Type in that map. Arc and Line share one SimpleNURBSConverter, Polyline has its
 * own PolylineConv, and the other listed types share a single DummyConv.
 */
using System.Collections.Generic;
using QUADATO.Harness.Graphics.Renderables.Lib2D;

namespace QUADATO.Harness.Exchange.DXF.NURBSConvertor
{
    abstract class ConverterBase
    {
        /// <summary>
        /// NURBS conversion function must convert any NURBS based entity type
        /// to simple line or arc or polyline
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public abstract IEnumerable<BaseEntity> Convert(BaseEntity entity);
    }

    /// <summary>
    /// factory to create specific nurbs converters
    /// </summary>
    class ConverterFactory : QUADATO.Harness.Common.Singleton<ConverterFactory>
    {
        private readonly Dictionary<EntityType, ConverterBase> _convs;

        private ConverterFactory()
        {
            _convs = InitConverters();
        }

        /// <summary>
        /// Several keys share one converter instance, so any state a converter kept would carry
        /// over between entities of different types.
        /// </summary>
        private static Dictionary<EntityType, ConverterBase> InitConverters()
        {
            var def = new SimpleNURBSConverter();
            DummyConv dummyConv = new DummyConv();

            return new Dictionary<EntityType, ConverterBase>
            {
                { EntityType.Arc, def },
                { EntityType.Line, def },
                { EntityType.Text, dummyConv },
                { EntityType.MText, dummyConv },
                { EntityType.Polyline, new PolylineConv() },
                { EntityType.Shape, dummyConv },
                { EntityType.Solid, dummyConv },
                { EntityType.Block, dummyConv },
                { EntityType.Point, dummyConv },
                { EntityType.Ellipse, dummyConv },
                { EntityType.PolygonShape, dummyConv },
                { EntityType.Spline, dummyConv },
                { EntityType.Dimension, dummyConv },
            };

        }

        /// <summary>
        /// Returns null for any type not in the map, so callers must check the result before
        /// calling Convert.
        /// </summary>
        internal ConverterBase GetConverter(BaseEntity ent)
        {
            if (!_convs.TryGetValue(ent.Type, out ConverterBase conv))
            {
                return null;
            }

            return conv;
        }
    }
}
