namespace Retina
{
	/// <summary>
	/// A Conjunction of all <b>dirty</b> fields in an <see cref="Entity">entity</see>.
	/// </summary>
	public sealed class QueryByExampleCriteria : Conjunction
	{
		/// <summary>
		/// Takes an entity instance and evaluates all <em>dirty</em> fields in the entity to create a
		/// Conjunction of all of the dirty fields.  This is an example of Query By Example; a dynamically created
		/// Conjunction that represents how an entity has been populated with search criteria.  The conjunction consists
		/// of a chain of expression, each expression representing a <em>dirty</em> field
		/// </summary>
		/// <param name="entity">An instance of a class derived from Retina.Entity</param>
		public QueryByExampleCriteria(Entity entity) : this(entity, CriteriaConjunction.And) {}
		/// <summary>
		/// Takes an entity instance and evaluates all <em>dirty</em> fields in the entity to create a
		/// Conjunction of all of the dirty fields.  This is an example of Query By Example; a dynamically created
		/// Conjunction that represents how an entity has been populated with search criteria.  The conjunction consists
		/// of a chain of expression, each expression representing a <em>dirty</em> field
		/// </summary>
		/// <param name="entity">An instance of a class derived from Retina.Entity</param>
		/// <param name="op">The CriteriaConjunction(And or Or) to chain the criteria expression together</param>
		public QueryByExampleCriteria(Entity entity, CriteriaConjunction op) : base(CheckEntity(entity).GetType(), op)
		{
			if (entity == null)
			{
				throw new System.ArgumentNullException("entity");
			}

			// if the entity that was passed in to us is not a criteria entity then we should throw an exception
			if (entity.EntityRole != Retina.EntityRole.Criteria)
			{
				throw new EntityNotCriteriaException(entity.GetType().FullName);
			}

			// An entity with nothing set is rejected so an empty search is never built. If IsDirty
			// is true but no field reports dirty, no expression is added.
			if (
				!entity.IsDirty
				)
			{
				throw new InvalidCriteriaInformationException(entity.GetType().FullName);
			}

			// Evaluate which fields were "dirty" and add the dirty fields
			// to our collection of dirty fields so that we can build a criteria
			// expression based on which fields are actually dirty
			EntityStorageDefn entityDefn = EntityDefnCache.Get(entity.GetType());
			System.Collections.ArrayList dirtyFields = new System.Collections.ArrayList();
			// Expressions are added in FieldDefns order, one per dirty field.
			foreach (FieldDefn fieldDefn in entityDefn.FieldDefns)
			{
				// if the entity indicates that the field is dirty
				// then add it to the collection of dirty fields
				// so that we can get its value and add it to our
				// criteria expression
				if (entity.GetFieldIsDirty(fieldDefn))
				{
					dirtyFields.Add(fieldDefn);
				}
			}
			
			// Build the criteria expressions:
			if (dirtyFields.Count > 0)
			{
				for (int i = 0; i < dirtyFields.Count; i++)
				{
					FieldDefn fieldDefn = (FieldDefn) dirtyFields[i];
					// Each dirty field becomes "field = value", with the value read now. Later
					// changes to the entity do not change this condition.
					Expression expr = new Expression(
						new Argument(fieldDefn),
						CriteriaOperator.Equal, 
						new Argument(
						fieldDefn.Member.GetValue(entity)
						)
						);
						Add(expr);
					
				}
			}
		}

		/// <summary>
		/// The base constructor call runs before the constructor body, so this check is what turns
		/// a null entity into an ArgumentNullException instead of a NullReferenceException from
		/// GetType().
		/// </summary>
		private static Entity CheckEntity(Entity entity)
		{
			if (entity == null)
			{
				throw new System.ArgumentNullException("entity");
			}
			return entity;
		}
	}
}
