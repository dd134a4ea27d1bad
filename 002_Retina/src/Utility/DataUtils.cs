/*
 * Turns entity definitions and instances into ADO.NET tables, using the storage definitions from
 * EntityDefnCache. BuildDataSet and PopulateDataSet give one table per entity type, named by the
 * type's short name and keyed on its key fields. They follow child collections, many-to-many
 * associate tables and child entities recursively. BuildTable and AddRow instead flatten an entity
 * and its child entities into one wide table whose column names carry a dotted member prefix. In
 * both cases the columns and the row values come from two walks over the same definition, keys
 * first and then fields, so the two walks must keep the same order.
 */
using System;
using System.Data;
using System.Collections;
using Retina.Proxy;

namespace Retina.Utility
{
	public static class DataUtils
	{
		/// <summary>
		/// Returns true for null or DBNull, and for an object array that holds at least one null or
		/// DBNull element; an empty array or any other value gives false.
		/// </summary>
		public static bool IsNullValue(object value)
		{
			if (	value == null || 
					value == DBNull.Value)
				return true;
			else if (value is object[])
			{
				object[] valueArr = (object[])value;
				if (valueArr != null)
				{
					for (int x = 0; x < valueArr.Length; x++)
					{
						if (	valueArr[x] == null ||
								valueArr[x] == DBNull.Value)
							return true;
					}
				}
			}
			return false;
		}
		public static DataSet BuildDataSet(Type entityType)
		{
			return BuildDataSet(new Type[] {entityType});
		}
		public static DataSet BuildDataSet(Type[] entityTypes)
		{
			DataSet entityDataSet = new DataSet();
			foreach (Type entityType in entityTypes)
			{
				AddTypeToDataSet(entityDataSet, entityType);
			}
			return entityDataSet;
		}
		/// <summary>
		/// Returns the existing table if one with the type's name is already present. Otherwise it
		/// creates the table, makes the key columns its primary key and recurses into the child
		/// types.
		/// </summary>
		private static DataTable AddTypeToDataSet(DataSet entityDataSet, Type entityType)
		{
			EntityStorageDefn entityDefn = EntityDefnCache.Get(entityType);
			DataTable entityTable = entityDataSet.Tables[entityType.Name];
			if (entityTable != null)
				return entityTable;

            entityTable = new DataTable(entityType.Name);
            BuildTableSimple(entityTable, entityDefn, string.Empty);
            // The table is added before the recursion into children, so a child definition that
            // leads back to this type finds the table and stops instead of looping.
            entityDataSet.Tables.Add(entityTable);
            ArrayList keyColumns = new ArrayList();
            foreach (FieldDefn fieldDefn in entityDefn.KeyDefns)
            {
                DataColumn column = entityTable.Columns[fieldDefn.Member.Name];
                keyColumns.Add(column);
            }
            if (keyColumns.Count > 0)
            {
                // The second argument makes the key columns the primary key, so adding a row whose
                // key duplicates an existing one throws a ConstraintException.
                UniqueConstraint constraint = new UniqueConstraint((DataColumn[])keyColumns.ToArray(typeof(DataColumn)), true);
                entityTable.Constraints.Add(constraint);
            }
			foreach (ChildCollectionDefn childCollectionDefn in entityDefn.ChildCollectionDefns)
			{
				AddTypeToDataSet(entityDataSet, childCollectionDefn.ChildType);
				if (childCollectionDefn.IsManyToMany)
				{
					AddAssociateTableToDataSet(entityDataSet, childCollectionDefn.AssociateType.Name, childCollectionDefn.AssociateKeyParentFieldDefns, childCollectionDefn.AssociateKeyChildFieldDefns);
				}
			}
			foreach (ChildEntityDefn childEntityDefn in entityDefn.ChildEntityDefns)
			{
				AddTypeToDataSet(entityDataSet, childEntityDefn.ChildType);
			}
			return entityTable;
		}
		/// <summary>
		/// Creates the link table only once per name. Columns are laid out in pairs, parent key
		/// then the child key at the same index, and all of them together form the primary key.
		/// </summary>
		private static void AddAssociateTableToDataSet(DataSet ds, string tableName, FieldDefn[] parentFields, FieldDefn[] childFields)
		{
			DataTable table = ds.Tables[tableName];
			if (table == null)
			{
				table = new DataTable(tableName);
				ArrayList pairColumns = new ArrayList();
				for (int lp=0; lp<parentFields.Length; lp++)
				{
					DataColumn dcParent = table.Columns.Add(	parentFields[lp].Member.Name,
																parentFields[lp].Member.MemberType);
					DataColumn dcChild = table.Columns.Add(	childFields[lp].Member.Name,
															childFields[lp].Member.MemberType);
					pairColumns.Add(dcParent);
					pairColumns.Add(dcChild);
				}
				if (pairColumns.Count > 0)
				{
					UniqueConstraint constraint = new UniqueConstraint(	(DataColumn[])pairColumns.ToArray(typeof(DataColumn)),
																		true);
					table.Constraints.Add(constraint);
				}
				ds.Tables.Add(table);
			}
		}
		public static DataSet BuildDataSet(Entity entity)
		{
			Type entityType = entity.GetType();
			// Wraps the single entity in an entity set built for its runtime type so the set-based
			// overload can do the work.
			return BuildDataSet(BaseEntitySet.CreateInstance(entityType, new Entity[] {entity}));
		}
		public static DataSet BuildDataSet(IEntitySet entities)
		{
			DataSet entityDataSet = new DataSet();
			PopulateDataSet(entityDataSet, entities);
			return entityDataSet;
		}
		/// <summary>
		/// Adds one row per entity to the table for its runtime type, creating that table on first
		/// use. It then recurses into each child collection and each non-null child entity, so a
		/// whole object graph lands in one DataSet.
		/// </summary>
		public static void PopulateDataSet(DataSet entityDataSet, IEntitySet entities)
		{
			foreach(Entity entity in entities)
			{
				EntityStorageDefn entityDefn = EntityDefnCache.Get(entity.GetType());
				string entityTypeName = entity.GetType().Name;
				DataTable entityTable = entityDataSet.Tables[entityTypeName];
				if (entityTable == null)
				{
					entityTable = AddTypeToDataSet(entityDataSet, entity.GetType());
				}
				ArrayList values = new ArrayList();
				AddRowSimple(values, entity, entityDefn);
				entityTable.Rows.Add(values.ToArray());
				foreach (ChildCollectionDefn childCollectionDefn in entityDefn.ChildCollectionDefns)
				{
					BaseChildCollection children = (BaseChildCollection)childCollectionDefn.ParentMember.GetValue(entity);

                    PopulateDataSet(entityDataSet, BaseEntitySet.CreateInstance(childCollectionDefn.ChildType, children.DataTarget));
					if (childCollectionDefn.IsManyToMany)
					{
						AddAssociateRowsToDataSet(entityDataSet, entity, children, childCollectionDefn.AssociateType.Name);
					}
				}
				foreach (ChildEntityDefn childEntityDefn in entityDefn.ChildEntityDefns)
				{
					object childEntity = childEntityDefn.ParentMember.GetValue(entity);
					Entity entityTarget = childEntity as Entity;
					// A proxy is replaced by the object its lazy initializer returns, so the row
					// reads real member values; if that object is not an Entity, no row is added
					// for it.
					if (childEntity is IRetinaProxy)
					{
						ILazyInitializer lazyInit = (childEntity as IRetinaProxy).RetinaLazyInitializer;
						entityTarget = lazyInit.GetImplementation() as Entity;
					}
					if (entityTarget != null)
					{
						PopulateDataSet(entityDataSet, BaseEntitySet.CreateInstance(childEntityDefn.ChildType, new Entity[] {entityTarget}));
					}
				}
			}
		}
		/// <summary>
		/// Proxied children are resolved the same way as in PopulateDataSet. Each added row holds a
		/// parent key value followed by the child key value at the same key index.
		/// </summary>
		private static void AddAssociateRowsToDataSet(DataSet entityDataSet, Entity parent, BaseChildCollection children, string assocTable)
		{
			DataTable table = entityDataSet.Tables[assocTable];
			foreach (object child in children)
			{
				Entity entityChild = child as Entity;
				if (child is IRetinaProxy)
				{
					ILazyInitializer lazyInit = (child as IRetinaProxy).RetinaLazyInitializer;
					entityChild = lazyInit.GetImplementation() as Entity;
				}
				EntityStorageDefn childDefn = EntityDefnCache.Get(entityChild.GetType());
				EntityStorageDefn parentDefn = EntityDefnCache.Get(parent.GetType());
				for(int x=0;x<parentDefn.KeyDefns.Length;x++)
				{
					FieldDefn parentField = parentDefn.KeyDefns[x];
					FieldDefn childField = childDefn.KeyDefns[x];
					table.Rows.Add(new object[] {	parentField.Member.GetValue(parent), 
													childField.Member.GetValue(entityChild)});
				}
			}
		}
		public static void Populate(DataTable entityTable, IEntitySet entities)
		{
			foreach(Entity entity in entities)
			{
				AddRow(entityTable, entity);
			}
		}
		public static DataTable BuildTable(Type entityType)
		{
			EntityStorageDefn entityDefn = EntityDefnCache.Get(entityType);
			DataTable entityTable = new DataTable(entityType.Name);
			BuildTableRecursive(entityTable, entityDefn, string.Empty);
			return entityTable;
		}
		public static DataTable BuildTable(Type entityType, IEntitySet entities)
		{
			DataTable entityTable = BuildTable(entityType);
			Populate(entityTable, entities);
			return entityTable;
		}
		public static DataTable BuildTable(Type entityType, Entity entity)
		{
			DataTable entityTable = BuildTable(entityType);
			AddRow(entityTable, entity);
			return entityTable;
		}
		/// <summary>
		/// Appends the entity's own columns, then handles each child entity under a prefix of its
		/// member name and a dot. A reference child contributes only its own keys and fields, while
		/// any other child is followed further. E.g. member Address with field City gives column
		/// Address.City.
		/// </summary>
		private static void BuildTableRecursive(DataTable entityTable, EntityStorageDefn entityDefn, string prefix)
		{
			BuildTableSimple(entityTable, entityDefn, prefix);
			foreach (ChildEntityDefn childEntityDefn in entityDefn.ChildEntityDefns)
			{
				EntityStorageDefn childDefn = EntityDefnCache.Get(childEntityDefn.ChildType);
				string newPrefix = prefix + childEntityDefn.ParentMember.Name + ".";
				if (childEntityDefn.IsReference)
				{
					BuildTableSimple(entityTable, childDefn, newPrefix);
				}
				else
				{
					BuildTableRecursive(entityTable, childDefn, newPrefix);
				}
			}
		}

		/// <summary>
		/// Key columns come first and field columns after, each named prefix plus member name;
		/// AddRowSimple must supply values in this same order.
		/// </summary>
		private static void BuildTableSimple(DataTable entityTable, EntityStorageDefn entityDefn, string prefix)
		{
			// create the required keys as colums in the table
			foreach (FieldDefn keyDefn in entityDefn.KeyDefns)
			{
				entityTable.Columns.Add(prefix + keyDefn.Member.Name, keyDefn.Member.MemberType);
			}
			foreach (FieldDefn fieldDefn in entityDefn.FieldDefns)
			{
				if (fieldDefn.DataType.IsNullable)
				{
					// it's a null-able field
					Type nullableType;
					// DataColumn does not accept a Nullable<T> type, so a generic member type such
					// as int? is reduced to its first type argument int, and the column allows
					// DBNull instead.
					if (fieldDefn.Member.MemberType.IsGenericType)
					{
						nullableType = fieldDefn.Member.MemberType.GetGenericArguments()[0];
					}
					else
					{
						nullableType = fieldDefn.Member.MemberType;
					}
					DataColumn column = entityTable.Columns.Add(prefix + fieldDefn.Member.Name, nullableType);
					column.AllowDBNull = true;
				}
				else
				{
					entityTable.Columns.Add(prefix + fieldDefn.Member.Name, fieldDefn.Member.MemberType);
				}
			}
		}
		/// <summary>
		/// Collects values by position through the same walk as BuildTableRecursive and adds them
		/// as one row, so the table must have been built for the same type.
		/// </summary>
		public static DataRow AddRow(DataTable entityTable, Entity entity)
		{
			ArrayList values = new ArrayList();
			EntityStorageDefn entityDefn = EntityDefnCache.Get(entity.GetType());
			AddRowRecursive(values, entity, entityDefn);
			return entityTable.Rows.Add(values.ToArray());
		}
		public static void AddRowRecursive(ArrayList values, Entity entity, EntityStorageDefn entityDefn)
		{
			AddRowSimple(values, entity, entityDefn);
			foreach (ChildEntityDefn childEntityDefn in entityDefn.ChildEntityDefns)
			{
				EntityStorageDefn childDefn = EntityDefnCache.Get(childEntityDefn.ChildType);
				object childEntity = childEntityDefn.ParentMember.GetValue(entity);
                Entity entityTarget = childEntity as Entity;
                if (childEntity is IRetinaProxy)
                {
                    ILazyInitializer lazyInit = (childEntity as IRetinaProxy).RetinaLazyInitializer;
                    entityTarget = lazyInit.GetImplementation() as Entity;
                }
				// Uses the same branch as BuildTableRecursive, so the number and order of values
				// match the columns.
				if (childEntityDefn.IsReference)
				{
					AddRowSimple(values, entityTarget, childDefn);
				}
				else
				{
					AddRowRecursive(values, entityTarget, childDefn);
				}
			}
		}

		public static void AddRowSimple(ArrayList values, Entity entity, EntityStorageDefn entityDefn)
		{
			// A missing entity still adds one null per key and per field, so the values after it
			// stay in their own columns.
			if (entity == null)
			{
				// if the entity is null then it's really not very interesting!
				for (int lp=0; lp<entityDefn.KeyDefns.Length; lp++)
				{
					values.Add(null);
				}
				for (int lp=0; lp<entityDefn.FieldDefns.Length; lp++)
				{
					values.Add(null);
				}
				return;
			}
			foreach (FieldDefn keyDefn in entityDefn.KeyDefns)
			{
				values.Add(keyDefn.Member.GetValue(entity));
			}
			foreach (FieldDefn fieldDefn in entityDefn.FieldDefns)
			{
				values.Add(fieldDefn.Member.GetValue(entity));
			}
		}
	}
}
