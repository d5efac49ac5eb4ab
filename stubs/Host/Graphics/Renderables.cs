// Stand-in for the host application's renderable tree: nodes, imported symbols and their 2D and 3D groups.
using System;
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Graphics.Renderables.Common;
using QUADATO.Harness.Graphics.Renderables.Nailboard.Pattern;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.Styling;

namespace QUADATO.Harness.Graphics.Renderables
{
    public enum RenderableUpdateType
    {
        None,
        All
    }

    public interface IRenderableParams
    {
    }

    public class RenderableParams : IRenderableParams
    {
    }

    /// <summary>A node of the renderable tree. A new node needs an update (it has never been drawn).</summary>
    public abstract class IRenderable
    {
        private readonly List<IRenderable> _children = new List<IRenderable>();

        public RenderableUpdateType _needUpdate = RenderableUpdateType.All;

        public event EventHandler Updated;

        public IRenderable Parent { get; private set; }

        public IReadOnlyList<IRenderable> Children => _children;

        public bool Dirty { get; set; } = true;

        protected void AddChild(IRenderable child)
        {
            child.Detach();
            child.Parent = this;
            _children.Add(child);
        }

        internal void Detach()
        {
            Parent?._children.Remove(this);
            Parent = null;
        }

        internal void RaiseUpdated() => Updated?.Invoke(this, EventArgs.Empty);
    }

    public static class RenderableExtensions
    {
        /// <summary>All descendants, depth first (each node before its children).</summary>
        public static IEnumerable<IRenderable> ChildrenFlat(this IRenderable root)
        {
            return root.Children.SelectMany(c => new[] { c }.Concat(c.ChildrenFlat()));
        }
    }
}

namespace QUADATO.Harness.Graphics.Renderables.Common
{
    using QUADATO.Harness.Graphics.Renderables.Lib2D;

    public interface ITransformRenderable
    {
    }

    public interface IImportedVectorSymbol : ITransformRenderable
    {
        string Name { get; set; }

        void Add(IImportedVectorSubSymbol sub);
    }

    public interface IImportedVectorSubSymbol
    {
        int RenderPriority { get; set; }

        void Add(BaseEntity e);
    }

    public interface IImportedVectorTextRenderable : IImportedVectorSubSymbol
    {
        FlexColor Color { get; }

        FlexFont Font { get; }

        float Direction { get; }
    }

    public interface IImportedVectorGraphicsRenderable : IImportedVectorSubSymbol
    {
        FlexColor Color { get; }

        LPattern Pattern { get; }

        float Width { get; }

        FlexFill Fill { get; }

        bool MarkerVisible { get; set; }

        float MarkerSize { get; set; }

        MSymbol MarkerSymbol { get; set; }
    }

    public interface IImportedVectorDimensionRenderable : IImportedVectorSubSymbol
    {
        FlexFont Font { get; }

        float Direction { get; }
    }

    public interface IImportedVectorSubSymbol3D
    {
    }
}

namespace QUADATO.Harness.Graphics.Renderables.Nailboard.Pattern
{
    /// <summary>The host's own drawing of a fill pattern, a child of the graphics group whose fill it draws.</summary>
    public class R2DPatternFill : IRenderable
    {
        internal R2DPatternFill()
        {
        }

        public void Destroy() => Detach();
    }
}

namespace QUADATO.Harness.Graphics.Renderables.Lib2D
{
    public class R2DImportedSymbol : IRenderable, IImportedVectorSymbol
    {
        public string Name { get; set; }

        public void Add(IImportedVectorSubSymbol sub) => AddChild((IRenderable)sub);
    }

    /// <summary>A group of entities sharing one style; Origin is where the group sits (metres).</summary>
    public abstract class ImportedVectorSubSymbol : IRenderable, IImportedVectorSubSymbol
    {
        /// <summary>Thinnest line width in metres (0.25 mm, the usual default lineweight).</summary>
        public static readonly float DefaultLineWidth = 0.00025f;

        protected ImportedVectorSubSymbol(Point3 origin)
        {
            Origin = origin;
        }

        public Point3 Origin { get; }

        public List<BaseEntity> Entities { get; } = new List<BaseEntity>();

        public int RenderPriority { get; set; }

        public virtual void Add(BaseEntity e) => Entities.Add(e);
    }

    /// <summary>Texts of one colour, font and direction; Direction is NaN until the first text is added.</summary>
    public class ImportedVectorSubSymbolText : ImportedVectorSubSymbol, IImportedVectorTextRenderable
    {
        public ImportedVectorSubSymbolText(Point3 origin, FlexFont font, FlexColor color) : base(origin)
        {
            Font = font;
            Color = color;
        }

        public FlexColor Color { get; }

        public FlexFont Font { get; }

        public float Direction { get; private set; } = float.NaN;

        public override void Add(BaseEntity e)
        {
            if (float.IsNaN(Direction) && e is EntText t)
            {
                Direction = t.Direction;
            }
            base.Add(e);
        }
    }

    public class ImportedVectorSubSymbolGraphics : ImportedVectorSubSymbol, IImportedVectorGraphicsRenderable
    {
        public ImportedVectorSubSymbolGraphics(Point3 origin, float lineWidth, LPattern pattern, FlexColor color, FlexFill fill)
            : this(origin, lineWidth, pattern, color, fill, true)
        {
        }

        /// <summary>patternChild: whether a patterned fill gets the host's pattern drawing as a child.</summary>
        protected ImportedVectorSubSymbolGraphics(Point3 origin, float lineWidth, LPattern pattern, FlexColor color, FlexFill fill, bool patternChild)
            : base(origin)
        {
            Width = lineWidth;
            Pattern = pattern;
            Color = color;
            Fill = fill;
            if (patternChild && fill.Enable && fill.Pattern != FPattern.none && fill.Pattern != FPattern.undefined && fill.Pattern != FPattern.solid)
            {
                AddChild(new R2DPatternFill());
            }
        }

        public FlexColor Color { get; }

        public LPattern Pattern { get; }

        /// <summary>Line width in metres.</summary>
        public float Width { get; }

        public FlexFill Fill { get; }

        public bool MarkerVisible { get; set; }

        public float MarkerSize { get; set; }

        public MSymbol MarkerSymbol { get; set; }
    }

    public class ImportedVectorSubSymbolDim : ImportedVectorSubSymbol, IImportedVectorDimensionRenderable
    {
        public ImportedVectorSubSymbolDim(Point3 origin, FlexFont font, float textRotation) : base(origin)
        {
            Font = font;
            Direction = textRotation;
        }

        public FlexFont Font { get; }

        public float Direction { get; }
    }
}

namespace QUADATO.Harness.Graphics.Renderables.Workdesk
{
    using QUADATO.Harness.Graphics.Renderables.Lib2D;

    public class R3DImportedVectorSymbol : IRenderable, IImportedVectorSymbol
    {
        public R3DImportedVectorSymbol(IRenderableParams p)
        {
            Params = p;
        }

        public IRenderableParams Params { get; }

        public string Name { get; set; }

        public void Add(IImportedVectorSubSymbol sub) => AddChild((IRenderable)sub);
    }

    public class R3DImportedVectorSubSymbolText : ImportedVectorSubSymbolText
    {
        public R3DImportedVectorSubSymbolText(Point3 origin, FlexFont font, FlexColor color, IRenderableParams p) : base(origin, font, color)
        {
            Params = p;
        }

        public IRenderableParams Params { get; }
    }

    /// <summary>A missing fill is stored as the default (disabled) fill.</summary>
    public class R3DImportedVectorSubSymbolGraphics : ImportedVectorSubSymbolGraphics
    {
        public R3DImportedVectorSubSymbolGraphics(Point3 origin, float lineWidth, LPattern pattern, FlexColor color, FlexFill? fill, IRenderableParams p)
            : base(origin, lineWidth, pattern, color, fill ?? default(FlexFill), false)
        {
            Params = p;
        }

        public IRenderableParams Params { get; }
    }

    public class R3DImportedVectorSubSymbolDim : ImportedVectorSubSymbolDim, IImportedVectorSubSymbol3D
    {
        public R3DImportedVectorSubSymbolDim(Point3 origin, FlexFont font, float textRotation, IRenderableParams p) : base(origin, font, textRotation)
        {
            Params = p;
        }

        public IRenderableParams Params { get; }
    }
}
