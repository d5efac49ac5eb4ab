using System.Collections.Generic;
using WW.Cad.Base;
using WW.Cad.Drawing;
using WW.Cad.Drawing.GDI;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Drawing;
using WW.Math;
using WW.Math.Geometry;

namespace QUADATO.Harness.Exchange.DXF
{
    /// <summary>
    /// 	A class representing a graphics factory that for any drawn item, collects
    /// 	the coordinates and store them into a polyline list. 
    /// </summary>
    internal class CoordinatesCollector : BaseWireframeGraphicsFactory
    {
        /// <summary>
        /// All output of one draw pass lands in this single flat list; separate lines and paths are
        /// not kept apart, so consecutive figures join end to end.
        /// </summary>
        private List<Point3D> _Polyline;


        public CoordinatesCollector()
        {
            _Polyline = new List<Point3D>();
        }


        /// <summary>
        /// 	Draws a dot at the specified position.
        /// </summary>
        public override void CreateDot(DxfEntity entity, DrawContext.Wireframe drawContext,
            ArgbColor color, bool forText, Vector4D position)
        {
            // The cast keeps the homogeneous coordinates as they are; positions are expected to
            // come in with W equal to one.
            Point3D point = (Point3D) position;

            _Polyline.Add(point);
        }


        /// <summary>
        /// 	Draws a line at the input points given.
        /// </summary>
        public override void CreateLine(DxfEntity entity, DrawContext.Wireframe drawContext,
            ArgbColor color, bool forText, Vector4D start, Vector4D end)
        {
            Point3D point1 = (Point3D) start;

            Point3D point2 = (Point3D) end;

            // Each segment adds both ends, so segments sharing a vertex store that point twice.
            _Polyline.Add(point1);
            _Polyline.Add(point2);
        }


        /// <summary>
        /// 	Creates linking path at the input points given.
        /// </summary>
        public override void CreatePath(DxfEntity entity, DrawContext.Wireframe drawContext, ArgbColor color, bool forText,
            IList<Polyline4D> polylines, bool fill, bool correctForBackgroundColor)
        {
            WritePolylines(polylines);
        }


        /// <summary>
        /// 	Creates linking path at the input points given.
        /// </summary>
        public override void CreatePathAsOne(DxfEntity entity, DrawContext.Wireframe drawContext, ArgbColor color, bool forText,
            IList<Polyline4D> polylines, bool fill, bool correctForBackgroundColor)
        {
            WritePolylines(polylines);
        }


        /// <summary>
        /// 	Create shape from the input points given.
        /// </summary>
        public override void CreateShape(DxfEntity entity, DrawContext.Wireframe drawContext, ArgbColor color, bool forText,
            IShape4D shape)
        {
            WritePolylines(shape.ToPolylines4D());
        }


        /// <summary>
        /// 	Clears the <see cref="_Polyline"/>
        /// </summary>
        public virtual void Clear()
        {
            // The list is reused across draws, so it must be cleared before each new entity or
            // earlier points stay in front.
            _Polyline.Clear();
        }

        /// <summary>
        /// 	Appends the given polylines list into the current polyline.
        /// </summary>
        private void WritePolylines(IList<Polyline4D> polylines)
        {
            foreach (Polyline4D polyline in polylines)
            {
                // Points are added in drawing order and polylines follow one another with nothing
                // marking where one ends.
                foreach (Vector4D vector in polyline)
                {
                    Point3D point = (Point3D) vector;
                    _Polyline.Add(point);
                }
            }
        }


        /// <summary>Gets the polyline of this instance.</summary>
        public List<Point3D> Polyline
        {
            // The live list is returned, not a copy; a later Clear or draw changes what callers
            // already hold.
            get { return _Polyline; }
        }
    }
}
