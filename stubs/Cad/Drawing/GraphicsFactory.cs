// Stand-in for the CAD library's wireframe drawing interface (WW.Cad.Drawing): the graphics factory
// that receives drawn primitives, the draw context and the graphics configuration.
using System.Collections.Generic;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Drawing;
using WW.Math;
using WW.Math.Geometry;

namespace WW.Cad.Drawing
{
    public interface IWireframeGraphicsFactory
    {
        void CreateDot(DxfEntity entity, DrawContext.Wireframe drawContext, ArgbColor color, bool forText, Vector4D position);

        void CreateLine(DxfEntity entity, DrawContext.Wireframe drawContext, ArgbColor color, bool forText, Vector4D start, Vector4D end);

        void CreatePath(DxfEntity entity, DrawContext.Wireframe drawContext, ArgbColor color, bool forText,
            IList<Polyline4D> polylines, bool fill, bool correctForBackgroundColor);

        void CreatePathAsOne(DxfEntity entity, DrawContext.Wireframe drawContext, ArgbColor color, bool forText,
            IList<Polyline4D> polylines, bool fill, bool correctForBackgroundColor);

        void CreateShape(DxfEntity entity, DrawContext.Wireframe drawContext, ArgbColor color, bool forText, IShape4D shape);
    }

    /// <summary>A factory that ignores everything; subclasses override what they need.</summary>
    public class BaseWireframeGraphicsFactory : IWireframeGraphicsFactory
    {
        public virtual void CreateDot(DxfEntity entity, DrawContext.Wireframe drawContext, ArgbColor color, bool forText, Vector4D position)
        {
        }

        public virtual void CreateLine(DxfEntity entity, DrawContext.Wireframe drawContext, ArgbColor color, bool forText, Vector4D start, Vector4D end)
        {
        }

        public virtual void CreatePath(DxfEntity entity, DrawContext.Wireframe drawContext, ArgbColor color, bool forText,
            IList<Polyline4D> polylines, bool fill, bool correctForBackgroundColor)
        {
        }

        public virtual void CreatePathAsOne(DxfEntity entity, DrawContext.Wireframe drawContext, ArgbColor color, bool forText,
            IList<Polyline4D> polylines, bool fill, bool correctForBackgroundColor)
        {
        }

        public virtual void CreateShape(DxfEntity entity, DrawContext.Wireframe drawContext, ArgbColor color, bool forText, IShape4D shape)
        {
        }
    }

    public abstract class DrawContext
    {
        internal DrawContext(DxfModel model, GraphicsConfig config, Matrix4D transform)
        {
            Config = config ?? GraphicsConfig.BlackBackgroundCorrectForBackColor;
            Transform = transform;
        }

        internal GraphicsConfig Config { get; }

        /// <summary>Model coordinates to output coordinates.</summary>
        internal Matrix4D Transform { get; }

        public abstract class Wireframe : DrawContext
        {
            internal Wireframe(DxfModel model, GraphicsConfig config, Matrix4D transform)
                : base(model, config, transform)
            {
            }

            public class ModelSpace : Wireframe
            {
                public ModelSpace(DxfModel model, GraphicsConfig config, Matrix4D transform)
                    : base(model, config, transform)
                {
                }
            }
        }
    }

    public class GraphicsConfig
    {
        public static readonly GraphicsConfig BlackBackgroundCorrectForBackColor = new GraphicsConfig(false, ArgbColors.Black);

        public GraphicsConfig(bool noLineWidths, ArgbColor originalBackgroundColor)
        {
            NoLineWidths = noLineWidths;
            OriginalBackgroundColor = originalBackgroundColor;
        }

        public bool TryDrawingTextAsText { get; set; }

        internal bool NoLineWidths { get; }

        internal ArgbColor OriginalBackgroundColor { get; }
    }
}

namespace WW.Cad.Drawing.GDI
{
    /// <summary>Placeholder: the plug-in imports this namespace but uses none of its types.</summary>
    public static class GdiPlaceholder
    {
    }
}
