/*
 * Binds web form controls to entities, keyed by an entity ID string. AddEntity wraps each entity
 * in an EntityEditor. AddEntityControls walks a control tree and files each tagged control under
 * its tag's entity ID and field name, reading the tags from the view state by control ID, so
 * SetViewState must come before any tag lookup. PopulateControls pushes entity values into every
 * bound control. SetEntityValue pulls one control's value into its entity, writes the stored value
 * back and refreshes error highlighting. Serialization keeps only the entities, so controls and
 * view state must be registered again afterwards.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Runtime.Serialization;
using System.Web.UI;

namespace Retina.Web.Forms
{
	/// <summary>
	/// ControlManager allows controls to be bound to an entity.
	/// </summary>
	[Serializable]
    public sealed class ControlManager : ISerializable
	{
		/// <summary>
		/// Entity ID mapped to a Hashtable of field name to bound Control.
		/// </summary>
		private Hashtable _entityControlsTable;
		/// <summary>
		/// Entity ID mapped to the EntityEditor wrapping that entity.
		/// </summary>
		private Hashtable _entityEditorTable;

		/// <summary>
		/// Source of the ControlEntityTag for each control ID; until SetViewState is called, a
		/// lookup for any control with an ID fails.
		/// </summary>
		private StateBag _viewState;
		internal void SetViewState(StateBag viewState)
		{
			_viewState = viewState;
		}

		/// <summary>
		/// Each saved entity gets a new EntityEditor under its saved ID; the control table starts
		/// empty.
		/// </summary>
		private ControlManager(SerializationInfo info, StreamingContext context) 
		{
			_entityControlsTable = new Hashtable();
			_entityEditorTable = new Hashtable();

			string keysString = info.GetString("EntityEditorTableKeys");

			// An empty key list means no entities were saved.
			if (keysString != null && keysString.Length > 0)
			{
				string[] keys = keysString.Split(',');

				foreach (string key in keys)
				{
					Entity entity = (Entity)info.GetValue(key, typeof(object));
					
					EntityEditor ender = new EntityEditor(entity);
					
					this._entityEditorTable.Add(key, ender);
				}
			}
		}

		/// <summary>
		/// Initialise a new ControlManager.
		/// </summary>
		public ControlManager()
		{
			_entityControlsTable = new Hashtable();
			_entityEditorTable = new Hashtable();
		}


		/// <summary>
		/// Add an entity and ID.
		/// </summary>
		/// <param name="entityId"></param>
		/// <param name="entity"></param>
		public void AddEntity(string entityId, Entity entity)
		{
			// Hashtable.Add throws ArgumentException if the ID is already registered.
			_entityEditorTable.Add(entityId, new EntityEditor(entity));
		}


		/// <summary>
		/// Register the control and its child controls that are bound to an entity field.
		/// The field name is taken from the control's entity tag.
		/// </summary>
		/// <param name="control"></param>
		public void AddEntityControls(Control control)
		{
			// A tagged control is bound itself, even if it has children; an untagged container
			// is searched for tagged children.
			if (control.HasControls() && !IsEntityControl(control))
			{
				foreach (Control c in control.Controls)
				{
					AddEntityControls(c);
				}
			}
			else
			{
				if (IsEntityControl(control))
				{
					ControlEntityTag ctrlEntity = GetControlEntityTag(control);

					Hashtable ctrls;
					// A control table is created for an entity the first time one of its controls
					// is found.
					if (_entityControlsTable.Contains(ctrlEntity.EntityId))
					{
						ctrls = (Hashtable)_entityControlsTable[ctrlEntity.EntityId];
					}
					else
					{
						ctrls = new Hashtable();
						_entityControlsTable.Add(ctrlEntity.EntityId, ctrls);
					}
					// Binding a second control to the same field of one entity throws
					// ArgumentException.
					ctrls.Add(ctrlEntity.FieldName, control);
				}
			}
		}


		internal ControlEntityTag GetControlEntityTag(Control control)
		{
			// A control without an ID has no tag and counts as unbound.
			if (control.ID != null)
			{
				return _viewState[control.ID] as ControlEntityTag;
			}
			else
			{
				return null;
			}
		}


		/// <summary>
		/// Set the control values from the entity.
		/// </summary>
		public void PopulateControls()
		{
            foreach (DictionaryEntry de in _entityControlsTable)
            {
                string entityId = (string)de.Key;
                Hashtable ctrls = (Hashtable)de.Value;

                // Every entity ID used by tagged controls must have been added with AddEntity, or
                // ender is null here.
                EntityEditor ender = (EntityEditor)_entityEditorTable[entityId];

                EntityStorageDefn	defn = EntityDefnCache.Get(ender.Entity.GetType());

                foreach (DictionaryEntry ce in ctrls)
                {
                    Control ctrl = (Control)ce.Value;
                    IControlAdapter adapter = ControlAdapterCache.Get(ctrl);

                    string fieldName = (string)ce.Key;
                    object value = ender.GetMemberValue(fieldName);
                    
                    // The field kind decides which member describes the value: keys and plain
                    // fields use the field's Member, child entities and child collections use
                    // ParentMember; names found in none of these are skipped.
                    if (defn.KeyDefns.ContainsKey(fieldName) || defn.FieldDefns.ContainsKey(fieldName))
                    {
                        FieldDefn	fieldDefn = ender.Entity.GetField(fieldName);
                        adapter.SetValue(ctrl, fieldDefn.Member, value);
                    }
                    else if (defn.ChildEntityDefns.ContainsKey(fieldName))
                    {
                        ChildEntityDefn childDefn = defn.ChildEntityDefns[fieldName];
                        adapter.SetValue(ctrl, childDefn.ParentMember, value);
                    }
                    else if (defn.ChildCollectionDefns.ContainsKey(fieldName))
                    {
                        ChildCollectionDefn childCollDefn = defn.ChildCollectionDefns[fieldName];
                        adapter.SetValue(ctrl, childCollDefn.ParentMember, value);
                    }
			    }
		    }
		}


		/// <summary>
		/// Set the entity value from the control, and then update the control.
		/// </summary>
		/// <param name="appContext"></param>
		/// <param name="control"></param>
		public void SetEntityValue(object appContext, Control control)
		{
			if (!IsEntityControl(control))
			{
				return;
			}

			ControlEntityTag ctrlEntity = GetControlEntityTag(control);
			EntityEditor ender = (EntityEditor)_entityEditorTable[ctrlEntity.EntityId];
			if (ender == null)
			{
				throw new ArgumentException("Unrecognised Entity ID (" + ctrlEntity.EntityId + ")");
			}

			IControlAdapter	adapter = ControlAdapterCache.Get(control);

			EntityStorageDefn defn = EntityDefnCache.Get(ender.Entity.GetType());
			// The control value goes into the editor, then the editor's stored value is written
			// back, so the control shows what the entity kept, such as formatted text or an
			// unchanged value.
			if (defn.KeyDefns.ContainsKey(ctrlEntity.FieldName) || defn.FieldDefns.ContainsKey(ctrlEntity.FieldName))
			{
				FieldDefn fieldDefn = ender.Entity.GetField(ctrlEntity.FieldName);
				object newCtrlValue = adapter.GetValue(control, fieldDefn.Member);

				ender.SetMemberValue(ctrlEntity.FieldName, newCtrlValue);

				object newValue = ender.GetMemberValue(ctrlEntity.FieldName);
				adapter.SetValue(control, fieldDefn.Member, newValue);
			}
			else if (defn.ChildEntityDefns.ContainsKey(ctrlEntity.FieldName))
			{
				ChildEntityDefn childDefn = (ChildEntityDefn)defn.ChildEntityDefns[ctrlEntity.FieldName];
				object newCtrlValue = adapter.GetValue(control, childDefn.ParentMember);

				ender.SetMemberValue(ctrlEntity.FieldName, newCtrlValue);

				object newValue = ender.GetMemberValue(ctrlEntity.FieldName);
				adapter.SetValue(control, childDefn.ParentMember, newValue);
			}
			else if (defn.ChildCollectionDefns.ContainsKey(ctrlEntity.FieldName))
			{
				ChildCollectionDefn childCollDefn = (ChildCollectionDefn)defn.ChildCollectionDefns[ctrlEntity.FieldName];
				object newCtrlValue = adapter.GetValue(control, childCollDefn.ParentMember);

				ender.SetMemberValue(ctrlEntity.FieldName, newCtrlValue);

				object newValue = ender.GetMemberValue(ctrlEntity.FieldName);
				adapter.SetValue(control, childCollDefn.ParentMember, newValue);
			}
			
			// Highlighting runs even when the field name matched no definition.
			HighlightErrors(appContext, ctrlEntity.EntityId);
		}

	
		/// <summary>
		/// Signal to highlight controls with errors. 
		/// When errors occurr the default behaviour is to hightlight the controls.
		/// </summary>
        public void HighlightErrors(object appContext, string entityId)
        {
			EntityEditor ender = (EntityEditor)_entityEditorTable[entityId];
			if (ender == null)
			{
				throw new ArgumentException("Unrecognised Entity ID (" + entityId + ")");
			}

			ValidationError[]	errors = ender.GetErrors(appContext);
			Hashtable ctrls = (Hashtable)_entityControlsTable[entityId];
			// An entity with no bound controls is treated as a critical error rather than skipped.
			if (ctrls == null || ctrls.Count == 0)
			{
				throw new RetinaCriticalException("Form does not have any bindable controls.");
			}

			// Every bound text box is reset to default colours and an empty tooltip first, so
			// errors fixed since the last call stop showing; only text boxes are highlighted.
			foreach(Control c in ctrls.Values)
			{
				if (c is System.Web.UI.WebControls.TextBox)
				{
					System.Web.UI.WebControls.TextBox txtCtrl = (System.Web.UI.WebControls.TextBox)c;
					txtCtrl.ForeColor = SystemColors.WindowText;
					txtCtrl.BackColor = SystemColors.Window;
					txtCtrl.ToolTip = string.Empty;
				}
			}

			foreach (ValidationError error in errors)
			{
				foreach (string fieldError in error.FieldsInError)
				{
					if (ctrls.Contains(fieldError))
					{
						Control c=(Control)ctrls[fieldError];
						if (c is System.Web.UI.WebControls.TextBox)
						{
							System.Web.UI.WebControls.TextBox txtCtrl = (System.Web.UI.WebControls.TextBox)c;
							txtCtrl.ForeColor = SystemColors.InfoText;
							txtCtrl.BackColor = SystemColors.Info;
							string toolTip;
							// Several errors on the same field are joined in the tooltip, one
							// message per line.
							if (txtCtrl.ToolTip!=string.Empty)
							{
								toolTip = txtCtrl.ToolTip + "\n" + error.Message;
							}
							else
							{
								toolTip = error.Message;
							}
							txtCtrl.ToolTip = toolTip;
						}
					}
				}
			}
		}


		/// <summary>
		/// Put all entities into edit mode
		/// </summary>
		public void BeginEdit()
		{
			foreach (EntityEditor ender in _entityEditorTable.Values)
			{
				ender.BeginEdit();
			}
		}


		/// <summary>
		/// Cancel edit on all entities.
		/// </summary>
		public void CancelEdit()
		{
			foreach (EntityEditor ender in _entityEditorTable.Values)
			{
				ender.CancelEdit();
			}
		}


		/// <summary>
		/// Returns whether any entities are dirty.
		/// </summary>
		public bool IsDirty()
		{
			// Stops at the first dirty editor.
			foreach (EntityEditor ender in _entityEditorTable.Values)
			{
				if (ender.IsDirty)
					return true;
			}

			return false;
		}


		/// <summary>
		/// Returns whether any entities are invalid.
		/// </summary>
		public bool HasErrors(object appContext)
		{
			foreach (EntityEditor ender in _entityEditorTable.Values)
			{
				// Stops at the first editor that reports any errors.
				if (ender.GetErrors(appContext).Length > 0)
					return true;
			}

			return false;
		}


		/// <summary>
		/// Get a the list of entities.
		/// </summary>
		/// <returns></returns>
		public Entity[] GetEntities()
		{
			Entity[] entities = new Entity[_entityEditorTable.Count];
			int i = 0;
			// The order follows Hashtable enumeration, not the order the entities were added in.
			foreach (EntityEditor ender in _entityEditorTable.Values)
			{
				entities[i] = ender.Entity;
				i++;
			}
			return entities;
		}


		/// <summary>
		/// Get the entity for the given entity ID
		/// </summary>
		/// <param name="entityId"></param>
		/// <returns></returns>
		public Entity GetEntity(string entityId)
		{
			// The ID must have been added, or ender is null here.
			EntityEditor ender = (EntityEditor)_entityEditorTable[entityId];
			return ender.Entity;
		}


		private bool IsEntityControl(Control control)
		{
			if (this.GetControlEntityTag(control) == null)
			{
				return false;
			}

			return true;
		}

		#region ISerializable Members

		/// <summary>
		/// Saves the IDs as one comma-joined string under "EntityEditorTableKeys", then each entity
		/// under its own ID, which is the layout the deserializing constructor reads back.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			string[] keys = new string[_entityEditorTable.Keys.Count];

			_entityEditorTable.Keys.CopyTo(keys, 0);

			info.AddValue("EntityEditorTableKeys", string.Join(",", keys));

			foreach (DictionaryEntry de in _entityEditorTable)
			{
				EntityEditor ender = (EntityEditor)de.Value;

				info.AddValue(de.Key.ToString(), ender.Entity);
			}
		}

		#endregion
	}
}
