using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.MathLib;

using WW.Cad.Drawing;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Math;
using QUADATO.Harness.Common.Extensions;
using WW.Cad.Base;

namespace QUADATO.Harness.Exchange.DXF
{
	/// <summary>
	/// 	A class that allow to approximate the complex function of lines and ows, in order to covert 
	/// 	to a line drawing.
	/// </summary>
	internal class DxfApproximator : BaseWireframeGraphicsFactory
	{
		/// <summary>The DXF model</summary>
		protected DxfModel _DxfModel;
		/// <summary>The Wire frame</summary>
		protected DrawContext.Wireframe _DrawContext;
		/// <summary>The Coordinates collector</summary>
		protected CoordinatesCollector _CoordsCollector;



		/// <summary>
		/// 	Initializes a new instance of the <see cref="DxfApproximator"/> class.
		/// </summary>
		public DxfApproximator()
		{
			_DxfModel = new DxfModel();
			_DrawContext = new DrawContext.Wireframe.ModelSpace(_DxfModel,
				 GraphicsConfig.BlackBackgroundCorrectForBackColor, Matrix4D.Identity);
			_CoordsCollector = new CoordinatesCollector();
		}


		/// <summary>
		/// 	Approximates the Spline edge instance for the class.
		/// </summary>
		/// <param name="SplineEdge">Input Spline edge</param>
		/// <param name="Transformation">Input transformation matrix</param>
		/// <returns>
		/// 	Returns the vertices of the spline edges in array format.
		/// </returns>
		public QUADATO.Harness.MathLib.Point3[] Approximate(DxfHatch.BoundaryPath.SplineEdge SplineEdge, Matrix4D Transformation)
		{
			// A null edge gives a null spline, and drawing it will then fail.
			DxfSpline dxfSpline = EdgeSplineToSpline(SplineEdge);
			// The returned list belongs to the shared collector; it is transformed in place and
			// copied before the next Approximate call clears it.
			var points = Approximate(dxfSpline);
			Transform(points, Transformation);
			// Narrowing to float loses precision for large coordinates.
			return points.ConvertAll(point => new QUADATO.Harness.MathLib.Point3((float)point.X, (float)point.Y, (float)point.Z)).ToArray();
		}


		/// <summary>
		/// 	Approximates the specified Dxf Entity and return the polyline.
		/// </summary>
		private List<Point3D> Approximate(DxfEntity Entity)
		{
			// The model and collector are reused for every call, so one entity is drawn at a time;
			// this instance must not be used from several threads at once.
			_DxfModel.Entities.Clear();
			_CoordsCollector.Clear();

			_DxfModel.Entities.Add(Entity);
			_DxfModel.Draw(_DrawContext, _CoordsCollector);

			return _CoordsCollector.Polyline;
		}


		/// <summary>
		/// 	Converts the edge spline into spline.
		/// </summary>
		/// <param name="SplineEdge">Input spline edge to convert</param>
		/// <returns>
		/// 	Returns the converted spline
		/// </returns>
		private static DxfSpline EdgeSplineToSpline(DxfHatch.BoundaryPath.SplineEdge SplineEdge)
		{
			if (SplineEdge == null) return null;

			DxfSpline dxfSpline = new DxfSpline();
			dxfSpline.ControlPoints.AddRange(Points2Dto3D(SplineEdge.ControlPoints));
			dxfSpline.Weights.AddRange(SplineEdge.Weights);
			dxfSpline.Knots.AddRange(SplineEdge.Knots);
			dxfSpline.Degree = SplineEdge.Degree;
			// Only the Rational flag is set; the other spline flags keep their defaults.
			dxfSpline.Flags |= SplineEdge.Rational ? SplineFlags.Rational : (SplineFlags)0;
			return dxfSpline;
		}


		/// <summary>
		/// 	Transforms the given points given using the input transformation matrix.
		/// </summary>
		/// <param name="Points">Points to Transform</param>
		/// <param name="TransformationMatrix">Transformation matrix used to transform the points</param>
		public static void Transform(List<Point3D> Points, Matrix4D TransformationMatrix)
		{
			if (Points == null) return;

			for (int i = 0; i < Points.Count; i++)
				Points[i] = TransformationMatrix.Transform(Points[i]);
		}


		/// <summary>
		/// 	Converts the 2D points to 3D points.
		/// </summary>
		private static IEnumerable<Point3D> Points2Dto3D(List<Point2D> points)
		{
			var points3d = new List<Point3D>();
			foreach (var point in points)
				points3d.Add(new Point3D(point, 0));
			return points3d;
		}
	}
}
