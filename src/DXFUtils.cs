/*
 * Converts DXF model data from the WW.Cad types into the harness's own points, vectors, matrices,
 * colours, line and fill patterns, arc values, fonts and ordered entity lists. Coordinate
 * converters narrow doubles to floats, and several of them apply a Matrix4D first. The matrix
 * helpers split a transform into scale and Z rotation, which the arc helpers use for radii and
 * angles. The style helpers resolve ByBlock and ByLayer settings through the block's BlockBegin
 * entity and the entity's layer. Hatch helpers flatten boundary edges into point lists, expanding
 * bulged polyline segments into arc points. The only shared state is the two public static fields
 * at the end.
 */
#region Using Directives

using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Exchange;
using QUADATO.Harness.Core.Utils;
using QUADATO.Harness.Graphics;
using QUADATO.Harness.Graphics.DXF;
using QUADATO.Harness.Graphics.Renderables;
using QUADATO.Harness.Graphics.Renderables.Lib2D;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.DataHolders;
using QUADATO.Harness.MathLib.Lists;
using QUADATO.Harness.MathLib.Styling;
using QUADATO.Harness.MathLib.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using WW.Cad.Base;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Objects;
using WW.Cad.Model.Tables;
using WW.Math;

#endregion

namespace QUADATO.Harness.Exchange.DXF
{
    public static class DxfUtils
    {
        #region Point and Vertices
        /// <summary>
        /// Adds the two points component by component and stays in double precision, unlike
        /// Point3Add further down, which narrows the sum to float.
        /// </summary>
        internal static Point3D Point3DAdd( this Point3D p1, Point3D p2 )
        {
            return new Point3D( p1.X + p2.X, p1.Y + p2.Y, p1.Z + p2.Z );
        }

        /// <summary>
        /// Transforms each point by trans and then narrows it to float. When closed is true, the
        /// array gets one extra slot that repeats the first point, so three points become four
        /// entries. With an empty list and closed set, the result is a single default Point3.
        /// </summary>
        internal static Point3[] ToPoint3( List<Point3D> fPoint3D, bool closed, Matrix4D trans )
        {
            var nPoints = new Point3[fPoint3D.Count + ( closed ? 1 : 0 )];

            for ( var i = 0 ; i < fPoint3D.Count ; i++ )
            {
                nPoints[i] = ToPoint3( trans.Transform( fPoint3D[i] ) );
            }

            if ( closed )
                nPoints[nPoints.Length - 1] = nPoints[0];

            return nPoints;
        }

        /// <summary>
        /// Returns the points for one hatch polyline segment, from v1 towards v2. Only the start
        /// point is returned when the bulge is near zero, because the next segment's call supplies
        /// v2. Otherwise the arc is computed from the transformed endpoints and v1's bulge, and its
        /// Start and End fractions of a turn are scaled by 2π.
        /// </summary>
        internal static Point3[] ToPoint3( DxfHatch.BoundaryPath.Polyline.Vertex v1, DxfHatch.BoundaryPath.Polyline.Vertex v2, Matrix4D trans )
        {
            if ( v1.Bulge.IsCloseToZero() )
                return new Point3[] { ToPoint3( trans.Transform( ToPoint3D( v1 ) ) ) };

            // Every GenerateArcPoints call below gets this segment count. An arc that wraps past
            // angle zero makes two calls and so yields roughly twice as many points.
            var numSegments = 72;
            var seq = new Point3List( numSegments );
            var arcVals = Obsolete_EntDonut.ComputeArcD( ToPoint3( trans.Transform( ToPoint3D( v1 ) ) ),
                                            ToPoint3( trans.Transform( ToPoint3D( v2 ) ) ),
                                            v1.Bulge );
            var twoPI = (float)( 2 * Math.PI );
            // An End that is not greater than Start means the arc crosses angle zero. It is then
            // drawn in two pieces. Example: Start 0.9 and End 0.1 produce 1.8π to 2π, then 0 to
            // 0.2π.
            if ( arcVals.End > arcVals.Start )
                seq.AddRange( Math2D.GenerateArcPoints( arcVals.Center, arcVals.Radius, arcVals.Start * twoPI, arcVals.End * twoPI, numSegments ) );
            else
            {
                seq.AddRange( Math2D.GenerateArcPoints( arcVals.Center, arcVals.Radius, arcVals.Start * twoPI, twoPI, numSegments ) );
                seq.AddRange( Math2D.GenerateArcPoints( arcVals.Center, arcVals.Radius, 0, arcVals.End * twoPI, numSegments ) );
            }

            return seq.ToArray();
        }

        internal static Point3 ToPoint3( this Point3D point )
        {
            return ToPoint3( point.X, point.Y, point.Z );
        }

        internal static Point3 ToPoint3( this Point2D point )
        {
            return ToPoint3( point.X, point.Y, 0 );
        }

        internal static Point3 ToPoint3( this Vector2D v )
        {
            return ToPoint3( v.X, v.Y, 0 );
        }

        /// <summary>
        /// Dispatches on the runtime vertex type. Any DxfVertex that is neither 2D nor 3D maps to
        /// Point3.Zero and is not reported.
        /// </summary>
        internal static Point3 ToPoint3( this DxfVertex point )
        {
            if ( point is DxfVertex2D )
                return ToPoint3( (DxfVertex2D)point );
            if ( point is DxfVertex3D )
                return ToPoint3( (DxfVertex3D)point );

            return Point3.Zero;
        }

        internal static Point3 ToPoint3( this DxfVertex2D point )
        {
            return ToPoint3( point.X, point.Y, 0 );
        }

        internal static Point3 ToPoint3( this DxfVertex3D point )
        {
            return ToPoint3( point.X, point.Y, point.Z );
        }

        internal static Point3 ToPoint3( this DxfLwPolyline.Vertex point )
        {
            return ToPoint3( point.X, point.Y, 0 );
        }

        internal static Point3 ToPoint3( this DxfHatch.BoundaryPath.Polyline.Vertex point )
        {
            return ToPoint3( point.X, point.Y, 0 );
        }

        /// <summary>
        /// Every Point3 overload funnels through here. Each double is cast to float, so digits
        /// beyond single precision are lost, which matters for large drawing coordinates.
        /// </summary>
        internal static Point3 ToPoint3( double X, double Y, double Z )
        {
            return new Point3( (float)X, (float)Y, (float)Z );
        }
        #endregion Point and Vertices

        #region MathLib Type Converters

        internal static Point3D ToPoint3D( this Point3 p )
        {
            return new Point3D( p.x, p.y, p.z );
        }

        internal static Point3D ToPoint3D( this Point2D p )
        {
            return new Point3D( p.X, p.Y, 0 );
        }

        internal static Point3D ToPoint3D( this IVertex2D p )
        {
            // Reads only Position.X and Y. Z is fixed at 0 whatever else the vertex holds.
            return new Point3D( p.Position.X, p.Position.Y, 0 );
        }

        internal static Point3D ToPoint3D( this DxfVertex3D p )
        {
            return new Point3D( p.X, p.Y, p.Z );
        }

        internal static Point3D ToPoint3D( DxfHatch.BoundaryPath.Polyline.Vertex p )
        {
            return new Point3D( p.X, p.Y, 0 );
        }

        internal static Vector3 ToVector3( this Point3D pt )
        {
            return ToVector3( pt.X, pt.Y, pt.Z );
        }

        internal static Vector3 ToVector3( this Vector3D vec )
        {
            return ToVector3( vec.X, vec.Y, vec.Z );
        }

        internal static Vector3 ToVector3( double X, double Y, double Z )
        {
            return new Vector3( (float)X, (float)Y, (float)Z );
        }

        internal static Vector3D ToVector3D( this Vector2D v )
        {
            return new Vector3D( v.X, v.Y, 0 );
        }

        /// <summary>
        /// Copies all sixteen elements to the same row and column indices, narrowing each to float.
        /// ToMatrix4D is the widening reverse, so a round trip keeps only float precision.
        /// </summary>
        internal static Matrix4 ToMatrix4( this Matrix4D m )
        {
            return new Matrix4( (float)m.M00, (float)m.M01, (float)m.M02, (float)m.M03,
                                (float)m.M10, (float)m.M11, (float)m.M12, (float)m.M13,
                                (float)m.M20, (float)m.M21, (float)m.M22, (float)m.M23,
                                (float)m.M30, (float)m.M31, (float)m.M32, (float)m.M33 );
        }

        internal static Matrix4D ToMatrix4D( this Matrix4 m )
        {
            return new Matrix4D( m.m00, m.m01, m.m02, m.m03,
                                 m.m10, m.m11, m.m12, m.m13,
                                 m.m20, m.m21, m.m22, m.m23,
                                 m.m30, m.m31, m.m32, m.m33 );
        }

        /// <summary>
        /// Multiplies each value by factor before narrowing, so the output keeps the input's length
        /// and order. An empty list gives an empty array.
        /// </summary>
        internal static float[] ToReal( List<double> fNums, double factor )
        {
            var mNums = new float[fNums.Count];
            for ( var i = 0 ; i < fNums.Count ; i++ )
            {
                mNums[i] = (float)( fNums[i] * factor );
            }
            return mNums;
        }

        /// <summary>
        /// Lists the names of the font families that System.Drawing reports as installed on the
        /// running machine, in the order it enumerates them.
        /// </summary>
        internal static List<string> GetFonts()
        {
            var gFonts = new List<string>();
            foreach ( FontFamily family in FontFamily.Families )
            {
                gFonts.Add( family.Name );
            }

            return gFonts;
        }
        #endregion MathLib Type Converters

        /// <summary>
        /// Wraps an angle in radians into one full turn through AngleUtils.AngleWrapTo2Pi. The arc
        /// helpers rely on this before dividing by 2π.
        /// </summary>
        internal static double FitAngle( double ang )
        {
            return AngleUtils.AngleWrapTo2Pi( ang );
        }

        /// <summary>
        /// Returns only the Z component of GetRotation, in radians. Tracing GetRotation with M02 =
        /// 0, this equals -atan2(M01, M00) of the scale-free matrix.
        /// </summary>
        internal static double Get2DRotation( Matrix4D m )
        {
            return GetRotation( m ).Z;
        }

        /// <summary>
        /// Extracts three rotation angles in radians from the upper 3×3 block, after the scale has
        /// been divided out.
        /// </summary>
        internal static Vector3D GetRotation( Matrix4D matrix )
        {
            // Multiplying by the inverse of the scale matrix first leaves only rotation terms, so
            // the angles below are read from unit-length rows.
            Matrix4D newM = Matrix4D.Multiply( MatrixFromScale( GetScale( matrix ) ).GetInverse(), matrix );

            // Clamps M02 into [-1, 1] before Asin, because rounding can push a unit-length term
            // slightly outside that range, and Asin would then return NaN.
            double y = -Math.Asin( Math.Max( -1, Math.Min( newM.M02, 1 ) ) );
            double k = Math.Cos( y );

            double z, x, w;

            // When cos(y) is near zero, y is close to ±π/2. The M12/M22 and M01/M00 pairs then
            // carry no usable angle, so the else branch is taken.
            if ( Math.Abs( k ) > 0.0005 )
            {
                z = newM.M22 / k;
                x = Math.Atan2( newM.M12 / k, z );
                z = newM.M00 / k;
                w = Math.Atan2( newM.M01 / k, z );
            }
            else
            {
                // In the near-vertical case the X angle is fixed at 0, and the whole remaining
                // rotation is read from M10 and M11 as the Z angle.
                x = 0;
                z = newM.M11;
                w = Math.Atan2( -newM.M10, z );
            }

            // All three angles are negated before returning, so callers such as Get2DRotation
            // receive the opposite sign of the atan2 results above.
            return new Vector3D( -x, -y, -w );
        }

        /// <summary>
        /// Uses only the length of the first row as the scale factor. Radii scaled with it, as in
        /// GetBoundaryArc, assume the X scale stands for the whole transform.
        /// </summary>
        internal static double GetScaleD( Matrix4D m )
        {
            return Math.Abs( GetScale( m ).X );
        }

        /// <summary>
        /// Each component is the Euclidean length of one of the first three rows, limited to its
        /// first three elements. Example: a row of (3, 4, 0) gives a scale of 5 for that axis.
        /// </summary>
        internal static Vector3D GetScale( Matrix4D m )
        {
            var x = new Vector3D( m.M00, m.M01, m.M02 );
            var y = new Vector3D( m.M10, m.M11, m.M12 );
            var z = new Vector3D( m.M20, m.M21, m.M22 );

            return new Vector3D( x.GetLength(), y.GetLength(), z.GetLength() );
        }

        /// <summary>
        /// ang is a fraction of a turn. It is converted to radians, the matrix's Z rotation is
        /// added, the sum is wrapped, and the result is turned back into a fraction. Example: 0.25
        /// with a rotation of π/2 gives π, which becomes 0.5.
        /// </summary>
        internal static double TransformArcAngle( double ang, Matrix4D m )
        {
            return ( FitAngle( ( 2 * Math.PI * ang ) + Get2DRotation( m ) ) / ( 2 * Math.PI ) ) % 1;
        }

        /// <summary>
        /// Builds a diagonal scale matrix with a homogeneous 1. GetRotation inverts it, so a zero
        /// scale component leaves the inverse undefined.
        /// </summary>
        internal static Matrix4D MatrixFromScale( Vector3D scale )
        {
            return new Matrix4D( scale.X, 0, 0, 0,
                                 0, scale.Y, 0, 0,
                                 0, 0, scale.X, 0,
                                 0, 0, 0, 1 );
        }

        /// <summary>
        /// Sums in double and narrows once at the end, which loses less precision than narrowing
        /// each operand first.
        /// </summary>
        internal static Point3 Point3Add( Point3D p1, Point3D p2 )
        {
            return new Point3( (float)( p1.X + p2.X ), (float)( p1.Y + p2.Y ), (float)( p1.Z + p2.Z ) );
        }

        /// <summary>
        /// Treats a circular arc as an ellipse whose major offset is (radius, 0, 0) and whose
        /// minor-to-major ratio is 1. The rotation axis passed on is fixed at +Z.
        /// </summary>
        internal static ElArcVals GetArcVals( Point3D center, double radius, double start, double end, Vector3D zAxis, Matrix4D trans )
        {
            var arcRadius = new Vector3D( radius, 0, 0 );
            return GetElArcVals( center, arcRadius, 1, start, end, new Vector3D( 0, 0, 1 ), trans );
        }

        /// <summary>
        /// Returns the ellipse in transformed space, with start and end angles as fractions of a
        /// turn.
        /// </summary>
        internal static ElArcVals GetElArcVals(
            Point3D center,
            Vector3D majorOffset,
            double minortoMajorRatio,
            double start,
            double end,
            Vector3D zAxis,
            Matrix4D trans )
        {
            Point3D transformedCenter = trans.Transform( center );
            Vector3D transformedMajor = trans.Transform( majorOffset );
            // The minor axis is built in model space. The major offset is turned a quarter turn
            // about the normalised zAxis, scaled by the ratio, and only then transformed. Example:
            // a major offset of length 2 with ratio 0.5 gives a minor axis of length 1 before
            // trans.
            Matrix4D majorToMinor = Matrix4.FromRotation( (float)( Math.PI / 2 ), zAxis.ToVector3().ToNormalized() ).ToMatrix4D();
            Vector3D minor = trans.Transform( minortoMajorRatio * majorToMinor.Transform( majorOffset ) );
            // Angles arrive in radians, are wrapped, and are divided by 2π. Example: π becomes
            // 0.5. The % 1 keeps the result below 1.
            double trnStart = ( FitAngle( start ) / ( 2 * Math.PI ) ) % 1;
            double trnEnd = ( FitAngle( end ) / ( 2 * Math.PI ) ) % 1;

            return new ElArcVals( transformedCenter.ToPoint3(), (Vector3)( (Point3D)transformedMajor ).ToPoint3(), (Vector3)( (Point3D)minor ).ToPoint3(), trnStart, trnEnd );
        }

        /// <summary>
        /// A ByBlock colour is resolved by recursing on the block's BlockBegin colour and layer
        /// with a null block, so the lookup goes at most one level deep. ByLayer uses the layer
        /// colour. Indexed colours are mapped with the black-background palette.
        /// </summary>
        internal static FlexColor GetColor( EntityColor ec, DxfBlock block, DxfLayer layer )
        {
            // When ec is ByBlock but there is no block or no BlockBegin, this test fails and the
            // ByBlock value itself reaches the final conversion.
            if ( ec == EntityColor.ByBlock && block != null && block.BlockBegin != null )
                return GetColor( block.BlockBegin.Color, null, block.BlockBegin.Layer );

            if ( ec == EntityColor.ByLayer && layer != null )
                return new FlexColor( (Color)layer.Color.ToArgbColor( DxfIndexedColorSet.AcadBlackBackgroundIndexedColors ) );

            if ( ec == EntityColor.None )
                return FlexColor.Invalid;

            return new FlexColor( (Color)ec.ToArgbColor( DxfIndexedColorSet.AcadBlackBackgroundIndexedColors ) );
        }

        internal static FlexColor GetColor( DxfEntity pEntity, DxfBlock block, bool swapGreyscaleColors )
        {
            var mColor = GetColor( pEntity.Color, block, pEntity.Layer );

            // MText entities are left out of the greyscale swap. Every other entity's resolved
            // colour is passed to DxfLibrary.SwapBlackWhite when the flag is set.
            if ( swapGreyscaleColors && !pEntity.ObjectIs<DxfMText>() )
                mColor = DxfLibrary.SwapBlackWhite( mColor );

            return mColor;
        }

        /// <summary>
        /// Points return their thickness unscaled. Lightweight polylines with a positive constant
        /// width return that width multiplied by scaleFactor. Everything else goes through
        /// lineweight resolution.
        /// </summary>
        internal static double GetWidth( DxfEntity pEntity, DxfBlock block, double scaleFactor )
        {
            if ( pEntity.ObjectIs<DxfPoint>() )
                return ( (DxfPoint)pEntity ).Thickness;

            if ( pEntity is DxfLwPolyline && ( pEntity as DxfLwPolyline ).ConstantWidth > 0 )
                return scaleFactor * ( pEntity as DxfLwPolyline ).ConstantWidth;

            return GetWidth( pEntity, block, scaleFactor, (int)pEntity.LineWeight );
        }

        /// <summary>
        /// lw uses the DXF lineweight codes, in hundredths of a millimetre. The ByBlock recursion
        /// passes a null block so that it cannot loop. ByLayer recurses only when the layer's own
        /// weight is not ByLayer, which would otherwise repeat forever.
        /// </summary>
        private static double GetWidth( DxfEntity pEntity, DxfBlock block, double scaleFactor, int lw )
        {
            // if linewidth is ByBlock (-2)
            if ( lw == -2 && block != null && block.BlockBegin != null )
                return GetWidth( pEntity, null, scaleFactor, (int)block.BlockBegin.LineWeight );

            // if by layer (-1)
            if ( lw == -1 && pEntity.Layer != null && pEntity.Layer.LineWeight != -1 )
                return GetWidth( pEntity, block, scaleFactor, (int)pEntity.Layer.LineWeight );

            // 0.00 lineweight (-3)
            if ( lw == -3 )
                return 0;

            // Example: a lineweight of 25 with scaleFactor 1 gives 0.25.
            return scaleFactor * 0.01f * lw;
        }

        /// <summary>
        /// Leaders always get pattern25. A missing line type logs a warning and falls back to
        /// pattern1. After resolving ByLayer and then ByBlock, the name is tried in three steps: as
        /// an LPattern name, through the similar-style table, and finally as pattern1.
        /// </summary>
        internal static LPattern GetPattern( DxfEntity pEntity, DxfBlock block )
        {
            if ( pEntity is DxfLeader )
                return LPattern.pattern25;

            var lt = pEntity.LineType;
            if ( lt == null )
            {
                Logger.WriteWarning( "GetPattern failed on " + pEntity.EntityType );
                return LPattern.pattern1;
            }

            // then normal lt
            if ( lt.Name.ToUpper() == "ByLayer".ToUpper() && pEntity.Layer != null )
                lt = pEntity.Layer.LineType;

            if ( lt.Name.ToUpper() == "ByBlock".ToUpper() && block != null && block.BlockBegin != null )
                lt = block.BlockBegin.LineType;

            LPattern pattern;
            // Case-insensitive parsing, so a line type named after an enum member maps straight to
            // it. Enum.TryParse also accepts numeric strings.
            if ( Enum.TryParse( lt.Name, true, out pattern ) )
                return pattern;

            if ( TryGetSimilarLineStyle( lt, out pattern ) )
                return pattern;

            // Continuous is expected to map to pattern1, so only other unknown names are logged.
            if ( lt.Name.ToUpper() != "Continuous".ToUpper() )
                Logger.Write( "Not implemented LineType !! [" + lt.Name + "]" );

            return LPattern.pattern1;
        }

        /// <summary>
        /// Maps standard line type names to a similar LPattern. Success is signalled by pat no
        /// longer equalling default(LPattern). Names that are not listed leave it unchanged and
        /// return false.
        /// </summary>
        private static bool TryGetSimilarLineStyle( DxfLineType lType, out LPattern pat )
        {
            pat = default( LPattern );

            switch ( lType.Name.ToUpper() )
            {
                case "BORDER":
                    pat = LPattern.pattern20;
                    break;
                case "BORDER2":
                case "CENTER2":
                case "DASHDOT":
                case "DASHDOT2":
                    pat = LPattern.pattern19;
                    break;
                case "BORDERX2":
                case "CENTER":
                case "DASHDOTX2":
                    pat = LPattern.pattern13;
                    break;
                case "CENTERX2":
                    pat = LPattern.pattern17;
                    break;
                case "DASHED":
                case "DASHED2":
                case "HIDDEN":
                case "HIDDEN2":
                    pat = LPattern.pattern11;
                    break;
                case "DASHEDX2":
                case "HIDDENX2":
                    pat = LPattern.pattern3;
                    break;
                case "DIVIDE":
                case "DIVIDEX2":
                    pat = LPattern.pattern14;
                    break;
                case "DIVIDE2":
                    pat = LPattern.pattern21;
                    break;
                case "DOT":
                case "DOT2":
                case "DOTX2":
                    pat = LPattern.pattern16;
                    break;
            }

            return pat != default( LPattern );
        }

        /// <summary>
        /// Only DXF points get a marker, a circle. Every other entity gets MSymbol.None.
        /// </summary>
        internal static MSymbol GetMarkerSymbol( DxfEntity pEntity )
        {
            if ( pEntity.ObjectIs<DxfPoint>() )
                return MSymbol.Circle;

            return MSymbol.None;
        }

        /// <summary>
        /// A null entity counts as visible. Otherwise the entity's own flag is ANDed with its layer
        /// being enabled and not frozen.
        /// </summary>
        internal static bool GetVisibility( DxfEntity ent, DxfBlock currentBlock )
        {
            if ( ent == null )
                return true;

            var vis = ent.Visible;

            var layer = ent.Layer;
            if ( layer != null )
            {
                // ZERO LAYER
                if ( layer.IsZeroLayer && currentBlock != null && currentBlock.BlockBegin != null && currentBlock.BlockBegin.Layer != null )
                    layer = currentBlock.BlockBegin.Layer;

                vis &= layer.Enabled & !layer.Frozen;
            }

            Logger.WriteVerbose( vis ? "Visible" : "Invisible" );
            return vis;
        }

        /// <summary>
        /// Predefined hatches with a name are matched by name alone, and unknown names fall back to
        /// crossDiagonal. A hatch with no pattern definition is solid. Otherwise the pattern is
        /// read from the name or from the angles of its lines.
        /// </summary>
        internal static FPattern GetFillPattern( DxfHatch h )
        {
            if ( h.HatchPatternType == HatchPatternType.Predefined && !String.IsNullOrEmpty( h.Name ) )
                switch ( h.Name.ToUpper() )
                {
                    case "ANSI31":
                    case "ANSI32":
                    case "ANSI33":
                    case "ANSI34":
                    case "ANSI35":
                    case "ANSI36":
                    case "ANSI38":
                        return FPattern.horizontal;
                    case "ANSI37":
                        return FPattern.forwardDiagonalHalf;
                    case "ISO02W100":
                    case "ISO03W100":
                    case "ISO04W100":
                    case "ISO05W100":
                    case "ISO06W100":
                    case "ISO08W100":
                    case "ISO09W100":
                    case "ISO10W100":
                    case "ISO11W100":
                    case "ISO12W100":
                    case "ISO13W100":
                    case "ISO14W100":
                    case "ISO15W100":
                        return FPattern.forwardDiagonal;
                    case "DOTS":
                    case "ISO07W100":
                        return FPattern.quarter;
                    case "SQUARE":
                        return FPattern.crossDiagonal;
                    case "SOLID":
                        return FPattern.solid;
                    default:
                        return FPattern.crossDiagonal;
                }

            if ( h.Pattern == null )
                return FPattern.solid;

            if ( h.Name.ToUpper().StartsWith( "HEXPATTERN" ) )
            {
                // The text after the first colon is taken as an FPattern name. Without a colon,
                // IndexOf returns -1, so the whole name is parsed. Enum.Parse throws
                // ArgumentException for text that is not a member.
                var mode = h.Name.Substring( h.Name.IndexOf( ":" ) + 1 );

                FPattern pat = (FPattern)Enum.Parse( typeof( FPattern ), mode, true );
                if ( pat != FPattern.none && pat != FPattern.undefined )
                    return pat;
            }

            FPattern sum = FPattern.undefined;
            var steps = new[] { FPattern.horizontal, FPattern.backDiagonal, FPattern.vertical, FPattern.forwardDiagonal };
            int step;

            foreach ( var line in h.Pattern.Lines )
            {
                // Each line angle is rounded to the nearest eighth turn and folded into four
                // directions. Example: π/2 gives step 2, vertical in this table.
                step = (int)Math.Round( 4 * line.Angle / Math.PI ) % 4;

                Logger.WriteVerbose( "Hatch pattern angle: " + line.Angle );

                // The first line sets the direction, and matching lines are skipped. A line in the
                // opposite table slot returns a half pattern. Example: angles 0 and π/2 give steps
                // 0 and 2, and (2+2)%4 = 0 matches horizontal, so the result is
                // forwardDiagonalHalf. Other combinations leave sum unchanged, and a pattern with
                // no lines returns undefined.
                if ( sum == FPattern.undefined )
                    sum = steps[step];
                else if ( sum == steps[step] )
                    continue;
                else if ( sum == steps[( step + 2 ) % 4] )
                {
                    if ( step % 2 == 0 )
                        return FPattern.forwardDiagonalHalf;
                    else
                        return FPattern.backDiagonalHalf;
                }

                Logger.WriteVerbose( "Hatch pattern: " + sum );
            }

            return sum;
        }

        /// <summary>
        /// Walks every vertex paired with the next one, wrapping from the last back to the first,
        /// so a bulge on the last vertex closes the outline with an arc. An empty vertex list skips
        /// the loop, and the modulo never runs.
        /// </summary>
        internal static Point3List GetBoundaryPolyline( DxfHatch.BoundaryPath.Polyline p, Matrix4D trans )
        {
            var seq = new Point3List();
            for ( var i = 0 ; i < p.Vertices.Count ; i++ )
            {
                seq.AddRange( ToPoint3( p.Vertices[i], p.Vertices[( i + 1 ) % p.Vertices.Count], trans ) );
            }

            return seq;
        }

        /// <summary>
        /// A lazy iterator, so vertices and trans are read only when the sequence is enumerated.
        /// Unlike the overload above, any non-zero bulge counts as an arc, with no tolerance.
        /// </summary>
        internal static IEnumerable<Point3> VerticesToPolyline( IList<DxfHatch.BoundaryPath.Polyline.Vertex> vertices, Matrix4D trans )
        {
            var upper = vertices.Count;
            for ( var i = 0 ; i < upper ; i++ )
            {
                var start = ToPoint3( trans.Transform( ToPoint3D( vertices[i] ) ) );
                var end = ToPoint3( trans.Transform( ToPoint3D( vertices[( i + 1 ) % upper] ) ) );

                var bulge = vertices[i].Bulge;
                if ( bulge != 0 )
                {
                    IEnumerable<Point3> arc = Math2D.GenerateArcPoints( Obsolete_EntDonut.ComputeArcD( start, end, bulge ) );

                    // If the generated arc starts at the segment's end point, it is reversed so
                    // that the points run from start to end, like the straight segments.
                    if ( arc.FirstOrDefault().PointEqual( end ) )
                        arc = arc.Reverse();

                    foreach ( var v in arc.Skip( 0, 1 )
                    )
                        yield return v;
                }
                else
                    yield return start;
            }
        }

        /// <summary>
        /// Forwards the edge to GetElArcVals with +Z as the axis, so the minor axis is the major
        /// end point turned a quarter turn in the XY plane.
        /// </summary>
        internal static ElArcVals GetBoundaryEllipse( DxfHatch.BoundaryPath.EllipseEdge e, Matrix4D trans )
        {
            return GetElArcVals(
                e.Center.ToPoint3D(),
                e.MajorAxisEndPoint.ToVector3D(),
                e.MinorToMajorRatio,
                e.StartAngle,
                e.EndAngle,
                Vector3D.ZAxis,
                trans );
        }

        /// <summary>
        /// Only the centre and radius are transformed. The angles are taken from the edge
        /// unrotated.
        /// </summary>
        internal static ArcVals GetBoundaryArc( DxfHatch.BoundaryPath.ArcEdge e, Matrix4D trans )
        {
            var val = new ArcVals();
            val.Center = ToPoint3( trans.Transform( e.Center ) );
            val.Radius = (float)( GetScaleD( trans ) * e.Radius );

            // Counter-clockwise angles in radians become fractions of a turn directly.
            if ( e.CounterClockWise )
            {
                val.Start = (float)( e.StartAngle / ( 2 * Math.PI ) ) % 1;
                val.End = (float)( e.EndAngle / ( 2 * Math.PI ) ) % 1;
            }
            else
            {
                // For clockwise edges, start and end swap places and each becomes one minus its
                // fraction, because % binds before the subtraction. Example: StartAngle π/2 and
                // EndAngle 0 give End 0.75 and Start 1.
                val.End = 1 - (float)( e.StartAngle / ( 2 * Math.PI ) ) % 1;
                val.Start = 1 - (float)( e.EndAngle / ( 2 * Math.PI ) ) % 1;
            }

            return val;
        }

        /// <summary>
        /// numSize is converted through GraphUtil.ToPt before a System.Drawing Font is built and
        /// wrapped.
        /// </summary>
        internal static FlexFont GetFont( string familyName, double numSize, FontStyle style )
        {
            return new FlexFont( new Font( familyName, GraphUtil.ToPt( (float)numSize ), style ) );
        }

        /// <summary>
        /// Returns the block's entities, each paired with an ordering index. A null block yields an
        /// empty array.
        /// </summary>
        internal static EntTuple[] GetEntities( DxfBlock block )
        {
            if ( block == null )
                return new EntTuple[0];

            var sortEnts = block.ExtensionDictionary != null ?
                block.ExtensionDictionary.GetValueByName( "ACAD_SORTENTS" ) as DxfSortEntsTable
                : null;

            // When the block has an ACAD_SORTENTS table with entries, those entries are converted
            // and sorted with EntTuple.Comparer, and they come first. Block entities missing from
            // the table follow in block order.
            if ( sortEnts != null && sortEnts.EntitySortWrappers.Count > 0 )
            {
                var entityList = new List<EntTuple>( sortEnts.EntitySortWrappers.Select( sw => (EntTuple)sw ) );
                entityList.Sort( EntTuple.Comparer );

                // Example: three sorted entries mean the remaining entities are numbered 4, 5, 6
                // and so on.
                var index = (ulong)entityList.Count + 1;
                var sorted = entityList.Select( et => (DxfEntity)et ).ToHashSet();
                return entityList.Concat<EntTuple>( OrderEntities( block.Entities.Where( e => !sorted.Contains( e ) ), index ) )
                    .ToArray();
            }

            return OrderEntities( block.Entities );
        }

        private static EntTuple[] OrderEntities( IEnumerable<DxfEntity> eCol )
        {
            return OrderEntities( eCol, 0 );
        }

        /// <summary>
        /// The lambda captures i and increments it once per element. ToArray forces the enumeration
        /// right away, so the indexes run consecutively from baseIndex in enumeration order.
        /// </summary>
        private static EntTuple[] OrderEntities( IEnumerable<DxfEntity> eCol, ulong baseIndex )
        {
            var i = baseIndex;
            return eCol.Select( e => new EntTuple( e, i++ ) )
                .ToArray();
        }

        /// <summary>
        /// Returns metres per drawing unit. Imperial units are built by chaining from the inch, so
        /// feet give 0.3048, yards 0.9144 and miles 1609.344. Unitless and unlisted units return
        /// fallbackRatio.
        /// </summary>
        public static double GetScaleFromUnit( DrawingUnits unit, double fallbackRatio )
        {
            switch ( unit )
            {
                case DrawingUnits.Inches: return 0.0254d;
                case DrawingUnits.Feet: return 12d * GetScaleFromUnit( DrawingUnits.Inches, fallbackRatio );
                case DrawingUnits.Yards: return 3d * GetScaleFromUnit( DrawingUnits.Feet, fallbackRatio );
                case DrawingUnits.Miles: return 1760d * GetScaleFromUnit( DrawingUnits.Yards, fallbackRatio );
                case DrawingUnits.Millimeters: return 1E-3d;
                case DrawingUnits.Centimeters: return 1E-2d;
                case DrawingUnits.Meters: return 1d;
                case DrawingUnits.Kilometers: return 1E+3d;
                case DrawingUnits.Microinches: return 1E-6d * GetScaleFromUnit( DrawingUnits.Inches, fallbackRatio );
                case DrawingUnits.Mils: return 1E-3d * GetScaleFromUnit( DrawingUnits.Inches, fallbackRatio );
                case DrawingUnits.Angstroms: return 1E-10d;
                case DrawingUnits.Nanometers: return 1E-9d;
                case DrawingUnits.Microns: return 1E-6d;
                case DrawingUnits.Decimeters: return 0.1d;
                case DrawingUnits.Dekameters: return 10d;
                case DrawingUnits.Hectometers: return 100d;
                case DrawingUnits.Gigameters: return 1E+9d;
                case DrawingUnits.AstronomicalUnits: return 149597870700d;
                case DrawingUnits.LightYears: return 9.4607304725808E+15d;
                // A parsec is expressed as 206264.81 astronomical units, each of them the metre
                // value returned above.
                case DrawingUnits.Parsecs: return 206264.81d * GetScaleFromUnit( DrawingUnits.AstronomicalUnits, fallbackRatio );
            }

            return fallbackRatio;
        }

        /// <summary>
        /// The number of millimetres in an inch, the same ratio as the 0.0254 metre inch factor in
        /// GetScaleFromUnit.
        /// </summary>
        public static float MilimetresPerInch = 25.4f;
        /// <summary>
        /// A public static field that is not read-only, so an assignment anywhere changes the value
        /// for every reader in the process.
        /// </summary>
        public static float DotsPerInch = 120;
    }
}
