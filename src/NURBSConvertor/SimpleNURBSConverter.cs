/*
 * Turns any INURBSConvertible entity into NURBS curve entities, one per parameter set, each
 * copying the entity's visibility.
 */
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Graphics.Renderables.Lib2D;
using QUADATO.Harness.MathLib;
using System.Collections.Generic;
using System.Linq;

namespace QUADATO.Harness.Exchange.DXF.NURBSConvertor
{
	class SimpleNURBSConverter : ConverterBase
	{
        public override IEnumerable<BaseEntity> Convert(BaseEntity entity)
        {
            // Other entities give null rather than an empty sequence, so callers must check before
            // enumerating.
            if (!(entity is INURBSConvertible nc))
                return null;

            return nc.ToNURBSParams().Select((ncp) => { var e = new EntNurbsCurve(ncp); e.Visible = entity.Visible; return e; });
        }
    }
}
