/*
 * Converts an entity by returning its clone, wrapped as a sequence by Enumerate.
 */
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Graphics.Renderables.Lib2D;
using System.Collections.Generic;


namespace QUADATO.Harness.Exchange.DXF.NURBSConvertor
{
	class DummyConv : ConverterBase
	{
        public override IEnumerable<BaseEntity> Convert(BaseEntity entity) => CloneConvert(entity).Enumerate();

        /// <summary>
        /// Also used by PolylineConv as the fallback for entities that are not lightweight
        /// polylines.
        /// </summary>
        internal static BaseEntity CloneConvert(BaseEntity entity)
        {
            return (BaseEntity)entity.Clone();
        }
    }
}
