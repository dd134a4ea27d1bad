using System;
using System.Collections;

namespace Retina
{
	/// <summary>
	/// ChildCollection enumerator
	/// </summary>
    internal sealed class ChildCollectionEnumerator : IEnumerator
    {
		/// <summary>
		/// Aggregated collection
		/// </summary>
		private IList	col;

		/// <summary>
		/// Index of current item
		/// </summary>
		private int index;

		/// <summary>
		/// Get current item
		/// </summary>
		public object Current
		{
			// Between construction or Reset and the first MoveNext, and after the last item, this
			// returns null rather than throwing.
			get { 
				if(index >= 0 && index < col.Count)
				{
					return col[index]; 
				}
				else
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Initialise enumerator with the collection
		/// </summary>
		public ChildCollectionEnumerator(IList col)
		{
			this.col = col;
			this.index = -1;
		}


		/// <summary>
		/// Move to next item.
		/// </summary>
		/// <returns></returns>
		public bool MoveNext()
		{
			// The index stops at Count - 1, so repeated calls after the end keep returning false
			// instead of running past the collection.
			if(index < col.Count - 1)
			{
				index++;
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Reset index to start.
		/// </summary>
		public void Reset()
		{
			index = -1;
		}
	}
}
