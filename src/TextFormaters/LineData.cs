/*
 * Holds the pieces of one text line and keeps the line's width, height and offset in step with its
 * contents. Construction from a sequence and every later change to the collection rerun
 * ComputeExtents. OffsetX is the only settable value, and the horizontal alignment step writes it.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using QUADATO.Harness.Graphics;

namespace QUADATO.Harness.Exchange.DXF.TextFormaters
{
    internal class LineData : ObservableCollection<WordData>
    {
        private double _w;
        private double _h;
        private WW.Math.Point3D _offset = WW.Math.Point3D.Zero;

        public LineData()
        {
            this.CollectionChanged += LineData_CollectionChanged;
        }

        public LineData(System.Collections.Generic.IEnumerable<WordData> collection) : base(collection)
        {
            this.CollectionChanged += LineData_CollectionChanged;
            ComputeExtents();
        }

        public double Width => _w;

        public double Height => _h;

        public WW.Math.Point3D Offset => _offset;

        public double OffsetY => _offset.Y;

        public double OffsetX
        {
            get => _offset.X;
            set => _offset.X = value;
        }


        private void LineData_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ComputeExtents();
        }


        /// <summary>
        /// Width is the largest right edge, offset X plus text width, over all pieces. Sizes have
        /// negated Y, so _h first holds the lowest bottom edge; then the first piece's Y is taken
        /// off and the sign flipped. Example: a piece at Y = -0.01 with size Y -0.005 gives -0.015,
        /// then -0.005, then 0.005. An empty line keeps both values at 0.
        /// </summary>
        private void ComputeExtents()
        {
            _w = 0;
            _h = 0;
            foreach (WW.Math.Point3D p in this.Select(wd => DxfUtils.Point3DAdd(wd.Offset, wd.GetTextSize())))
            {
                if (p.X > _w)
                {
                    _w = p.X;
                }
                if (p.Y < _h)
                {
                    _h = p.Y;
                }
            }

            WordData firstWord = this.FirstOrDefault();
            if (firstWord != null)
            {
                _offset.Y = firstWord.Offset.Y;
                _h -= (_offset.Y);
            }

            _h *= (-1.0);
        }
    }
}
