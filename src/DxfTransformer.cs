/*
 * Walks the model-space entities of a DXF model, converts each supported entity type into a
 * renderable of the harness graphics library and hands it to a FlexDxfLayer together with
 * visibility, colour handling and a scale. Transform builds one matrix from the drawing units, the
 * ExtMin offset and AngleBase, and TransformEntity dispatches each entity by its type name,
 * combining that matrix with the entity's own transform. Block inserts and tables recurse into
 * TransformEntity with the block's entities, swapping CurrentDxfBlock for the duration, which the
 * colour and visibility lookups read. TEXT and MTEXT add their text to the layer directly and
 * return no renderable. Progress goes to the callback after each entity, and cancellation, whether
 * from the callback or from the global Cancelled event once RegisterGlobalEventHandlers has run,
 * is stored in Result and stops every loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.Helpers;
using QUADATO.Harness.MathLib.DataHolders;
using QUADATO.Harness.MathLib.Extensions;
using QUADATO.Harness.MathLib.Lists;
using QUADATO.Harness.MathLib.Styling;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Tables;
using WW.Math;
using QUADATO.Harness.MathLib.Interpolation;
using Matrix4 = QUADATO.Harness.MathLib.Matrix4;
using Point3 = QUADATO.Harness.MathLib.Point3;
using Vector3 = QUADATO.Harness.MathLib.Vector3;
using QUADATO.Harness.MathLib.Utils;
using QUADATO.Harness.MathLib.Utils.Dimensions;
using QUADATO.Harness.Core.Exchange;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Graphics.DXF;
using QUADATO.Harness.Graphics.Renderables.Common;
using QUADATO.Harness.Core.Events;
using System.Drawing;
using QUADATO.Harness.Graphics.Renderables.Lib2D;
using QUADATO.Harness.Core;
using QUADATO.Harness.Exchange.DXF.TextFormaters;

namespace QUADATO.Harness.Exchange.DXF
{
    /// <summary>
    /// Keeps per-run state: Result, the progress counters and the current block are only set inside
    /// Transform and its callees, and _progressAct is not reset at the start of Transform, so one
    /// instance serves one Transform call.
    /// </summary>
    internal class DxfTransformer
    {
        #region Construction

        /// <summary>
        /// swapColors is forwarded to every colour lookup and to AddEntity. onProgress may be null,
        /// in which case ShouldContinue always lets the run go on.
        /// </summary>
        public DxfTransformer(FlexDxfLayer flexModel, bool swapColors, Func<float, string, bool> onProgress)
        {
            _swapGreyscaleColors = swapColors;
            _flexModel = flexModel;
            _topRnd = _flexModel.Root;
            _onProgress = onProgress;
        }

        #endregion Construction

        #region Properties

        /// <summary>
        /// Cancelled when the progress callback returned false or the Cancelled event fired.
        /// Otherwise Ok once Transform has walked all top-level entities. It is not assigned before
        /// Transform finishes.
        /// </summary>
        public ExchangeResult Result { get; private set; }
        /// <summary>
        /// Block whose entities are being converted. GetVisibility, GetColor and AddEntity read it,
        /// so TransformInsert must restore it after recursing into a nested block.
        /// </summary>
        private DxfBlock CurrentDxfBlock 
        { 
            get { return _blockCurrent; }
            set { _blockCurrent = value; }
        }
        /// <summary>
        /// Taken from the model's current dimension style. TransformDimension falls back to it when
        /// a dimension has no style of its own.
        /// </summary>
        private DxfDimensionStyle DefaultDimensionStyle { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Uses the owner block of the model layout, or, failing that, the block named
        /// "*Model_Space", as the root whose entities are converted in order.
        /// </summary>
        public void Transform(DxfModel dxf)
        {
            DxfBlock pBlock = null;
            if (dxf.ModelLayout != null)
                pBlock = dxf.ModelLayout.OwnerBlock;

            if (pBlock == null)
                pBlock = dxf.GetBlockWithName("*Model_Space");

            CurrentDxfBlock = pBlock;

            var pEntities = DxfUtils.GetEntities(pBlock);

            // An empty model is only logged. The loop below then runs zero times and, unless the
            // callback cancels at 0, Result becomes Ok.
            if (pEntities.IsEmpty())
                Logger.WriteError("No entities found");

            DefaultDimensionStyle = dxf.CurrentDimensionStyle;

            // Reciprocal of the ratio of the system length unit. GetScaleFromUnit combines it with
            // the file's InsUnits into one uniform factor.
            double toEhlUnits = 1.0 / Core.Settings.Settings.GetUnits().GetSystemUnit(UNIT_CLASS.LENGTH).Ratio;
            DrawingUnits u = dxf.Header.InsUnits;
            double unitsToScale = DxfUtils.GetScaleFromUnit(u, toEhlUnits);

            Logger.Write("Units: {0} -> scale {1}".FormatMe(u, unitsToScale));

            // Uniform scale with no translation. It is kept in a field so TransformEntity can
            // multiply by its inverse and measure only the non-unit part of an entity's scale.
            _unitScale = new Matrix4D(unitsToScale, 0, 0, 0,
                0, unitsToScale, 0, 0,
                0, 0, unitsToScale, 0,
                0, 0, 0, 1.0);

            // Translation by ExtMin and AngleBase
            Point3 extMinPoint3;
            // When both ExtMin X and Y are within a relative 1e-5 of this constant, no origin
            // shift is applied. Otherwise ExtMin, already scaled into target units, is moved to
            // the origin.
            if ((dxf.Header.ExtMin.X.EqualsRelative(1.0000000200408773E+20, 0.00001) && dxf.Header.ExtMin.Y.EqualsRelative(1.0000000200408773E+20, 0.00001)))
                extMinPoint3 = Point3.Zero;
            else
                extMinPoint3 = DxfUtils.ToPoint3(_unitScale.Transform(dxf.Header.ExtMin));

            // Combines the translation by negative ExtMin with a rotation about Z by the header's
            // AngleBase.
            Matrix4 preTm = Matrix4.FromTranslation(-extMinPoint3.ToVector3())
                * Matrix4.FromRotation((float)dxf.Header.AngleBase * Vector3.UnitZ);
            
            // ExtMin was run through _unitScale before building preTm, so the offset is in the
            // same units as the scaled coordinates it shifts.
            Matrix4D translation = DxfUtils.ToMatrix4D(preTm) * _unitScale;

            // Starts as the count of top-level entities. TransformInsert temporarily multiplies it
            // so nested entities report progress inside their insert's slot.
            _progressMax = (uint)pEntities.Length;
            // Calling the callback with 0 before any work lets the caller cancel up front, which
            // makes Result Cancelled without touching any entity.
            if (ShouldContinue(0.0f))
            {
                int i;
                for (i = 0; i < pEntities.Length; i++)
                {
                    TransformEntity(pEntities[i], translation);
                    if (Result == ExchangeResult.Cancelled)
                        break;
                }
                // A Cancelled result set during the loop, by the callback or by OnCancel, is kept.
                // A loop that ran to its end gives Ok.
                Result = Result == ExchangeResult.Cancelled ? ExchangeResult.Cancelled : (i == pEntities.Length ? ExchangeResult.Ok : ExchangeResult.OkWithWarnings);
            }
            else
                Result = ExchangeResult.Cancelled;
        }

        /// <summary>
        /// Only reached after RegisterGlobalEventHandlers. The flag it sets is polled after each
        /// entity, so the entity in progress still finishes.
        /// </summary>
        private void OnCancel(object sender, EPEventArg e)
        {
            Result = ExchangeResult.Cancelled;
        }

        /// <summary>
        /// Call before Transform so that a global cancel reaches this instance, and pair it with
        /// UnregisterGlobalEventHandlers so the singleton stops referring to the handler.
        /// </summary>
        public void RegisterGlobalEventHandlers()
        {
            Singleton<EventProvider>.Instance.Register(NamedEvents.Cancelled, OnCancel);
        }

        public void UnregisterGlobalEventHandlers()
        {
            Singleton<EventProvider>.Instance.DeRegister(NamedEvents.Cancelled, OnCancel);
        }

        /// <summary>
        /// Converts one entity under the accumulated matrix. preTransform puts the entity's own
        /// Transform to the right of the incoming matrix, so block and insert placement carry into
        /// nested entities. After conversion it adds the renderable, advances progress and may flip
        /// Result to Cancelled.
        /// </summary>
        private void TransformEntity(EntTuple pEntity, Matrix4D transformation)
        {
            Matrix4D preTransform = transformation * ((DxfEntity)pEntity).Transform;
            BaseEntity rnd = null;

            Logger.WriteVerbose("Transforming: {0}".FormatMe(pEntity.EntityType));
            Logger.IncreaseIndentationLevel("{", true);

            switch (pEntity.EntityType)
            {
                // Tables and inserts share TransformInsert, which adds its block's entities itself
                // and leaves rnd null.
                case "ACAD_TABLE":
                case "INSERT":
                    TransformInsert((DxfInsertBase)pEntity, preTransform);
                    break;

                case "ARC":
                    rnd = TransformArc((DxfArc)pEntity, preTransform);
                    break;

                case "CIRCLE":
                    rnd = TransformCircle((DxfCircle)pEntity, preTransform);
                    break;

                case "DIMENSION":
                    rnd = TransformDimension((DxfDimension)pEntity, preTransform);
                    break;

                case "ELLIPSE":
                    rnd = TransformEllipse((DxfEllipse)pEntity, preTransform);
                    break;

                case "HATCH":
                    rnd = TransformHatch((DxfHatch)pEntity, preTransform);
                    break;

                case "LEADER":
                    rnd = TransformLeader((DxfLeader)pEntity, preTransform);
                    break;

                case "LINE":
                    rnd = TransformLine((DxfLine)pEntity, preTransform);
                    break;

                case "LWPOLYLINE":
                    rnd = TransformLwPolyLine((DxfLwPolyline)pEntity, preTransform);
                    break;

                case "MTEXT":
                    rnd = TransformMText((DxfMText)pEntity, preTransform);
                    break;

                case "POLYLINE":
                    rnd = TransformPolyLine(pEntity, preTransform);
                    break;

                case "SPLINE":
                    rnd = TransformSpline((DxfSpline)pEntity, preTransform);
                    break;

                case "TEXT":
                    rnd = TransformText((DxfText)pEntity, preTransform);
                    break;

                case "POINT":
                    rnd = TransformPoint((DxfPoint)pEntity, preTransform);
                    break;

                case "3DFACE":
                    rnd = Transform3DFace((Dxf3DFace)pEntity, preTransform);
                    break;

                // Unhandled types are logged as errors but still count one progress step.
                default:
                    WriteNotImplemented(pEntity);
                    break;
            }

            // On cancellation nothing is added and progress is not advanced. The indentation
            // opened above is still closed.
            if (Result == ExchangeResult.Cancelled)
            {
                Logger.DecreaseIndentationLevel("}", true);
                return;
            }

            if (rnd != null)
            {
                rnd.Visible = DxfUtils.GetVisibility(pEntity, CurrentDxfBlock);

                // Multiplying by the inverse of _unitScale removes the unit conversion, so the
                // measured scale reflects only insert and entity scaling. For example, if GetScale
                // yields 2.0, AddEntity receives 0.002.
                double scale = Graphics.Renderables.Lib2D.Utils.GetScale(DxfUtils.ToMatrix4(preTransform * _unitScale.GetInverse()));
                scale *= 0.001;
                _flexModel.AddEntity(rnd, pEntity, CurrentDxfBlock, _swapGreyscaleColors, scale);
            }
            else
            {
                // INSERT, MTEXT and TEXT return null by design, because they emit their output
                // themselves, so only other null results are reported as skipped.
                if ((pEntity.EntityType != "INSERT") && (pEntity.EntityType != "MTEXT"))
                    if (pEntity.EntityType != "TEXT")
                        Logger.Write("Entity skipped [{0}]".FormatMe(pEntity.EntityType));
            }

            Logger.DecreaseIndentationLevel("}", true);

            // Each entity at every nesting level adds one step. If the counter overshoots the
            // maximum, a warning is logged and the callback is not asked.
            _progressAct++;
            if (_progressAct > _progressMax)
            {
                Logger.WriteWarning("_progressAct > _progressMax");
                return;
            }
            else if (!ShouldContinue((float)_progressAct / (float)_progressMax))
                Result = ExchangeResult.Cancelled;
        }

        /// <summary>
        /// Converts every entity of the inserted block under the insert's matrix, with
        /// CurrentDxfBlock pointing at that block meanwhile. Both counters are scaled by count + 1
        /// so the nested steps fit inside the insert's own step. For example, at 3 of 10 done with
        /// a 4-entity block: 15/50, then 19/50 after the block, then integer division gives 3/10,
        /// and TransformEntity's increment makes 4/10.
        /// </summary>
        private void TransformInsert(DxfInsertBase dxfInsert, Matrix4D mt)
        {
            DxfBlock oldBlock = CurrentDxfBlock;
            CurrentDxfBlock = dxfInsert.Block;

            Logger.Write("Block name: {0}".FormatMe(CurrentDxfBlock.Name));

            var entities = DxfUtils.GetEntities(CurrentDxfBlock);
            uint count = (uint)entities.Length;
            _progressAct *= (count + 1);
            _progressMax *= (count + 1);

            Matrix4D trans = Matrix4D.Identity;
            Matrix4D baseTrans = dxfInsert.Block.BaseTransformation;
            // For a plain insert, the insert's basic insertion matrix and the block base
            // transformation are applied inside mt. A table instead gets its insertion translation
            // on the far left.
            if (dxfInsert is DxfInsert insert)
            {
                Matrix4D insertionTrans = insert.BasicBlockInsertionTransformation;
                trans = mt * insertionTrans * baseTrans;

            }
            else if (dxfInsert is DxfTable tbl)
            {
                trans = GetTableInsertionTransformation(tbl) * mt * baseTrans;
            }
            else
            {
                return;
            }

            // Stops at the first cancellation. The counters are still divided back and the block
            // restored below.
            for (int i = 0; i < count; i++)
            {
                TransformEntity(entities[i], trans);
                if (Result == ExchangeResult.Cancelled)
                    break;
            }
            _progressAct /= (count + 1);
            _progressMax /= (count + 1);

            // Restoring the outer block keeps colour and visibility lookups correct for sibling
            // entities that follow the insert.
            CurrentDxfBlock = oldBlock;
        }

        /// <summary>
        /// Builds a matrix with unchanged axes and a fourth vector holding the insertion point
        /// times 0.001 with w = 1. For example, an insertion point (1000, 2000, 0) gives (1, 2, 0).
        /// </summary>
        private Matrix4D GetTableInsertionTransformation(DxfTable table)
        {
            Point3D p = table.InsertionPoint;
            Vector4D vx = new Vector4D(1, 0, 0, 0);
            Vector4D vy = new Vector4D(0, 1, 0, 0);
            Vector4D vz = new Vector4D(0, 0, 1, 0);
            Vector4D vo = new Vector4D(0.001 * p.X, 0.001 * p.Y, 0.001 * p.Z, 1);
            return new Matrix4D(vx, vy, vz, vo);
        }

        /// <summary>
        /// Arc angles, radius and normal go unchanged to GetArcVals, which applies trans and the
        /// ZAxis.
        /// </summary>
        private BaseEntity TransformArc(DxfArc dxfEntity, Matrix4D trans)
        {
            Logger.WriteVerbose("[" + dxfEntity.Center.X + ", " + dxfEntity.Center.Y + ", " + dxfEntity.Radius + "]");

            return new EntEllipticalArc(DxfUtils.GetArcVals(dxfEntity.Center, dxfEntity.Radius, dxfEntity.StartAngle, dxfEntity.EndAngle, dxfEntity.ZAxis, trans));
        }

        private BaseEntity TransformCircle(DxfCircle dxfEntity, Matrix4D trans)
        {
            Logger.WriteVerbose("[" + dxfEntity.Center.X + ", " + dxfEntity.Center.Y + ", " + dxfEntity.Radius + "]");

            // A circle is treated as an arc sweeping the full 0 to 2π.
            return new EntEllipticalArc(DxfUtils.GetArcVals(dxfEntity.Center, dxfEntity.Radius, 0, 2 * Math.PI, dxfEntity.ZAxis, trans));
        }

        /// <summary>
        /// Only aligned dimensions and their subclasses, linear among them, are converted. Any
        /// other dimension kind is logged as not implemented and yields null.
        /// </summary>
        private BaseEntity TransformDimension(DxfDimension dxfEntity, Matrix4D trans)
        {
            if (dxfEntity is DxfDimension.Aligned dd)
            {
                DimOrientation or = DimOrientation.Aligned;
                if (dd is DxfDimension.Linear linear)
                {
                    // The rotation is measured in quarter turns. Near-integer values pick
                    // Horizontal for even and Vertical for odd, for example π gives 2 and
                    // Horizontal, π/2 gives 1 and Vertical. A value like 0.3 rad gives 0.19 and
                    // stays Aligned.
                    double angle = Math.Abs(linear.Rotation / (Math.PI / 2));
                    int intAngle = (int)Math.Round(angle);
                    if (Math.Abs(angle - intAngle) < 0.00001f)
                        or = intAngle % 2 == 0 ? DimOrientation.Horizontal : DimOrientation.Vertical;
                }

                string text = MTextFormater.GetText(dd.Text);
                // An empty override means the plain measured value, written as the "<>"
                // placeholder that is substituted below.
                if (string.IsNullOrEmpty(text))
                    text = "<>";

                Point3D p1 = trans.Transform(dd.ExtensionLine1StartPoint);
                Point3D p2 = trans.Transform(dd.ExtensionLine2StartPoint);
                Point3D pm = trans.Transform(dd.TextMiddlePoint);

                if (text.Contains("<>"))
                {
                    double l;
                    var unit = UNIT_CLASS.LENGTH.ToUnitClass().Units[Core.Settings.Settings.GetUnits().GetDefaultUnit(UNIT_CLASS.LENGTH)];
                    // With a stored measurement, the normalized direction between the transformed
                    // extension points is transformed again by trans, and its length multiplies
                    // the measurement. Without one, the length comes from the transformed points
                    // according to the orientation.
                    if (dd.Measurement > 0)
                    {
                        Vector3D v = new Vector3D(p2 - p1);
                        v.Normalize();
                        l = trans.Transform(v).GetLength() * dd.Measurement;
                    }
                    else
                    {
                        switch (or)
                        {
                            case DimOrientation.Horizontal:
                                l = Math.Abs(p1.X - p2.X);
                                break;
                            case DimOrientation.Vertical:
                                l = Math.Abs(p1.Y - p2.Y);
                                break;
                            default:
                                l = Vector3D.Subtract(new Vector3D(p1), new Vector3D(p2)).GetLength();
                                break;
                        }
                    }
                    // The placeholder becomes the rounded value of unit ratio × length × the
                    // style's linear scale factor (1 without a style), followed by the unit name.
                    // For example, length 12.5, ratio 1 and factor 2 give RoundedValue(25) plus
                    // the name.
                    text = text.Replace("<>", Core.Utils.Utils.RoundedValue(unit.Ratio * l * (dd.DimensionStyle != null ? dd.DimensionStyle.LinearScaleFactor : 1.0)) + unit.Name);
                }
                DxfDimensionStyle style = DefaultDimensionStyle;
                if (dd.DimensionStyle != null)
                    style = dd.DimensionStyle;

                // Text height is the style height multiplied by the scale of trans, so dimension
                // text follows block and unit scaling.
                FlexFont ff = DxfUtils.GetFont(style.TextStyle.FontFamily.Name, style.TextHeight * DxfUtils.GetScaleD(trans), style.TextStyle.FontStyle);

                return new EntDimLine(DxfUtils.ToPoint3(p1), DxfUtils.ToPoint3(p2), DxfUtils.ToPoint3(pm), text, or, ff);
            }
            WriteNotImplemented(dxfEntity);
            return null;
        }

        private BaseEntity TransformEllipse(DxfEllipse dxfEntity, Matrix4D trans)
        {
            ElArcVals vals = DxfUtils.GetElArcVals(dxfEntity.Center, dxfEntity.MajorAxisEndPoint, dxfEntity.MinorToMajorRatio,
                      dxfEntity.StartParameter, dxfEntity.EndParameter, dxfEntity.ZAxis, trans);
            // Ellipses whose sweep is flagged as too small are emitted as a straight line between
            // the two points ToLine returns.
            if (vals.AngleTooSmall)
            {
                var l = vals.ToLine();
                return new EntLine(l[0], l[1]);
            }
            else
                return new EntEllipticalArc(vals);
        }

        /// <summary>
        /// Builds one fill from all boundary paths. Each path becomes one point list, and the
        /// indices of outermost paths are collected in outer. The FlexFill gets the hatch's
        /// pattern, white with 0f, and the entity colour resolved against the current block.
        /// </summary>
        private BaseEntity TransformHatch(DxfHatch dxfEntity, Matrix4D trans)
        {
            FlexFill fs = new FlexFill(true, DxfUtils.GetFillPattern(dxfEntity), new FlexColor(FlexColor.White, 0f), DxfUtils.GetColor(dxfEntity, CurrentDxfBlock, _swapGreyscaleColors));

            Logger.WriteVerbose("FillStyle: " + fs);

            ElArcValList arcs = new ElArcValList();
            ArcValList arcs2 = new ArcValList();
            Point3ListList l = new Point3ListList();
            List<int> outer = new List<int>();

            foreach (DxfHatch.BoundaryPath p in dxfEntity.BoundaryPaths)
            {
                Point3List pl = null;
                if (p.IsPolyline)
                {
                    Logger.WriteVerbose("BoundaryPath = Polyline [" + p.PolylineData.Vertices.Count + "]");
                    pl = new Point3List(DxfUtils.VerticesToPolyline(p.PolylineData.Vertices, trans));
                }
                else
                {
                    // One approximator per edge-based path, used only for spline edges.
                    DxfApproximator approximator = new DxfApproximator();
                    // Edges are flattened to points in order. Distinct keeps the first occurrence
                    // of each point, which removes endpoints shared by consecutive edges and also
                    // any later repeat of an earlier point.
                    pl = new Point3List(p.Edges.SelectMany(e =>
                    {  
                        if (e is DxfHatch.BoundaryPath.EllipseEdge)
                            return QUADATO.Harness.MathLib.Utils.Math2D.GenerateEllipticalArcPoints(DxfUtils.GetBoundaryEllipse((DxfHatch.BoundaryPath.EllipseEdge)e, trans));
                        else if (e is DxfHatch.BoundaryPath.ArcEdge)
                            return QUADATO.Harness.MathLib.Utils.Math2D.GenerateArcPoints(DxfUtils.GetBoundaryArc((DxfHatch.BoundaryPath.ArcEdge)e, trans));
                        else if (e is DxfHatch.BoundaryPath.LineEdge)
                            return new[] { DxfUtils.ToPoint3(trans.Transform(((DxfHatch.BoundaryPath.LineEdge)e).Start)),
                                           DxfUtils.ToPoint3(trans.Transform(((DxfHatch.BoundaryPath.LineEdge)e).End))};
                        else if (e is DxfHatch.BoundaryPath.SplineEdge)
                            return approximator.Approximate(e as DxfHatch.BoundaryPath.SplineEdge, trans);
                        else
                        {
                            // Unknown edge kinds add no points but are logged, so the remaining
                            // edges still form the path.
                            Logger.Write("Hatch: Edge type not recognized [" + e.GetType() + "]");
                            return new Point3[0];
                        }
                    }).Distinct());
                }
                l.Add(pl);
                // Records the position of the list just added, so EntFill can tell outer
                // boundaries from holes.
                if (p.IsOutermost)
                    outer.Add(l.IndexOf(pl));
            }
            return new EntFill(l, outer, arcs, arcs2, fs);
        }

        private BaseEntity TransformLeader(DxfLeader dxfEntity, Matrix4D trans)
        {
            Point3List vertices = new Point3List();
            // Leader vertices are transformed in order. When the annotation is MText, its
            // insertion point is appended so the line reaches the text.
            vertices.AddRange(dxfEntity.Vertices.Select(p => DxfUtils.ToPoint3(trans.Transform(p))));
            if (dxfEntity.AssociatedAnnotation is DxfMText mtext)
                vertices.Add(DxfUtils.ToPoint3(trans.Transform(mtext.InsertionPoint)));
            return new EntLeader(vertices.ToArray(), dxfEntity.ArrowHeadEnabled);
        }

        private BaseEntity TransformLine(DxfLine dxfEntity, Matrix4D trans)
        {
            return new EntLine(DxfUtils.ToPoint3(trans.Transform(dxfEntity.Start)),
                                       DxfUtils.ToPoint3(trans.Transform(dxfEntity.End)));
        }

        /// <summary>
        /// Splits the polyline into straight runs and arcs. Segment i goes from vertex i to i + 1,
        /// and for a closed polyline the modulo adds the closing segment from the last vertex to
        /// the first. For example, with 4 closed vertices and a bulge only on vertex 1: [p0,p1],
        /// then an arc, then [p2,p3], extended to [p2,p3,p0].
        /// </summary>
        private BaseEntity TransformLwPolyLine(DxfLwPolyline dxfEntity, Matrix4D trans)
        {
            Point3ListList l = new Point3ListList();
            ArcValList arcs = new ArcValList();

            int count = dxfEntity.Vertices.Count;
            int lastIndex = dxfEntity.Closed == true ? count : count - 1;
            for (int i = 0; i < lastIndex; i++)
            {
                var v1 = dxfEntity.Vertices[i];
                var v2 = dxfEntity.Vertices[(i + 1) % count];
                Point3 p1 = DxfUtils.ToPoint3(trans.Transform(DxfUtils.ToPoint3D(v1)));
                Point3 p2 = DxfUtils.ToPoint3(trans.Transform(DxfUtils.ToPoint3D(v2)));

                // A straight segment extends the last run when that run ends at p1. Otherwise it
                // starts a new run, so a bulged segment always breaks the run.
                if (v1.Bulge.IsCloseToZero(1E-12))
                {
                    Point3List pl2 = l.LastOrDefault();
                    if (pl2 == null || pl2.Count == 0 || !pl2.Last().EqualsWithEps(p1))
                    {
                        pl2 = new Point3List();
                        l.Add(pl2);
                        pl2.Add(p1);
                    }
                    pl2.Add(p2);
                }
                else
                {
                    // The bulge is turned into arc values. Arcs with a radius close to zero are
                    // dropped.
                    ArcVals av3 = Obsolete_EntDonut.ComputeArcD(p1, p2, v1.Bulge);
                    if (!av3.Radius.IsCloseToZero())
                        arcs.Add(av3);
                }
            }
            return new EntLWPolyLine(l, arcs);
        }
        /// <summary>
        /// MText output goes through MTextFormater straight into the layer with black and white
        /// swapped, and null is returned. The vertical attachment maps inverted, bottom to
        /// TxtVLocation.Top and top to Bottom. Attachment points not listed keep Left/Top.
        /// </summary>
        private BaseEntity TransformMText(DxfMText dxfEntity, Matrix4D trans)
        {
            TxtHLocation th = TxtHLocation.Left;
            TxtVLocation tv = TxtVLocation.Top;

            switch(dxfEntity.AttachmentPoint)
            {
                case AttachmentPoint.BottomCenter:
                    {
                        tv = TxtVLocation.Top;
                        th = TxtHLocation.Center;
                        break;
                    }
                case AttachmentPoint.BottomLeft:
                    {
                        tv = TxtVLocation.Top;
                        th = TxtHLocation.Left;
                        break;
                    }
                case AttachmentPoint.BottomRight:
                    {
                        tv = TxtVLocation.Top;
                        th = TxtHLocation.Right;
                        break;
                    }
                case AttachmentPoint.MiddleCenter:
                    {
                        tv = TxtVLocation.Center;
                        th = TxtHLocation.Center;
                        break;
                    }
                case AttachmentPoint.MiddleLeft:
                    {
                        tv = TxtVLocation.Center;
                        th = TxtHLocation.Left;
                        break;
                    }
                case AttachmentPoint.MiddleRight:
                    {
                        tv = TxtVLocation.Center;
                        th = TxtHLocation.Right;
                        break;
                    }
                case AttachmentPoint.TopCenter:
                    {
                        tv = TxtVLocation.Bottom;
                        th = TxtHLocation.Center;
                        break;
                    }
                case AttachmentPoint.TopLeft:
                    {
                        tv = TxtVLocation.Bottom;
                        th = TxtHLocation.Left;
                        break;
                    }
                case AttachmentPoint.TopRight:
                    {
                        tv = TxtVLocation.Bottom;
                        th = TxtHLocation.Right;
                        break;
                    }
            }

            // The position is the origin under trans. Since trans includes the entity's own
            // Transform, the insertion point comes from there. Rotation is read from the entity's
            // XAxis, not from trans.
            Point3D pos = trans.Transform(Point3D.Zero);
            double scale = DxfUtils.GetScaleD(trans);
            double rot = Math.Atan2(dxfEntity.XAxis.Y, dxfEntity.XAxis.X);
            FontStyle style = dxfEntity.Style.FontStyle;
            FlexFont ff = DxfUtils.GetFont(dxfEntity.Style.FontFamily.Name, dxfEntity.Height * scale, style);
            MTextFormater tfr = new MTextFormater(pos, dxfEntity.Text, DxfUtils.GetColor(dxfEntity, CurrentDxfBlock, _swapGreyscaleColors), ff, new FlexSpacing((float)dxfEntity.LineSpacingFactor),
                            tv, th, rot, scale);

            Logger.IncreaseIndentationLevel("{", false);
            Logger.Write("unformated text: {0}".FormatMe(dxfEntity.Text));

            foreach (var kvp in tfr.Texts)
                _flexModel.AddText(kvp.Key, DxfLibrary.SwapBlackWhite(kvp.Value));

            Logger.DecreaseIndentationLevel("}", false);

            return null;
        }

        /// <summary>
        /// POLYLINE entities are handled in their 2D and 3D forms. A closed polyline repeats its
        /// first point at the end. Other polyline kinds are logged and skipped.
        /// </summary>
        private BaseEntity TransformPolyLine(DxfEntity dxfEntity, Matrix4D trans)
        {
            Point3List l = new Point3List();

            if (dxfEntity is DxfPolyline2D p2d)
            {
                foreach (var vertex in p2d.Vertices)
                    l.Add(DxfUtils.ToPoint3(trans.Transform(DxfUtils.ToPoint3D(vertex))));
                if (p2d.Closed)
                    l.Add(l[0]);
            }
            else if (dxfEntity is DxfPolyline3D p3d)
            {
                foreach (var vertex in p3d.Vertices)
                    l.Add(DxfUtils.ToPoint3(trans.Transform(DxfUtils.ToPoint3D(vertex))));
                if (p3d.Closed)
                    l.Add(l[0]);
            }
            else
            {
                WriteNotImplemented(dxfEntity);
                return null;
            }

            return new EntPolyLine(l);
        }

        /// <summary>
        /// Builds a NURBS curve from the transformed control points. With no stored weights,
        /// GenerateSequence(1, 1, n) supplies one weight per control point.
        /// </summary>
        private BaseEntity TransformSpline(DxfSpline dxfEntity, Matrix4D trans)
        {
            int degree = dxfEntity.Degree;
            Point3[] points = DxfUtils.ToPoint3(dxfEntity.ControlPoints, false, trans);
            float[] weights = DxfUtils.ToReal(dxfEntity.Weights, 1.0);
            if (weights.Length == 0)
                weights = MathUtils.GenerateSequence(1, 1, points.Length);

            float[] knots = null;
            // Invalid knots are computed from the degree and point count. Valid knots get the
            // reciprocal of the last knot for ToReal, for example 0.1 when the vector ends at 10.
            // An empty knot list leaves knots null.
            if (!dxfEntity.KnotsValid)
                knots = Interpolation.ComputeKnots(degree, points.Length);
            else
            {
                List<double> dxfKnots = new List<double>(dxfEntity.Knots);
                if (dxfKnots.Count > 0)
                    knots = DxfUtils.ToReal(dxfKnots, (float)(1.0 / dxfEntity.Knots[dxfEntity.Knots.Count - 1]));
            }

            // Falls back to a polyline through the transformed fit points when control points are
            // missing or fewer than two, or when the weight count does not match, provided fit
            // points exist. Otherwise the NURBS is built regardless.
            if (points == null || points.Length < 2 || weights.Length != points.Length)
            {
                if (dxfEntity.FitPoints != null && dxfEntity.FitPoints.Count > 0)
                {
                    Point3List fitPoints = new Point3List();
                    foreach (var vertex in dxfEntity.FitPoints)
                        fitPoints.Add(DxfUtils.ToPoint3(trans.Transform(vertex)));
                    if (dxfEntity.Closed)
                        fitPoints.Add(fitPoints[0]);

                    return new EntPolyLine(fitPoints);
                }
            }
            return new EntNurbsCurve(degree, points, weights, knots);
        }

        /// <summary>
        /// Blank or whitespace text yields nothing. Otherwise the text is added to the layer
        /// directly and null is returned.
        /// </summary>
        private BaseEntity TransformText(DxfText dxfEntity, Matrix4D trans)
        {
            if (dxfEntity.Text.Trim().Length == 0)
                return null;

            TxtVLocation tv = TxtVLocation.Top;
            TxtHLocation th = TxtHLocation.Left;
            // Vertical alignment maps inverted as for MText, baseline and bottom to Top, top to
            // Bottom. Horizontal Middle below also forces vertical centring.
            switch (dxfEntity.VerticalAlignment)
            {
                case TextVerticalAlignment.Baseline:
                case TextVerticalAlignment.Bottom:
                    tv = TxtVLocation.Top;
                    break;

                case TextVerticalAlignment.Middle:
                    tv = TxtVLocation.Center;
                    break;

                case TextVerticalAlignment.Top:
                    tv = TxtVLocation.Bottom;
                    break;
            }
            switch (dxfEntity.HorizontalAlignment)
            {
                case TextHorizontalAlignment.Left:
                    th = TxtHLocation.Left;
                    break;

                case TextHorizontalAlignment.Center:
                    th = TxtHLocation.Center;
                    break;

                case TextHorizontalAlignment.Right:
                    th = TxtHLocation.Right;
                    break;

                case TextHorizontalAlignment.Middle:
                    th = TxtHLocation.Center;
                    tv = TxtVLocation.Center;
                    break;
            }
            Point3D pos = trans.Transform(Point3D.Zero);
            string content = dxfEntity.Text;
            // The height already includes the scale of trans, so TextFormater is given 1 as its
            // own scale. Rotation is passed as stored, and colours are not swapped here, unlike
            // MText.
            FlexFont ff = DxfUtils.GetFont(dxfEntity.Style.FontFamily.Name, dxfEntity.Height * DxfUtils.GetScaleD(trans), dxfEntity.Style.FontStyle);
            ff.WidthFactor = (float)dxfEntity.WidthFactor;

            Logger.WriteVerbose("Font: {0}".FormatMe(ff.FamilyName));
            Logger.WriteVerbose("String: {0}".FormatMe(content));

            float rotation = (float)dxfEntity.Rotation;

            FlexColor color = DxfUtils.GetColor(dxfEntity, CurrentDxfBlock, _swapGreyscaleColors);
            TextFormater tfr = new TextFormater(pos, content, color, ff, tv, th, rotation, 1);

            tfr.Texts.ForEach(kvp =>
            {
                _flexModel.AddText(kvp.Key, kvp.Value);
            });

            return null;
        }

        private BaseEntity TransformPoint(DxfPoint dxfEntity, Matrix4D trans)
        {
            Point3D dst = trans.Transform(dxfEntity.Position);
            Logger.WriteVerbose("[" + dxfEntity.Position.X + ", " + dxfEntity.Position.Y + "]");
            // The point's Thickness becomes the marker's size value.
            return new EntMarker(DxfUtils.ToPoint3(dst), (float)dxfEntity.Thickness);
        }

        /// <summary>
        /// Emits the face's points as one polyline closed by repeating the first point.
        /// </summary>
        private BaseEntity Transform3DFace(Dxf3DFace dxfEntity, Matrix4D trans)
        {
            Point3List l = new Point3List();
            l.AddRange(dxfEntity.Points.Select(point => DxfUtils.ToPoint3(trans.Transform(point))));
            l.Add(l[0]);
            return new EntPolyLine(l);
        }

        #region Utils

        /// <summary>
        /// True when there is no callback. Only an explicit false from the callback stops the run.
        /// </summary>
        private bool ShouldContinue(float progress, string caption = null)
        {
            return _onProgress?.Invoke(progress, caption) != false;
        }

        private void WriteNotImplemented(DxfEntity ent)
        {
            Logger.WriteError("Not implemented conversion [{0}] - {1}".FormatMe(ent.EntityType, ent.GetType().ToString()));
        }

        #endregion Utils
        #endregion Methods

        #region Fields

        FlexDxfLayer _flexModel;
        ITransformRenderable _topRnd;
        /// <summary>
        /// Both are scaled up by TransformInsert while a block is in progress and divided back
        /// afterwards, so only their ratio is meaningful during nesting.
        /// </summary>
        uint _progressMax;
        uint _progressAct;
        bool _swapGreyscaleColors;
        DxfBlock _blockCurrent = null;
        /// <summary>
        /// Unit-only scale from Transform, needed by TransformEntity to factor units out of the
        /// scale handed to AddEntity.
        /// </summary>
        Matrix4D _unitScale;
        Func<float, string, bool> _onProgress;
        
        #endregion Fields
    }
}
