namespace Retina.Windows.Forms {
    using System;
    using System.Collections;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    ///		Manages <see cref="Entity"/> objects and controls from an associated form.
    /// </summary>
    /// <remarks>
    ///		The class is designed to simplify the interaction of controls from a win form with
    ///		<see cref="Entity"/> objects. Specifically, it handles the movement of values between
    ///		controls and their associated <see cref="Entity"/> field.  It also handles errors by
    ///		registering <see cref="Entity"/> with the class that are later compared and highlighted
    ///		when required.  Use the <see cref="SetEntityValue"/> on the OnValidated event of the
    ///		control to assist with the movement of values from an individual control to the <see
    ///		cref="Entity"/>.  To assist with the LostFocus event for the <see cref="TreeView"/> we
    ///		have included a <see cref="EntityForm.SetEntityValue"/> that set the value and highlights
    ///		the errors for the specific control.
    ///	</remarks>
    public sealed class ControlManager {
        /// <summary>
        /// Entity id to a Hashtable mapping field name to its bound control.
        /// </summary>
        private Hashtable _entityControlsTable;
        /// <summary>
        /// Entity id to the EntityEditor holding that entity's edit state and errors.
        /// </summary>
        private Hashtable _entityEditorTable;
        /// <summary>
        /// Control name to its ToolTip. Control names must be unique across all bound entities, or
        /// Add throws.
        /// </summary>
        private Hashtable _toolTipTable;

        public ControlManager() {
            _entityControlsTable = new Hashtable();
            _entityEditorTable = new Hashtable();
            _toolTipTable = new Hashtable();
        }

        /// <summary>
        /// Adding the same entity id twice throws from Hashtable.Add.
        /// </summary>
        public void AddEntity(string entityId, Entity entity) {
            _entityEditorTable.Add(entityId, new EntityEditor(entity));
        }

        /// <summary>
        /// A tagged control is bound itself, even if it has children; an untagged container is
        /// searched for tagged children. Binding the same field name twice for one entity, or calling this twice,
        /// throws on the duplicate key.
        /// </summary>
        public void AddEntityControls(Control control) {
            if (control.HasChildren && !IsEntityControl(control)) {
                foreach (Control c in control.Controls) {
                    AddEntityControls(c);
                }
            }
            else {
                if (IsEntityControl(control)) {
                    ControlEntityTag tag = (ControlEntityTag)control.Tag;
                    Hashtable controlTable;
                    if (_entityControlsTable.Contains(tag.EntityId)) {
                        controlTable = (Hashtable)_entityControlsTable[tag.EntityId];
                    }
                    else {
                        controlTable = new Hashtable();
                        _entityControlsTable.Add(tag.EntityId, controlTable);
                    }
                    controlTable.Add(tag.FieldName, control);
                    _toolTipTable.Add(control.Name, new ToolTip());
                }
            }
        }

        /// <summary>
        /// Copies every entity member into its bound control. A tagged name that is not a key,
        /// field, child entity or child collection is skipped.
        /// </summary>
        public void PopulateControls() {
            foreach (DictionaryEntry entityControls in _entityControlsTable) {
                string entityId = (string)entityControls.Key;
                Hashtable controlTable = (Hashtable)entityControls.Value;
                EntityEditor _entityEditor = (EntityEditor)_entityEditorTable[entityId];
                EntityStorageDefn defn = EntityDefnCache.Get(_entityEditor.Entity.GetType());
                foreach (DictionaryEntry controlTableRow in controlTable) {
                    Control control = (Control)controlTableRow.Value;
                    IControlAdapter controlAdapter = ControlAdapterCache.Get(control);
                    string name = (string)controlTableRow.Key;
                    object dataValue = _entityEditor.GetMemberValue(name);
                    // Keys and plain fields use FieldDefn.Member. Child entities and collections
                    // use their ParentMember.
                    if (defn.KeyDefns.ContainsKey(name) ||
                        defn.FieldDefns.ContainsKey(name)) {
                        FieldDefn field = _entityEditor.Entity.GetField(name);
                        controlAdapter.SetValue(control, field.Member, dataValue);
                    }
                    else if (defn.ChildEntityDefns.ContainsKey(name)) {
                        ChildEntityDefn child = defn.ChildEntityDefns[name];
                        controlAdapter.SetValue(control, child.ParentMember, dataValue);
                    }
                    else if (defn.ChildCollectionDefns.ContainsKey(name)) {
                        ChildCollectionDefn collection = defn.ChildCollectionDefns[name];
                        controlAdapter.SetValue(control, collection.ParentMember, dataValue);
                    }
                }
            }
        }

        public void SetEntityValue(object appContext, Control control) {
            if (!IsEntityControl(control))
                return;
            ControlEntityTag meta = (ControlEntityTag)control.Tag;
            EntityEditor _entityEditor = (EntityEditor)_entityEditorTable[meta.EntityId];
            if (_entityEditor == null) {
                throw new ArgumentException(
                    "Unrecognised Entity ID ("
                    + meta.EntityId
                    + ")");
            }
            IControlAdapter controlAdapter = ControlAdapterCache.Get(control);
            EntityStorageDefn defn = EntityDefnCache.Get(_entityEditor.Entity.GetType());
            if (defn.KeyDefns.ContainsKey(meta.FieldName) ||
                defn.FieldDefns.ContainsKey(meta.FieldName)) {
                FieldDefn field = _entityEditor.Entity.GetField(meta.FieldName);
                object controlValue = controlAdapter.GetValue(control, field.Member);
                _entityEditor.SetMemberValue(meta.FieldName, controlValue);
                //
                // We need to do this if setting the value of the control
                // causes it to be cleared for some reason
                object entityValue = _entityEditor.GetMemberValue(meta.FieldName);
                // The control ends up showing the value the entity actually holds, not necessarily
                // what was entered.
                controlAdapter.SetValue(control, field.Member, entityValue);
            }
            else if (defn.ChildEntityDefns.ContainsKey(meta.FieldName)) {
                ChildEntityDefn child = defn.ChildEntityDefns[meta.FieldName];
                object controlValue = controlAdapter.GetValue(control, child.ParentMember);
                _entityEditor.SetMemberValue(meta.FieldName, controlValue);
                //
                // We need to do this if setting the value of the control
                // causes it to be cleared for some reason
                object entityValue = _entityEditor.GetMemberValue(meta.FieldName);
                controlAdapter.SetValue(control, child.ParentMember, entityValue);
            }
            else if (defn.ChildCollectionDefns.ContainsKey(meta.FieldName)) {
                ChildCollectionDefn collection = defn.ChildCollectionDefns[meta.FieldName];
                object controlValue = controlAdapter.GetValue(control, collection.ParentMember);
                _entityEditor.SetMemberValue(meta.FieldName, controlValue);
                //
                // We need to do this if setting the value of the control
                // causes it to be cleared for some reason
                object entityValue = _entityEditor.GetMemberValue(meta.FieldName);
                controlAdapter.SetValue(control, collection.ParentMember, entityValue);
            }
            // Errors are recomputed for the whole entity after each field change, because one
            // change can raise or clear errors on other fields.
            HighlightErrors(appContext, meta.EntityId);
        }

        public void HighlightErrors(object appContext, string entityId) {
            EntityEditor _entityEditor = (EntityEditor)_entityEditorTable[entityId];
            if (_entityEditor == null) {
                throw new ArgumentException(
                    "Unrecognised Entity ID ("
                    + entityId
                    + ")");
            }
            ValidationError[] errors = _entityEditor.GetErrors(appContext);
            Hashtable controlTable = (Hashtable)_entityControlsTable[entityId];
            // An entity with no bound controls is treated as a setup error rather than ignored.
            if (controlTable == null || controlTable.Count == 0) {
                throw new RetinaCriticalException(
                    "Form does not have any bindable controls.");
            }
            // Reset all controls to default
            foreach (Control control in controlTable.Values) {
                control.ForeColor = SystemColors.WindowText;
                control.BackColor = SystemColors.Window;
                ToolTip toolTip = (ToolTip)_toolTipTable[control.Name];
                toolTip.RemoveAll();
            }
            // Highlight fields in error
            foreach (ValidationError error in errors) {
                foreach (string fieldInError in error.FieldsInError) {
                    if (controlTable.Contains(fieldInError)) {
                        Control control = (Control)controlTable[fieldInError];
                        control.ForeColor = SystemColors.InfoText;
                        control.BackColor = SystemColors.Info;
                        ToolTip toolTip = (ToolTip)_toolTipTable[control.Name];
                        string toolTipText;
                        if (toolTip.GetToolTip(control) != string.Empty) {
                            toolTipText = toolTip.GetToolTip(control) + "\n" + error.Message;
                        }
                        else {
                            toolTipText = error.Message;
                        }
                        toolTip.SetToolTip(control, toolTipText);
                    }
                }
            }
        }

        public void BeginEdit() {
            foreach (EntityEditor editor in _entityEditorTable.Values) {
                editor.BeginEdit();
            }
        }

        public void CancelEdit() {
            foreach (EntityEditor editor in _entityEditorTable.Values) {
                editor.CancelEdit();
            }
        }

        /// <summary>
        /// True as soon as any entity has unsaved edits.
        /// </summary>
        public bool IsDirty() {
            foreach (EntityEditor editor in _entityEditorTable.Values) {
                if (editor.IsDirty)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Stops at the first entity reporting any validation error.
        /// </summary>
        public bool HasErrors(object appContext) {
            foreach (EntityEditor editor in _entityEditorTable.Values) {
                if (editor.GetErrors(appContext).Length > 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The order follows Hashtable enumeration, not the order in which entities were added.
        /// </summary>
        public Entity[] GetEntities() {
            Entity[] entities = new Entity[_entityEditorTable.Count];
            int i = 0;
            foreach (EntityEditor editor in _entityEditorTable.Values) {
                entities[i] = editor.Entity;
                i++;
            }
            return entities;
        }

        public Entity GetEntity(string entityId) {
            EntityEditor editor = (EntityEditor)_entityEditorTable[entityId];
            return editor.Entity;
        }

        /// <summary>
        /// A control takes part only when its Tag holds a ControlEntityTag. Any other Tag is
        /// ignored.
        /// </summary>
        private bool IsEntityControl(Control control) {
            return control.Tag is ControlEntityTag;
        }
    }
}
