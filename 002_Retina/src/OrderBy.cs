using System;
using System.Collections;

namespace Retina
{
	/// <summary>
	/// One item of the ORDER BY of a criteria.
	/// </summary>
	public sealed class OrderBy
	{
		private readonly FieldDefn _field;
		private readonly OrderByDirection _sortDirection;

		public OrderBy(FieldDefn field, OrderByDirection sortDirection)
		{
			_field = field;
			_sortDirection = sortDirection;
		}

		public FieldDefn Field
		{
			get { return _field; }
		}

		public OrderByDirection SortDirection
		{
			get { return _sortDirection; }
		}
	}

	/// <summary>
	/// The ORDER BY items of a criteria, in order.
	/// </summary>
	public sealed class OrderByCollection : CollectionBase
	{
		public OrderByCollection(Type entityType)
		{
		}

		public OrderBy this[int index]
		{
			get { return (OrderBy)List[index]; }
		}

		public int Add(OrderBy orderBy)
		{
			return List.Add(orderBy);
		}
	}
}
