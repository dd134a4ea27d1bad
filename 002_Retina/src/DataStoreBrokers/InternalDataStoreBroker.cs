/*
 * Adds entity lifecycle rules around the store's persister. Retrieval delegates to
 * txnContext.DataStore.GetPersister(), then marks each result clean and runs post-retrieval
 * triggers down its loaded children. Persist validates and triggers, saves single-valued children
 * first so their keys can be copied into the parent's foreign key fields, then writes the parent.
 * After the parent it walks dirty loaded child collections: it saves members, writes many-to-many
 * association rows, and deletes or detaches removed members. Delete works in the reverse order,
 * and validation gathers invalid values and client and server constraint results, publishing them
 * through ConstraintManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using Retina.Proxy;
using Retina.Utility;
namespace Retina.DataStoreBrokers 
{
	/// <summary>
	/// An InternalDataSoreBroker class is used internally
	/// within the DataStoreBroker class.
	/// </summary>
	internal static class InternalDataStoreBroker
	{
		/// <returns>Returns an instance of the requested Entity type.</returns>
		public static Entity Retrieve(ITxnContext txnContext, object appContext, Type entityType,
			object entityId, int maxDepth)
		{
			// The final argument 0 goes to the persister alongside maxDepth, which bounds how far
			// related objects are loaded.
			Entity entity = txnContext.DataStore.GetPersister().Retrieve(txnContext, appContext, entityType,
												 entityId, maxDepth, 0);
			if (entity != null)
			{
				// Population by the persister would otherwise count as edits; clearing the flag
				// lets a later Persist of an unchanged loaded entity take its early return (that
				// needs !IsNew && !IsDirty).
				entity.ResetIsDirty();
				// Runs this entity's post-retrieval trigger and then those of its loaded,
				// non-proxy children, recursively.
				InvokePostRetrievalTriggers(txnContext, appContext, entity);
			}
			return entity;
		}

		/// <returns>Returns an instance of the requested entities.</returns>
		public static IEntitySet RetrieveMatches(ITxnContext txnContext, object appContext, Criteria criteria, int maxDepth)
		{
			IEntitySet entities = txnContext.DataStore.GetPersister().RetrieveMatches(txnContext, appContext,
																					  criteria, maxDepth, 0);
			// Each entity in the set is cleaned and triggered on its own; an empty set is returned
			// as is.
			foreach (Entity entity in entities)
			{
				entity.ResetIsDirty();
				InvokePostRetrievalTriggers(txnContext, appContext, entity);
			}
			return entities;
		}

		public static IList<T> RetrieveMatches<T>(ITxnContext txnContext, object appContext, Criteria criteria, int maxDepth)
			where T : Entity
		{
			IList<T> entities = txnContext.DataStore.GetPersister().RetrieveMatches<T>(txnContext, appContext,
																					   criteria, maxDepth, 0);
			foreach (T genericEntity in entities)
			{
				// T is constrained to Entity, so this plain assignment lets the Entity-typed
				// helpers be called without a cast.
				Entity entity = genericEntity;
				entity.ResetIsDirty();
				InvokePostRetrievalTriggers(txnContext, appContext, entity);
			}
			return entities;
		}

		/// <summary>
		/// Key, DataSet, reader, count and existence queries pass straight through; their results
		/// are not entities, so no dirty reset or trigger runs.
		/// </summary>
		public static ArrayList RetrieveKeyMatches(ITxnContext txnContext, object appContext, Criteria criteria)
		{
			return txnContext.DataStore.GetPersister().RetrieveKeyMatches(txnContext, appContext, criteria);
		}

		public static DataSet RetrieveDataSet(ITxnContext txnContext, object appContext, Criteria criteria)
		{
			return txnContext.DataStore.GetPersister().RetrieveDataSet(txnContext, appContext, criteria);
		}

		public static IDataReader RetrieveDataReader(ITxnContext txnContext, object appContext, Criteria criteria, CommandBehavior commandBehavior)
		{
			return txnContext.DataStore.GetPersister().RetrieveDataReader(txnContext, appContext, criteria, commandBehavior);
		}

		public static EntityReader<T> RetrieveEntityReader<T> (ITxnContext txnContext, object appContext, Criteria criteria, int maxDepth)
			where T : class
		{
			// Only constructs the reader over the criteria; unlike the list methods, no dirty
			// reset or trigger runs in this method.
			return new EntityReader<T> (criteria, txnContext, appContext, maxDepth);
		}

		public static IEnumerable RetrieveEnumerable(ITxnContext txnContext, object appContext, Criteria criteria, int maxDepth)
		{
			return new EntityReader (criteria, txnContext, appContext, maxDepth);
		}
		/// <returns>Returns an instance of the requested Entity.</returns>
		public static Entity RetrieveMatch(ITxnContext txnContext, object appContext, Criteria criteria, int maxDepth)
		{
			Entity entity = txnContext.DataStore.GetPersister().RetrieveMatch(txnContext, appContext, criteria, maxDepth, 0);
			// No match gives null, with no trigger run.
			if (entity != null)
			{
				entity.ResetIsDirty();
				InvokePostRetrievalTriggers(txnContext, appContext, entity);
			}
			return entity;
		}
		public static long RetrieveMatchCount(ITxnContext txnContext, object appContext, Criteria criteria)
		{
			return txnContext.DataStore.GetPersister().RetrieveMatchCount(txnContext, appContext, criteria);
		}
		public static bool RetrieveMatchExists(ITxnContext txnContext, object appContext, Criteria criteria)
		{
			return txnContext.DataStore.GetPersister().RetrieveMatchExists(txnContext, appContext, criteria);
		}


		/// <summary>
		/// Persists the entity to the data store template.  
		/// Operations performed are insert, update or delete depending on the state of the object.
		/// </summary>
		/// <returns>Returns the entity instance that was persisted.</returns>
		public static Entity Persist(ITxnContext txnContext, object appContext, Entity entity)
		{
			// Nothing needs writing for a loaded, unchanged entity, so no trigger, validation or
			// child visit happens. Dirty children under a clean parent are therefore not reached
			// through this call.
			if (!entity.IsNew && !entity.IsDirty)
			{
				return entity;
			}

			EntityStorageDefn entityDefn = EntityDefnCache.Get(entity.GetType());
			// Chosen once and reused for the pre and post triggers and to decide whether
			// many-to-many association rows are new.
			PersistenceAction action = entity.IsNew ? PersistenceAction.Insert : PersistenceAction.Update;
			Trigger trigger = entity.GetPreTrigger(action);
			if (trigger != null)
			{
				// The pre-trigger runs before validation, so values it sets are seen by the
				// checks.
				trigger(txnContext, appContext);
			}
			// Throws BrokenConstraintException on broken constraints unless a responder declines,
			// so nothing is written.
			ValidateEntity(txnContext, action, entityDefn, appContext, entity);

			if (entity.IsNew)
			{
				foreach (FieldDefn idFieldDefn in entityDefn.KeyDefns)
				{
					// Only keys flagged as identities generated by Retina with a generator get a
					// value here; other keys are left as the caller set them.
					if (idFieldDefn.IsIdentity && idFieldDefn.IdGenerationLocation == IdentityGenerationLocation.Retina && idFieldDefn.IdGenerator != null)
					{
						object idKeyValue = idFieldDefn.IdGenerator.GenerateId(txnContext, entity, idFieldDefn, appContext);
						idFieldDefn.Member.SetValue(entity, idKeyValue);
					}
				}
				
				// For type-based mapping, this type's SelectorFieldValue is written into the
				// selector field before the insert.
				if (entityDefn.Inheritance == EntityInheritance.TypeBasedMapping)
				{
					FieldDefn associationSelectorFieldDefn = entityDefn.FieldDefns[entityDefn.SelectorFieldName];
					associationSelectorFieldDefn.Member.SetValue(entity, entityDefn.SelectorFieldValue);
				}
			}
			
			// Process the child entities before including the parent
			foreach (ChildEntityDefn childEntityDefn in entityDefn.ChildEntityDefns)
			{
				Entity childEntity = null;
				object targetChildEntity = childEntityDefn.ParentMember.GetValue(entity);

				// A proxy already carries the child's key, so its identifier parts are copied into
				// the parent's foreign key fields by position. For example, identifier {7, "A"}
				// puts 7 in the first field and "A" in the second.
				if (targetChildEntity is IRetinaProxy)
				{
					ILazyInitializer fetcher = ((IRetinaProxy) targetChildEntity).RetinaLazyInitializer;
					int index = 0;
					object[] identifier = fetcher.Identifier;
					foreach (FieldDefn parentFieldDefn in childEntityDefn.ForeignKeyParentFieldDefns)
					{
						parentFieldDefn.Member.SetValue(entity, identifier[index++]);
					}
					
					// An unchanged proxy needs no save; its key is already copied, so the loop
					// moves on.
					if (!fetcher.IsDirty)
					{
						continue;
					}

					childEntity = fetcher.GetImplementation() as Entity;
				}
				else
				{
					childEntity = (targetChildEntity as Entity);
				}

				// A missing child on a relation that disallows null stops the save before any
				// write.
				if (childEntity == null && !childEntityDefn.AllowNull)
				{
					throw new NullReferenceException(string.Format("Child entity {0} is not allowed to be null.", childEntityDefn.ParentMember.Name));
				}
				if (childEntity == null && childEntityDefn.AllowNull)
				{
					// Clearing every foreign key field of a null child; a failure setting any of
					// them is reported as a nullability error.
					try
					{
						foreach (FieldDefn parentFieldDefn in childEntityDefn.ForeignKeyParentFieldDefns)
						{
							parentFieldDefn.Member.SetValue(entity, null);
						}
					}
					catch
					{
						throw new RetinaPersistenceException(string.Format("All child foreign key definition fields for {0} must be nullable in entity {1}.", childEntityDefn.ChildType.Name, entityDefn.EntityType.Name));
					}
				}
				
				if(childEntity != null)
				{
					// A child is saved when it is new, or when it is owned (not a reference) and
					// has changed; an existing reference child is never saved from here.
					bool isChildDirty = entity.GetIsChildDirty(childEntityDefn.ParentMember.Name, childEntity, childEntityDefn.IsReference);
					if ((!childEntityDefn.IsReference && isChildDirty) || childEntity.IsNew)
					{
						txnContext.Persist(appContext, childEntity);
					}
					
					// After the child save, its key values are copied into the parent's foreign
					// key fields by position, so a key generated during that save reaches the
					// parent. ForeignKeyParentFieldDefns and the child's KeyDefns must match in
					// count and order.
					int index = 0;
					EntityStorageDefn childDefn = EntityDefnCache.Get(childEntity.GetType());
					foreach (FieldDefn parentFieldDefn in childEntityDefn.ForeignKeyParentFieldDefns)
					{
						parentFieldDefn.Member.SetValue(entity, childDefn.KeyDefns[index++].Member.GetValue(childEntity));
					}
				}
			}

			// The parent is written only after every single-valued child, so its foreign keys are
			// already filled.
			IEntityPersister persister = txnContext.DataStore.GetPersister();
			persister.Persist(txnContext, appContext, entity);
			// The row now exists, so a child below that refers back to this entity does not save it again.
			entity.SetIsNew(false);

			// Process the child collections after including the parent
			foreach (ChildCollectionDefn childCollectionDefn in entityDefn.ChildCollectionDefns)
			{
				// Unloaded or unchanged collections are skipped entirely; only loaded, dirty ones
				// are synchronised.
				BaseChildCollection childCollection = (BaseChildCollection) childCollectionDefn.ParentMember.GetValue(entity);
				if (childCollection.IsLoaded && childCollection.IsDirty)
				{
					Entity associationEntity = null;
					bool isMarkForChange = false;						 
					foreach (object childObjectEntity in childCollection)
					{
						Entity childEntity = childObjectEntity as Entity;
						// A proxy member that is unchanged is skipped; a changed one is replaced
						// by its loaded implementation.
						if (childObjectEntity is IRetinaProxy)
						{
							ILazyInitializer fetcher = ((IRetinaProxy) childObjectEntity).RetinaLazyInitializer;
							if (!fetcher.IsDirty)
							{
								continue;
							}
							childEntity = fetcher.GetImplementation() as Entity;
						}

						int index = 0;
						if(childCollectionDefn.IsManyToMany)
						{
							// Create the new association object
							EntityDefnCache.Get(childCollectionDefn.AssociateType);
							// Many-to-many links are stored as a separate association entity,
							// built fresh for each member.
							associationEntity = (Entity)DynamicMethodCompiler.CreateInstantiateObjectHandler(childCollectionDefn.AssociateType).Invoke();
						
							// The association row is new when the parent was just inserted or the
							// member was newly added; otherwise it is treated as existing.
							if (action == PersistenceAction.Insert)
							{
								associationEntity.SetIsNew(true);
							}
							else if (childCollection.IsNewChild(childEntity))
							{
								associationEntity.SetIsNew(true);
							}
							else
							{
								associationEntity.SetIsNew(false);
							}

							// Parent key values go into the association's parent-side key fields
							// by position.
							foreach (FieldDefn parentFieldDefn in childCollectionDefn.ParentKeyFieldDefns)
							{
								childCollectionDefn.AssociateKeyParentFieldDefns[index++].Member.SetValue(
									associationEntity,
									parentFieldDefn.Member.GetValue(entity));
							}
							index = 0;
							// Child keys are copied now and again after the child save below,
							// since that save may generate the child's key.
							foreach (FieldDefn entityFieldDefn in childCollectionDefn.ChildKeyFieldDefns)
							{
								childCollectionDefn.AssociateKeyChildFieldDefns[index++].Member.SetValue(
									associationEntity,
									entityFieldDefn.Member.GetValue(childEntity));
							}
						}
						else
						{
							// One-to-many children hold the parent's key. A child field that
							// differs is overwritten and flagged for saving; for example, parent
							// key 42 and child field null becomes 42.
							foreach (FieldDefn parentFieldDefn in childCollectionDefn.ParentKeyFieldDefns)
							{
								object childKeyValue = childCollectionDefn.ChildKeyFieldDefns[index].Member.GetValue(childEntity);
								object parentKeyValue = parentFieldDefn.Member.GetValue(entity);

								if (!object.Equals(childKeyValue, parentKeyValue))
								{
									childCollectionDefn.ChildKeyFieldDefns[index].Member.SetValue(
										childEntity, parentKeyValue);
									isMarkForChange = true;
								}
								index++;
							}
						}

						// Saves the member when its key was corrected, when the collection owns
						// its members (not reference, not many-to-many), or when the member is
						// new.
						if (isMarkForChange ||
							(!childCollectionDefn.IsReference && !childCollectionDefn.IsManyToMany) ||
							childEntity.IsNew)
						{
							Persist(txnContext, appContext, childEntity);
						}
						if(childCollectionDefn.IsManyToMany)
						{
							index = 0;
							foreach (FieldDefn entityFieldDefn in childCollectionDefn.ChildKeyFieldDefns)
							{
								// Recopies the child's key, now final after its save, into the
								// association.
								childCollectionDefn.AssociateKeyChildFieldDefns[index++].Member.SetValue(
									associationEntity,
									entityFieldDefn.Member.GetValue(childEntity));
							}
							Persist(txnContext, appContext, associationEntity);					
						}
					}
					// Members removed from the collection are handled after the current members
					// are saved.
					foreach (object childObjectEntity in childCollection.RemovedChildList)
					{
						Entity childEntity = childObjectEntity as Entity;
						if (childObjectEntity is IRetinaProxy)
						{
							ILazyInitializer fetcher = ((IRetinaProxy) childObjectEntity).RetinaLazyInitializer;
						
							if (childCollectionDefn.IsManyToMany)
							{
								// The proxy's identifier supplies the child key parts by position,
								// so the child never has to be loaded to remove the link.
								object[] idObjs = fetcher.Identifier;
								int index = 0;
								
								//Create an association entity
								EntityDefnCache.Get(childCollectionDefn.AssociateType);
								associationEntity = (Entity)DynamicMethodCompiler.CreateInstantiateObjectHandler(childCollectionDefn.AssociateType).Invoke();
								associationEntity.SetIsNew(false);
								
								//Assign the parent id on the association entity
								foreach (FieldDefn parentFieldDefn in childCollectionDefn.ParentKeyFieldDefns)
								{
									childCollectionDefn.AssociateKeyParentFieldDefns[index++].Member.SetValue(associationEntity,
										parentFieldDefn.Member.GetValue(entity));
								}
								//Assign the child id on the association entity
								for (int i = 0; i < childCollectionDefn.ChildKeyFieldDefns.Length; i++)
								{
									childCollectionDefn.AssociateKeyChildFieldDefns[i].Member.SetValue(associationEntity, idObjs[i]);
								}

								//Delete the association entity
								Delete(txnContext, appContext, associationEntity);
							}
							else if (!childCollection.IsReference)
							{
								// An owned removed member is deleted by type and id, which reloads
								// it in full and cascades; if it no longer exists, nothing
								// happens.
								Delete(txnContext, appContext, fetcher.PersistentClass,
								       fetcher.Identifier);
							}
							else
							{
								// A reference collection does not own its members, so a removed
								// one is only unlinked from the parent.
								DetachChild(txnContext, appContext, childCollectionDefn, fetcher.GetImplementation() as Entity);
							}
						}
						else if(childCollectionDefn.IsManyToMany)
						{
							int index = 0;
						
							//Create an association entity
							EntityDefnCache.Get(childCollectionDefn.AssociateType);
							associationEntity = (Entity)DynamicMethodCompiler.CreateInstantiateObjectHandler(childCollectionDefn.AssociateType).Invoke();
							associationEntity.SetIsNew(false);
							
							//Assign the parent id on the association entity
							foreach (FieldDefn parentFieldDefn in childCollectionDefn.ParentKeyFieldDefns)
							{
								childCollectionDefn.AssociateKeyParentFieldDefns[index++].Member.SetValue(
									associationEntity,
									parentFieldDefn.Member.GetValue(entity));
							}
							
							//Assign the child id's on the association entity
							index = 0;
							foreach (FieldDefn entityFieldDefn in childCollectionDefn.ChildKeyFieldDefns)
							{
								childCollectionDefn.AssociateKeyChildFieldDefns[index++].Member.SetValue(
									associationEntity,
									entityFieldDefn.Member.GetValue(childEntity));
							}
							
							//Delete the association entity
							Delete(txnContext, appContext, associationEntity);
						}
						else if (!childCollection.IsReference)
						{
							// Deleting an owned removed member also cascades to its own children.
							Delete(txnContext, appContext, childEntity);
						}
						else
						{
							DetachChild(txnContext, appContext, childCollectionDefn, childEntity);
						}
					}
				}
			}
			// Marks the parent new-free and clean so a repeated Persist returns early; the
			// post-trigger runs last, after all cascades.
			entity.SetIsNew(false);
			entity.ResetIsDirty();

			trigger = entity.GetPostTrigger(action);
			if (trigger != null)
			{
				trigger(txnContext, appContext);
			}

			return entity;
		}

		public static void Delete(ITxnContext txnContext, object appContext, Type entityType, object entityId)
		{
			// Loads the full graph (depth int.MaxValue) so the cascade sees every child;
			// post-retrieval triggers run during this load. A missing row makes the call a no-op.
			Entity retrievedEntity = Retrieve(txnContext, appContext, entityType, entityId, int.MaxValue);

			if (retrievedEntity == null)
			{
				return;
			}
			Delete(txnContext, appContext, retrievedEntity);
		}

		/// <summary>
		/// Order: collection members or association rows first, then the pre-trigger, the parent
		/// row, owned single children and finally the post-trigger.
		/// </summary>
		public static void Delete(ITxnContext txnContext, object appContext, Entity entity)
		{
			EntityStorageDefn entityDefn = EntityDefnCache.Get(entity.GetType());
			foreach (ChildCollectionDefn childCollectionDef in entityDefn.ChildCollectionDefns)
			{
				BaseChildCollection childCollection = (BaseChildCollection) childCollectionDef.ParentMember.GetValue(entity);
				// Unloaded collections are loaded to full depth so no member escapes the cascade.
				if (!childCollection.IsLoaded)
				{
					childCollection.Load(appContext, txnContext, int.MaxValue);
				}
				foreach (object childObjectEntity in childCollection)
				{
					Retina.Proxy.IRetinaProxy proxy = childObjectEntity as Retina.Proxy.IRetinaProxy;
					Entity childEntity = childObjectEntity as Entity;
					// For many-to-many, the association row is rebuilt from the parent key plus
					// the child key and deleted; the child entity remains.
					if (childCollectionDef.IsManyToMany)
					{
						int index = 0;
						//Create an association entity
						EntityDefnCache.Get(childCollectionDef.AssociateType);
						Entity associationEntity = (Entity)DynamicMethodCompiler.CreateInstantiateObjectHandler(childCollectionDef.AssociateType).Invoke();
						associationEntity.SetIsNew(false);

						//Assign the parent id on the association entity
						foreach (FieldDefn parentFieldDefn in childCollectionDef.ParentKeyFieldDefns)
						{
							childCollectionDef.AssociateKeyParentFieldDefns[index++].Member.SetValue(
								associationEntity,
								parentFieldDefn.Member.GetValue(entity));
						}

						//Assign the child id's on the association entity
						if(proxy != null)
						{
							// A proxy member gives its key through its identifier without being
							// loaded.
							ILazyInitializer fetcher = ((IRetinaProxy) childObjectEntity).RetinaLazyInitializer;
							object[] idObjs = fetcher.Identifier;
							for (int i = 0; i < childCollectionDef.ChildKeyFieldDefns.Length; i++)
							{
								childCollectionDef.AssociateKeyChildFieldDefns[i].Member.SetValue(associationEntity, idObjs[i]);
							}
						} else if (childEntity != null)
						{
							index = 0;
							foreach (FieldDefn entityFieldDefn in childCollectionDef.ChildKeyFieldDefns)
							{
								childCollectionDef.AssociateKeyChildFieldDefns[index++].Member.SetValue(
									associationEntity,
									entityFieldDefn.Member.GetValue(childEntity));
							}
						}
						else
						{
							// A member that is neither proxy nor entity, including null, aborts
							// with a critical error. Composite id parts are joined with trailing
							// commas, so {3, 9} reads "3,9,".
							object id = entity.GetId();
							string idparts = string.Empty;
							if (id is System.Array)
							{
								foreach (object part in (object[])id)
								{
									idparts += part.ToString();
									idparts += ",";
								}
							}
							else
							{
								idparts = id.ToString();
							}
							string typestr = "Null";
							if (childObjectEntity != null)
							{
								typestr = childObjectEntity.GetType().FullName;
							}

							throw new RetinaCriticalException(string.Format(
								"Error deleting entity {0} with id {1} Many to many child collection Invalid Entity Type found: {2}.", 
								entityDefn.TypeName,
								idparts,
								typestr));
						}

						//Delete the association entity
						Delete(txnContext, appContext, associationEntity);
					}
					else if (!childCollection.IsReference)
					{
						if (proxy != null)
						{
							ILazyInitializer fetcher = proxy.RetinaLazyInitializer;
							Delete(txnContext, appContext, fetcher.PersistentClass,
								   fetcher.Identifier);
						}
						else if (childEntity != null)
						{
							Delete(txnContext, appContext, childEntity);
						}
						else
						{
							object id = entity.GetId();
							string idparts = string.Empty;
							if (id is System.Array)
							{
								foreach (object part in (object[])id)
								{
									idparts += part.ToString();
									idparts += ",";
								}
							}
							else
							{
								idparts = id.ToString();
							}
							string typestr = "Null";
							if (childObjectEntity != null)
							{
								typestr = childObjectEntity.GetType().FullName;
							}

							throw new RetinaCriticalException(string.Format(
								"Error deleting entity {0} with id {1} One to many child collection Invalid Entity Type found: {2}.", 
								entityDefn.TypeName,
								idparts,
								typestr));
						}
					}
				}
			}

			// The pre-delete trigger runs after the collection cascade but before the parent row
			// is removed.
			Trigger trigger = entity.GetPreTrigger(PersistenceAction.Delete);
			if (trigger != null)
			{
				trigger(txnContext, appContext);
			}

			// The parent row is deleted before its single-valued children, since the parent holds
			// the foreign keys pointing at them.
			txnContext.DataStore.GetPersister().Delete(txnContext, appContext, entity);

			foreach (ChildEntityDefn childEntityDefn in entityDefn.ChildEntityDefns)
			{
				//When child is a reference, the child should be left as is.
				if (childEntityDefn.IsReference)
				{
					// A reference child is shared, so it survives the parent's deletion.
					continue;
				}
				object childObjectEntity = childEntityDefn.ParentMember.GetValue(entity);
				Retina.Proxy.IRetinaProxy proxy = childObjectEntity as Retina.Proxy.IRetinaProxy;
				Entity childEntity = childObjectEntity as Entity;
				// A null child on a nullable relation is skipped; a null on a non-nullable one
				// falls through to the error below with type "Null".
				if (childObjectEntity != null || !childEntityDefn.AllowNull)
				{					
					if (proxy != null)
					{
						ILazyInitializer fetcher = proxy.RetinaLazyInitializer;
						// Proxy children are deleted by type and identifier, which reloads them in
						// full first.
						Delete(txnContext, appContext, fetcher.PersistentClass,
							   fetcher.Identifier);
					}
					else if (childEntity != null)
					{
						Delete(txnContext, appContext, childEntity);
					}
					else
					{
						object id = entity.GetId();
						string idparts = string.Empty;
						if (id is System.Array)
						{
							foreach (object part in (object[])id)
							{
								idparts += part.ToString();
								idparts += ",";
							}
						}
						else
						{
							idparts = id.ToString();
						}
						string typestr = "Null";
						if (childObjectEntity != null)
						{
							typestr = childObjectEntity.GetType().FullName;
						}

						throw new RetinaCriticalException(string.Format(
							"Error deleting entity {0} with id {1} Child entity {2} invalid Entity Type found: {3}.", 
							entityDefn.TypeName,
							idparts,
							childEntityDefn.ChildType.FullName,
							typestr));
					}
				}
			}
			// The post-delete trigger runs once the parent and all owned children are gone.
			trigger = entity.GetPostTrigger(PersistenceAction.Delete);
			if (trigger != null)
			{
				trigger(txnContext, appContext);
			}
		}

		public static void DeleteMatches(ITxnContext txnContext, object appContext, Criteria criteria)
		{
			// Matches are loaded first, with post-retrieval triggers, and each is deleted with the
			// full cascade; no match means no work.
			IEntitySet existingEntities = RetrieveMatches(txnContext, appContext, criteria, -1);
			foreach (Entity entity in existingEntities)
			{
				Delete(txnContext, appContext, entity);
			}
		}

		/// <summary>
		/// Remove reference to parent - One to many reference objects can delete child reference when this removed (from)
		/// </summary>
		private static void DetachChild(ITxnContext txnContext, object appContext, ChildCollectionDefn childCollectionDefn, Entity childEntity)
		{
			// Only nullable child key fields are cleared, matched to the parent key fields by
			// position; non-nullable ones keep their value.
			bool isKeyNullified = false;
			int index = 0;
			foreach (FieldDefn parentFieldDefn in childCollectionDefn.ParentKeyFieldDefns)
			{
				if(childCollectionDefn.ChildKeyFieldDefns[index].DataType.IsNullable)
				{
					childCollectionDefn.ChildKeyFieldDefns[index].Member.SetValue(childEntity, null);
					isKeyNullified = true;
				}
				index++;
			}
			// The child is saved only if at least one field was cleared; with no nullable key
			// field, nothing is written.
			if (isKeyNullified)
			{
				Persist(txnContext, appContext, childEntity);
			}
		}

		private static void ValidateEntity(ITxnContext txnContext, PersistenceAction persistenceAction, 
			EntityStorageDefn entityDefn, object appContext, Entity entity)
		{
			// Generate an opinion on the entity. We get a set of violations and a boolean indicating whether to continue processing or not based
			// on a single opinion.
			ValidationError[] brokenData = ValidateEntity(txnContext, persistenceAction, entityDefn, appContext, entity, false);
			bool isWithoutOpinion = false;
			// If we have a set of violations we publish them so a responder may choose to respond with no opinion
			if (brokenData.Length > 0)
			{
				// Responders may set isWithoutOpinion to true, which suppresses the exception
				// below.
				ConstraintManager.PublishBrokenConstraints(entity, brokenData, out isWithoutOpinion);
			}
			// throw if broken constraints exist and the we have an opinion
			if (!isWithoutOpinion && brokenData.Length > 0)
			{
				throw new BrokenConstraintException(entity.ToString(), brokenData);
			}

		}

		/// <summary>
		/// Invalid field values short-circuit: they are returned at once, skipping all constraints
		/// and held-result publishing.
		/// </summary>
		public static ValidationError[] ValidateEntity(ITxnContext txnContext, PersistenceAction persistenceAction, 
			EntityStorageDefn entityDefn, object appContext, Entity entity, bool clientValidation)
		{
			ArrayList brokenConstraints = new ArrayList();
			ArrayList heldConstraints = new ArrayList();
			ValidationError[] invalidData = entityDefn.GetInvalidValueErrors(entity);
			if (invalidData.Length > 0)
			{
				return invalidData;
			}
			// Each client constraint is called with appContext alone; a result that is not a
			// BrokenConstraint counts as held.
			ClientConstraint[] clientConstraints = entity.GetClientConstraints();
			foreach (ClientConstraint clientConstraint in clientConstraints)
			{
				IConstraintResult constraintResult = (IConstraintResult) clientConstraint(appContext);
				if (constraintResult is BrokenConstraint)
				{
					brokenConstraints.Add(constraintResult);
				}
				else
				{
					heldConstraints.Add(constraintResult);
				}
			}
			// Server constraints run only for server-side validation and receive the transaction
			// context as well.
			if (!clientValidation)
			{
				ServerConstraint[] serverConstraints = entity.GetServerConstraints(persistenceAction);
				foreach (ServerConstraint serverConstraint in serverConstraints)
				{
					IConstraintResult constraintResult = (IConstraintResult) serverConstraint(txnContext, appContext);
					((ConstraintResult)constraintResult).SetConstraintMethodName(serverConstraint.Method.Name);
					if (constraintResult is BrokenConstraint)
					{
						brokenConstraints.Add(constraintResult);
					}
					else
					{
						heldConstraints.Add(constraintResult);
					}
				}
			}
			// Held results are published before broken ones are returned, so responders see passes
			// even when validation fails.
			if (heldConstraints.Count > 0)
			{
				ValidationError[] heldData = new ValidationError[heldConstraints.Count];
				int index = 0;
				foreach (HeldConstraint heldConstraint in heldConstraints)
				{
					heldData[index] = new ValidationError(heldConstraint.StatusMessage,
														 heldConstraint.FieldsAffected, heldConstraint.ConstraintMethodName);
					index++;
				}
				ConstraintManager.PublishHeldConstraints(entity, heldData);
			}
			// Success gives an empty array, never null, so callers can test Length directly.
			if (0 == brokenConstraints.Count)
			{
				return (new ValidationError[0]);
			}
			ValidationError[] brokenData = new ValidationError[brokenConstraints.Count];
			int index2 = 0;
			// Broken results become ValidationError entries in the order the constraints ran,
			// client ones before server ones.
			foreach (BrokenConstraint brokenConstraint in brokenConstraints)
			{
				brokenData[index2] = new ValidationError(brokenConstraint.StatusMessage,
														 brokenConstraint.FieldsAffected, brokenConstraint.ConstraintMethodName);
				index2++;
			}
			return brokenData;
		}

		private static void InvokePostRetrievalTriggers(ITxnContext txnContext, object appContext, Entity entity)
		{
			// A top-level entity has no parent to guard against.
			InvokePostRetrievalTriggers(txnContext, appContext, entity, null);
		}

		/// <summary>
		/// Recurses into loaded children, passing the current entity as parentEntity so a child
		/// that points straight back is not revisited.
		/// </summary>
		private static void InvokePostRetrievalTriggers(ITxnContext txnContext, object appContext, Entity entity,
			Entity parentEntity)
		{
			// We don't process proxy types.since they will 
			// not have been through the Retrieve process. Their instantiated into
			// a subclass which we only know via the interface Retina.Proxy.IRetinaProxy.
			if (entity is IRetinaProxy)
			{
				// Proxies are skipped, and with them any children behind them.
				return;
			}

			EntityStorageDefn entityDefn = EntityDefnCache.Get(entity.GetType());
			// The entity's own trigger runs before any child's, so parents are triggered before
			// their children.
			Trigger trigger = entity.GetPostTrigger(PersistenceAction.Retrieve);
			if (trigger != null)
			{
				trigger(txnContext, appContext);
			}
			foreach (ChildCollectionDefn childCollectionDef in entityDefn.ChildCollectionDefns)
			{
				BaseChildCollection childCollection = (BaseChildCollection) childCollectionDef.ParentMember.GetValue(entity);
				// Only loaded collections are visited; this method never loads one.
				if (childCollection.IsLoaded)
				{
					foreach (Entity childEntity in childCollection)
					{
						if (childEntity != null && !(childEntity is IRetinaProxy) &&
							childEntity != parentEntity) // Handle circular reference scenario
						{
							InvokePostRetrievalTriggers(txnContext, appContext, childEntity, entity);
						}
					}
				}
			}
			foreach (ChildEntityDefn childEntityDeclaration in entityDefn.ChildEntityDefns)
			{
				object childObjectEntity = childEntityDeclaration.ParentMember.GetValue(entity);
				// Null, proxy and back-pointing single children are skipped; others are triggered
				// recursively.
				if (childObjectEntity != null && !(childObjectEntity is IRetinaProxy) 
					&& childObjectEntity != parentEntity) // Handle circular reference scenario
				{
					InvokePostRetrievalTriggers(txnContext, appContext, (Entity) childObjectEntity, entity);
				}
			}
		}
	}
}
