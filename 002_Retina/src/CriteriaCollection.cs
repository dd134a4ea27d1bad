using System;
using System.Collections;

namespace Retina
{
    /// <summary>
    /// Collection of Criteria nodes
    /// </summary>
    public sealed class CriteriaCollection : CollectionBase, ICloneable
    {
        internal CriteriaCollection()
        { }
        /// <summary>
        /// Gets Criteria node at a specified index
        /// </summary>
        /// <param name="index">Index of item to retrieve</param>
        public Criteria this[int index]
        {
            get { return (Criteria)List[index]; }            
        }
        /// <summary>
        /// Adds a Criteria node to the collection
        /// </summary>
        /// <param name="node">Criteria node</param>
        public int Add(Criteria node)
        {
            // Null nodes are rejected so the indexer's cast and Clone never meet a null entry.
            if(node == null)
                throw new ArgumentNullException("node");
            return List.Add(node);
        }
        /// <summary>
        /// Add a range of nodes to the collection
        /// </summary>
        /// <param name="nodes">Criteria nodes</param>
        public void AddRange(Criteria[] nodes)
        {
            // A null or empty array adds nothing and raises no error.
            if(nodes == null || nodes.Length == 0)
                return;

            // Nodes go through Add one at a time, so a null element throws after the earlier
            // elements were already added.
            for(int i = 0; i < nodes.Length; i++)
            {
                Add(nodes[i]);
            }
        }
        /// <summary>
        /// A deep copy: each node is cloned, so changing the copy's nodes leaves the source's nodes
        /// untouched.
        /// </summary>
        public CriteriaCollection Clone()
        {
            CriteriaCollection c = new CriteriaCollection();
            foreach(Criteria item in List)
            {
                c.Add(item.Clone());
            }
            return c;
        }
        #region ICloneable Members

        object ICloneable.Clone()
        {
            return Clone();
        }

        #endregion
        internal CriteriaEnumerator GetEnumerator()
        {
            return new CriteriaEnumerator(this);
        }
    }
    /// <summary>
    /// Enumerator for Criteria collection
    /// </summary>
    internal class CriteriaEnumerator : EnumeratorBase
    {
        public CriteriaEnumerator(IList col) : base(col)
        {}
        /// <summary>
        /// Hides the base Current to give a typed value; a non-Criteria item comes back as null
        /// rather than throwing.
        /// </summary>
        public Criteria Current
        {
            get
            {
                return base.Current as Criteria;
            }
        }
    }
}
