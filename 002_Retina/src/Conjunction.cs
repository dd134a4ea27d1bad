/*
 * Builds a criteria tree node that combines child criteria under one logical operator and renders
 * them as SQL through an IDataStore. Add attaches each child, gives it this node's entity type
 * when it has none, and flags both as joins when the child's type differs or it is already a join.
 * GetCriteriaString, GetJoinString, AddParameters and FillParameters each recurse over the
 * children in insertion order. Through these calls they pass along either a shared parameter index
 * or a shared list of joins already emitted.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Security.Permissions;
using System.Text;

namespace Retina
{
	public class Conjunction : Criteria
	{
		private CriteriaConjunction op;
		private CriteriaCollection nodes;
		/// <summary>
		/// Set by Add, by the IsJoin getter or by its internal setter, and read by GetJoinString to
		/// decide whether any join SQL is produced.
		/// </summary>
		private bool isJoin = false;
		public Conjunction(Type entityType, CriteriaConjunction op) : base(entityType)
		{            
			nodes = new CriteriaCollection();
			this.op = op;
		}
        /// <summary>
        /// Created a conjunction with the specified key (name).
        /// </summary>
        /// <param name="entityType">The type of object</param>
        /// <param name="op">Logical operator</param>
		public Conjunction(Type entityType, string name, CriteriaConjunction op) : base(entityType, name)
		{
			nodes = new CriteriaCollection();
			this.op = op;
		}
		public Conjunction(Type entityType, CriteriaConjunction op, params Criteria[] nodes) : this(entityType, op)
		{			            
			if(nodes != null && nodes.Length > 0)
			{
				for(int i = 0; i<nodes.Length; i++)
				{
					Add(nodes[i]);
				}
			}
			// IsEmpty is cleared even when nodes is null or empty, so such a conjunction still
			// counts as non-empty.
			IsEmpty = false;
		}

        /// <summary>
        /// Create a conjunction with the specified key (name) and nodes
        /// </summary>
        /// <param name="entityType">Type of object</param>
        /// <param name="name">key/name</param>
        /// <param name="op">Logical operator</param>
        /// <param name="nodes">Criteria nodes</param>
        public Conjunction(Type entityType, string name, CriteriaConjunction op, params Criteria[] nodes) : this(entityType, name, op)
		{			            
			if(nodes != null && nodes.Length > 0)
			{
				for(int i = 0; i<nodes.Length; i++)
				{
					Add(nodes[i]);
				}
			}
			IsEmpty = false;
		}
		/// <summary>
		/// Adds a criteria node to the parent conjunction.
		/// </summary>
		/// <param name="criteria">Criteria instance</param>
		public void Add(Criteria criteria)
		{
			// A child with no entity type of its own takes this conjunction's type before the join
			// comparison below, so it is not treated as a join.
			if(criteria.EntityType == null)
				criteria.SetEntityType(EntityType);
            
			// A child of another entity type, or one already marked as a join, makes both the
			// child and this conjunction joins. Because Add runs before the parent type is set,
			// nested joins propagate upward as the tree is built.
			if(criteria.EntityType != EntityType || criteria.IsJoin)
			{                
				this.isJoin = true;
				criteria.IsJoin = true;
			}
			// Every child records this conjunction's entity type as its parent type, which
			// GetJoinString uses to pick the tables to join.
			criteria.SetParentType(EntityType);
            nodes.Add(criteria);
			IsEmpty = false;
		}

		public CriteriaConjunction Operator
		{
			get { return op; }
		}
		#region Criteria Members
        ///<summary>
        /// Makes a copy of the Conjunction
        ///</summary>
		public override Criteria Clone()
		{
			// Nodes are copied through CriteriaCollection.Clone, which clones each node; isJoin is
			// copied so the copy emits the same joins.
			Conjunction c = new Conjunction(EntityType, Name, op);
			c.nodes = nodes.Clone();
			c.isJoin = isJoin;
			return c;
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		[StrongNameIdentityPermission(SecurityAction.LinkDemand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100d9117eae8030f4157347faf6e7f691b42760802c63b4b5231b969276d95081813ef95937f69ae314fdcf00f6ab33f13cbf08cc3392217ed229a18a9b275b817402793f9af699aeb8e5ec104ff892c5540e703c52c5c2f14d2cfbabbab7aea27ae1574286fca2036747aec3d6f490b696c74b6507f845ebb8b7b252e49908a1ad")]
		public override string GetCriteriaString(IDataStore dataStore, ref int parameterIndex)
		{
			string sql = string.Empty;			
			// Children render in insertion order and share parameterIndex, so their placeholders
			// are numbered one after another across the whole tree.
			string[] parameters = new string[nodes.Count];
			for(int i = 0; i < nodes.Count; i ++)
			{
				parameters[i] = nodes[i].GetCriteriaString(dataStore, ref parameterIndex);
			}
			string q = dataStore.GetConjunctionSql(op);
			sql = string.Join(q, parameters);

			// Only Or is wrapped in parentheses. For example, nodes a, b and c under Or give "(a q
			// b q c)", where q is the data store's conjunction SQL, so the group binds correctly
			// inside an enclosing And. With no nodes, Or yields "()".
			if(op.Equals(CriteriaConjunction.Or))
			{
				sql = string.Format("({0})",sql);
			}
			return sql;
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		[StrongNameIdentityPermission(SecurityAction.LinkDemand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100d9117eae8030f4157347faf6e7f691b42760802c63b4b5231b969276d95081813ef95937f69ae314fdcf00f6ab33f13cbf08cc3392217ed229a18a9b275b817402793f9af699aeb8e5ec104ff892c5540e703c52c5c2f14d2cfbabbab7aea27ae1574286fca2036747aec3d6f490b696c74b6507f845ebb8b7b252e49908a1ad")]
		public override string GetJoinString(IDataStore dataStore, ArrayList joinList)
		{			
			StringBuilder builder = new StringBuilder();            
			if(isJoin)
			{
				// joinList holds names or keys of joins already emitted, so each join appears once
				// per query even when several nodes reference it.
				if (ParentType != null && ChildType == null)
				{
					if (!joinList.Contains(EntityType.Name))
					{
                        joinList.Add(EntityType.Name);
						builder.Append(dataStore.GetJoinString(EntityType, ParentType));
					}
				}
				else if (ChildType != null)
				{
					if (!joinList.Contains(ChildType.Name))
					{
						joinList.Add(ChildType.Name);
						builder.Append(dataStore.GetJoinString(ChildType, EntityType));
					}
				}
				for (int i = 0; i < nodes.Count; i++)
				{
					if(nodes[i].IsJoin)
					{
                        // The child's join text is built before its Key is added to joinList, so
                        // its own entity-type name is checked against the list first.
                        if(!joinList.Contains(nodes[i].Key))
						{						
							builder.Append(nodes[i].GetJoinString(dataStore, joinList));
							joinList.Add(nodes[i].Key);
						}
					}
				}
			}
			return builder.ToString();
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		[StrongNameIdentityPermission(SecurityAction.LinkDemand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100d9117eae8030f4157347faf6e7f691b42760802c63b4b5231b969276d95081813ef95937f69ae314fdcf00f6ab33f13cbf08cc3392217ed229a18a9b275b817402793f9af699aeb8e5ec104ff892c5540e703c52c5c2f14d2cfbabbab7aea27ae1574286fca2036747aec3d6f490b696c74b6507f845ebb8b7b252e49908a1ad")]
		public override void AddParameters(IDataStore dataStore, IDbCommand command, ref int parameterIndex)
		{
			// Walks children in the same order as GetCriteriaString, so from the same starting
			// index each node gets the same parameter numbers it used in the SQL.
			for (int i = 0; i < nodes.Count; i++)
			{
				nodes[i].AddParameters(dataStore, command, ref parameterIndex);
			}
		}
		public override void FillParameters(IDataStore dataStore, IDbCommand command, ref int parameterIndex)
		{
			for (int i = 0; i < nodes.Count; i++)
			{
				nodes[i].FillParameters(dataStore, command, ref parameterIndex);
			}
		}
		public override bool IsJoin
        {
            get
            {
                // A true result from any child is cached in isJoin and stays true on later reads
                // unless the internal setter clears it.
                for(int i = 0; i < nodes.Count; i++)
                {
                    if (nodes[i].IsJoin)
                    {
                        isJoin = true;
                        break;
                    }
                }
                return isJoin;
            }            
			internal set { isJoin = value; }
		}
		#endregion
	}
}
