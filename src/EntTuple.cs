using System.Collections.Generic;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Objects;

namespace QUADATO.Harness.Exchange.DXF
{
	/// <summary>
	/// Helper class for sorting of DXF entities.
	/// Implements <see cref="System.Collections.Generic.IComparer{T}"/>, because the
	/// default <see cref="System.Collections.Generic.Comparer{T}"/> calls DXF <see cref="DxfEntity.CompareTo"/>,
	/// which is useless.
	/// </summary>
	public class EntTuple : System.IComparable<EntTuple>, IComparer<EntTuple>
	{
		// --- DON'T USE:
		private EntTuple () {}

		public EntTuple(DxfEntity e, ulong sort)
		{
			_ent = e;
			_priority = sort;
		}

		public string EntityType { get { return _ent.EntityType; } }
		public ulong Priority { get { return _priority; } }
		/// <summary>
		/// One shared instance made through the private constructor; lazy creation is not
		/// thread-safe, but a second instance would compare the same way.
		/// </summary>
		public static IComparer<EntTuple> Comparer
		{
			get
			{
				if (_comparer == null)
					_comparer = new EntTuple();
				return _comparer;
			}
		}

		/// <summary>
		/// Lets a tuple be passed where the library expects the wrapped entity.
		/// </summary>
		public static implicit operator DxfEntity(EntTuple t)
		{
			return t._ent;
		}
		/// <summary>
		/// The sort handle from the library becomes the priority, so sorting follows the drawing's
		/// own draw order.
		/// </summary>
		public static implicit operator EntTuple(DxfEntitySortWrapper sw)
		{
			return new EntTuple(sw.Entity, sw.SortHandle);
		}

		#region System.Object:
		public override string ToString()
		{
			return _priority + " - " + EntityType;
		}
		#endregion
		#region System.Collections.Generic.IComparer{EntTuple}:
		/// <summary>
		/// Sort by ascending priority.
		/// </summary>
		public int Compare(EntTuple x, EntTuple y)//IComparer<EntTuple>
		{
			// The unsigned difference wraps when y is larger, and the cast to long turns it
			// negative, e.g. 3 - 5 gives -2. This holds only while the two priorities are less
			// than 2^63 apart.
			var res = (long)(x.Priority - y.Priority);
			return (res < 0 ? -1 : (res > 0 ? +1 : 0));
		}
		#endregion
		#region System.IComparable<EntTuple>:
		public int CompareTo(EntTuple other)
		{
			return Compare(this, other);
		}
		#endregion

		#region Data:
		private DxfEntity _ent;
		private ulong _priority;

		private static IComparer<EntTuple> _comparer;
		#endregion
	}
}
