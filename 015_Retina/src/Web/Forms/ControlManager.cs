namespace Retina.Web.Forms
{
	using System;
	using System.Collections;
	using System.Drawing;
	using System.Runtime.Serialization;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	/// <summary>
	/// The ControlManager class is responsible for managing the data display controls
	/// and synchronising their values with their entities.
	/// </summary>
	[Serializable]
	public sealed class ControlManager : ISerializable
	{
		// Hash table holds set of entity controls by entity id
		private Hashtable _entityControlsTable;

		// Editor table holding entities being added by the client pages
		private Hashtable _entityEditorTable;

		// Needed to access the viewstate
		[NonSerialized]
		private StateBag _viewState;

		#region Constructor

		/// <summary>
		/// Editors are rebuilt with fresh baselines, so dirty state and undo history are not kept
		/// across serialization. Control tables are left empty until AddEntityControls runs again.
		/// </summary>
		private ControlManager(SerializationInfo info, StreamingContext context)
		{
			_entityControlsTable = new Hashtable();
			_entityEditorTable = new Hashtable();

			// Extract the storage keys
			string keyValues = info.GetString("EntityEditorTableKeys");
			if (keyValues != null && keyValues.Length > 0)
			{
				// Entity ids must not contain commas, because the key list is joined with commas.
				string[] keys = keyValues.Split(',');
				foreach (string key in keys)
				{
					Entity value = (Entity) info.GetValue(key, typeof(object));
					EntityEditor editorValue = new EntityEditor(value);
					_entityEditorTable.Add(key, editorValue);
				}
			}
		}

		/// <summary>
		/// SetViewState must be called before any method that reads control tags, because
		/// _viewState starts out null.
		/// </summary>
		public ControlManager()
		{
			// Create the hashtables
			_entityControlsTable = new Hashtable();
			_entityEditorTable = new Hashtable();
		}

		#endregion

		#region Initialisation

		/// <summary>
		/// This is used by clients to add entities to the control managers so that entity
		/// controls can be databound with an entity.
		/// </summary>
		/// <param name="entityId">The entity id.</param>
		/// <param name="entity">The entity.</param>
		public void AddEntity(string entityId, Entity entity)
		{
			// Throws on a duplicate entity id.
			_entityEditorTable.Add(entityId, new EntityEditor(entity));
		}

		/// <summary>
		/// This is only called by Page-derived objects and 
		/// should not be called by clients.  It should remain internal.
		/// </summary>
		/// <param name="viewState"></param>
		internal void SetViewState(StateBag viewState)
		{
			_viewState = viewState;
		}

		/// <summary>
		/// This is inefficient but the pages do the functional work of
		/// building a set of entity controls to keep this as flexible as possible.
		/// </summary>
		/// <param name="control"></param>
		public void AddEntityControls(Control control)
		{
			// If this control has any controls and is not itself an entity control keep looking
			if (control.HasControls() && !IsEntityControl(control))
			{
				foreach (Control childControl in control.Controls)
				{
					AddEntityControls(childControl);
				}
			}
			else
			{
				// Look for entity controls
				if (IsEntityControl(control))
				{
					ControlEntityTag entityControlTag = GetControlEntityTag(control);

					// Add this control
					Hashtable entityControlTable;
					if (_entityControlsTable.Contains(entityControlTag.EntityId))
					{
						entityControlTable = (Hashtable) _entityControlsTable[entityControlTag.EntityId];
					}
					else
					{
						entityControlTable = new Hashtable();
						_entityControlsTable.Add(entityControlTag.EntityId, entityControlTable);
					}
					entityControlTable.Add(entityControlTag.FieldName, control);
				}
			}
		}

		/// <summary>
		/// Tags are looked up in view state by control ID, so two bound controls with the same ID
		/// share one tag.
		/// </summary>
		internal ControlEntityTag GetControlEntityTag(Control control)
		{
			if (control.ID != null)
				return _viewState[control.ID] as ControlEntityTag;
			else
				return null;
		}


		#endregion

		#region Control Manager Functions

		/// <summary>
		/// Sets the displayed values for the stored controls
		/// </summary>
		public void PopulateControls()
		{
			// Loop through the control entities
			foreach (DictionaryEntry controlEntry in _entityControlsTable)
			{
				string entityId = (string) controlEntry.Key;
				Hashtable entityControlTable = (Hashtable) controlEntry.Value;

				// Look up the entity editor
				EntityEditor entityEditor = (EntityEditor) _entityEditorTable[entityId];
				EntityStorageDefn entityDefn = EntityDefnCache.Get(entityEditor.Entity.GetType());

				foreach (DictionaryEntry entityControlEntry in entityControlTable)
				{
					Control control = (Control) entityControlEntry.Value;
					IControlAdapter controlAdapter = ControlAdapterCache.Get(control);

					string fieldName = (string) entityControlEntry.Key;
					object entityValue = entityEditor.GetMemberValue(fieldName);

					if (entityDefn.KeyDefns.ContainsKey(fieldName) || entityDefn.FieldDefns.ContainsKey(fieldName))
					{
						FieldDefn fieldDefn = entityEditor.Entity.GetField(fieldName);
						controlAdapter.SetValue(control, fieldDefn.Member, entityValue);
					}
					else if (entityDefn.ChildEntityDefns.ContainsKey(fieldName))
					{
						ChildEntityDefn childDefn = entityDefn.ChildEntityDefns[fieldName];
						controlAdapter.SetValue(control, childDefn.ParentMember, entityValue);
					}
					else if (entityDefn.ChildCollectionDefns.ContainsKey(fieldName))
					{
						ChildCollectionDefn collDefn = entityDefn.ChildCollectionDefns[fieldName];
						controlAdapter.SetValue(control, collDefn.ParentMember, entityValue);
					}
				}
			}
		}

		/// <summary>
		/// Reads the control into the editor, writes the converted value back to the control, then
		/// highlights errors again.
		/// </summary>
		public void SetEntityValue(object appContext, Control control)
		{
			if (!IsEntityControl(control))
				return;

			ControlEntityTag entityControlTag = GetControlEntityTag(control);
			EntityEditor entityEditor = (EntityEditor) _entityEditorTable[entityControlTag.EntityId];

			if (entityEditor == null)
				throw new ArgumentException("Unrecognised Entity ID (" + entityControlTag.EntityId + ")");

			// Now get the Adapter for the control type
			IControlAdapter controlAdapter = ControlAdapterCache.Get(control);
			EntityStorageDefn defn = EntityDefnCache.Get(entityEditor.Entity.GetType());

			if (defn.KeyDefns.ContainsKey(entityControlTag.FieldName) || defn.FieldDefns.ContainsKey(entityControlTag.FieldName))
			{
				// Get the field member and the member value
				FieldDefn fieldDefn = entityEditor.Entity.GetField(entityControlTag.FieldName);
				object memberValue = controlAdapter.GetValue(control, fieldDefn.Member);

				// Set the member value on the Entity
				entityEditor.SetMemberValue(entityControlTag.FieldName, memberValue);

				// Read back the member value (as it may be formatted by the data type)
				object formattedMemberValue = entityEditor.GetMemberValue(entityControlTag.FieldName);

				// Let the control adapt the value if required (e.g. formatted for display)
				controlAdapter.SetValue(control, fieldDefn.Member, formattedMemberValue);
			}
			else if (defn.ChildEntityDefns.ContainsKey(entityControlTag.FieldName))
			{
				ChildEntityDefn childDefn = defn.ChildEntityDefns[entityControlTag.FieldName];

				// Get the member value from the control
				object memberValue = controlAdapter.GetValue(control, childDefn.ParentMember);

				// Set the member value and let the editor do any conversions
				entityEditor.SetMemberValue(entityControlTag.FieldName, memberValue);

				// Read back the member value and give the control a chance to format
				object formattedMemberValue = entityEditor.GetMemberValue(entityControlTag.FieldName);

				// Let the control adapt the value if required (e.g. formatted for display)
				controlAdapter.SetValue(control, childDefn.ParentMember, formattedMemberValue);
			}
			else if (defn.ChildCollectionDefns.ContainsKey(entityControlTag.FieldName))
			{
				ChildCollectionDefn collDefn = defn.ChildCollectionDefns[entityControlTag.FieldName];

				// Get the member value from the control
				object memberValue = controlAdapter.GetValue(control, collDefn.ParentMember);

				// Set the member value and let the editor do any conversions
				entityEditor.SetMemberValue(entityControlTag.FieldName, memberValue);

				// Read back the member value and give the control a chance to format
				object formattedMemberValue = entityEditor.GetMemberValue(entityControlTag.FieldName);

				// Let the control adapt the value if required (e.g. formatted for display)
				controlAdapter.SetValue(control, collDefn.ParentMember, formattedMemberValue);
			}

			// Now highlight all the rules that need highlighting
			HighlightErrors(appContext, entityControlTag.EntityId);
		}

		/// <summary>
		/// This highlights the errors when control values are changed
		/// </summary>
		/// <param name="appContext"></param>
		/// <param name="entityId"></param>
		public void HighlightErrors(object appContext, string entityId)
		{
			// Get the editor for the passed Entity
			EntityEditor entityEditor = (EntityEditor) _entityEditorTable[entityId];

			// Throws when the entity has no bound controls, so AddEntityControls must run first.
			if (entityEditor == null)
				throw new ArgumentException("Unrecognised Entity ID (" + entityId + ")");

			// Get the collection of constraint issues
			ValidationError[] errors = entityEditor.GetErrors(appContext);

			// Get the entity control collection
			Hashtable entityControls = (Hashtable) _entityControlsTable[entityId];

			// Check that the form has bindable controls
			if (entityControls == null || entityControls.Count == 0)
				throw new RetinaCriticalException("Form does not have any bindable controls.");

			// Clear up all the controls we know about
			foreach (Control control in entityControls.Values)
			{
				if (control is TextBox)
				{
					TextBox textBox = (TextBox) control;
					textBox.ForeColor = SystemColors.WindowText;
					textBox.BackColor = SystemColors.Window;
					textBox.ToolTip = String.Empty;
				}
			}

			foreach (ValidationError error in errors)
			{
				foreach (string fieldName in error.FieldsInError)
				{
					if (entityControls.Contains(fieldName))
					{
						// Get the control and make it appear as an error
						Control control = (Control) entityControls[fieldName];
						if (control is TextBox)
						{
							TextBox textBox = (TextBox) control;
							textBox.ForeColor = SystemColors.InfoText;
							textBox.BackColor = SystemColors.Info;

							// If there are multiple errors assigned to a control
							// they are separated with a newline
							string newToolTip;
							// Several errors on one field show as lines of a single tooltip, for
							// example "A\nB".
							if (textBox.ToolTip != String.Empty)
								newToolTip = textBox.ToolTip + "\n" + error.Message;
							else
								newToolTip = error.Message;

							textBox.ToolTip = newToolTip;
						}
					}
				}
			}
		}

		#endregion

		#region Edit behaviour

		public void BeginEdit()
		{
			foreach (EntityEditor editor in _entityEditorTable.Values)
			{
				editor.BeginEdit();
			}
		}

		public void CancelEdit()
		{
			foreach (EntityEditor editor in _entityEditorTable.Values)
			{
				editor.CancelEdit();
			}
		}

		public bool IsDirty()
		{
			foreach (EntityEditor editor in _entityEditorTable.Values)
			{
				if (editor.IsDirty)
					return true;
			}

			return false;
		}

		#endregion

		#region Validation

		public bool HasErrors(object appContext)
		{
			foreach (EntityEditor editor in _entityEditorTable.Values)
			{
				if (editor.GetErrors(appContext).Length > 0)
					return true;
			}

			return false;
		}

		#endregion

		#region Accessors

		public Entity[] GetEntities()
		{
			Entity[] entities = new Entity[_entityEditorTable.Count];

			int index = 0;
			foreach (EntityEditor editor in _entityEditorTable.Values)
			{
				entities[index] = editor.Entity;
				index++;
			}

			return entities;
		}

		/// <summary>
		/// Throws NullReferenceException for an unknown entity id, unlike the ArgumentException in
		/// HighlightErrors.
		/// </summary>
		public Entity GetEntity(string entityId)
		{
			EntityEditor editor = (EntityEditor) _entityEditorTable[entityId];
			return editor.Entity;
		}

		#endregion

		#region Private members

		private bool IsEntityControl(Control control)
		{
			if (GetControlEntityTag(control) != null)
				return true;
			else
				return false;
		}

		#endregion

		#region ISerializable Members

		/// <summary>
		/// Only the entities themselves are stored, each under its entity id, and not the editors'
		/// state. Any id equal to "EntityEditorTableKeys" would clash with the key list.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// Save the keys into an array and store in the serialization information
			string[] entityEditorTableKeys = new string[_entityEditorTable.Keys.Count];
			_entityEditorTable.Keys.CopyTo(entityEditorTableKeys, 0);
			info.AddValue("EntityEditorTableKeys", String.Join(",", entityEditorTableKeys));

			// Now store the objects in the entity editor table
			foreach (DictionaryEntry entry in _entityEditorTable)
			{
				EntityEditor value = (EntityEditor) entry.Value;
				info.AddValue(entry.Key.ToString(), value.Entity);
			}
		}

		#endregion

	}
}
