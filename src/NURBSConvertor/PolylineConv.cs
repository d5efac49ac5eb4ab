/*
 * Breaks a lightweight polyline into polyline entities for its straight runs and NURBS curve
 * entities for its arcs, each keeping the source's visibility. Any other entity is cloned
 * unchanged through DummyConv.
 */
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Graphics.Renderables.Lib2D;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.Lists;
using System.Collections.Generic;
using System.Linq;

namespace QUADATO.Harness.Exchange.DXF.NURBSConvertor
{
	class PolylineConv : SimpleNURBSConverter
	{
        public override IEnumerable<BaseEntity> Convert(BaseEntity entity)
        {
            if (!(entity is EntLWPolyLine lw))
                return DummyConv.CloneConvert(entity).Enumerate();

            IEnumerable<Point3List> polyLinePls = lw.Polylines;
            // Select is lazy, so these entities are built only when the caller enumerates the
            // result, and rebuilt on each enumeration.
            var polyLines = polyLinePls.Select((pl) => { var e = new EntPolyLine(pl); e.Visible = entity.Visible; return e; });

            // SelectMany flattens the NURBS parameter sets of every arc into one sequence.
            IEnumerable<NurbsCurveParameters> arcNurbs = lw.Arcs.SelectMany((av) => av.ToNURBSParams());
            var nurbsArcs = arcNurbs.Select((ncp) => { var e = new EntNurbsCurve(ncp); e.Visible = entity.Visible; return e; });
            // Polylines come before arc curves in the output.
            return polyLines.Cast<BaseEntity>().Concat(nurbsArcs);
        }
    }
}
