namespace Retina
{
	using System;
	using System.Collections;

	/// <summary>
	/// This class holds an entity being edited and provides the functionality 
	/// to store the values in child controls back to the object.
	/// </summary>
	internal sealed class EntityEditor
	{
		/// <summary>
		/// Placeholder 0 takes the entity's full type name and placeholder 1 the requested member
		/// name.
		/// </summary>
		private const string MESSAGE_UNKNOWN_FIELD = "{0} does not contain a member called {1}";

		// Data members
		private Entity _entity;
		private bool _isDirty;

		// Member table provides quick look-ups of Entity members
		// This contains the same keys as _memberValueTable
		private Hashtable	_memberTable;

		// Member type table
		private Hashtable	_memberDataTypeTable;

		// Member value table stores the updatable values
		private Hashtable	_memberValueTable;

		// Stores the original entity member before editing started
		private Hashtable	_originalMemberValueTable;

		// Logs data type validation errors
		private Hashtable	_dataTypeErrorTable;

		#region Constructors

		/// <summary>
		/// Every key, field, child entity and child collection member must have a unique name
		/// across all four groups, because Hashtable.Add throws on a duplicate key.
		/// </summary>
		internal EntityEditor(Entity entity)
		{
			// Store the object
			_entity = entity;

			// Create the hash buckets for the required hash tables
			_memberTable = new Hashtable();

			_memberDataTypeTable = new Hashtable();
			_memberValueTable = new Hashtable();

			// Extract metadata for the entity object
			EntityStorageDefn defn = EntityDefnCache.Get(entity.GetType());

			/////////////////////////////////////////////////////
			// Primary keys
			EntityMember member;
			object memberValue;

			foreach (FieldDefn fieldDefn in defn.KeyDefns)
			{
				member = fieldDefn.Member;
				memberValue = member.GetValue(_entity);

				// Add the member to the member hashtable
				_memberTable.Add(member.Name, member);
				_memberDataTypeTable.Add(member.Name, member.GetDataType());
				_memberValueTable.Add(member.Name, memberValue);
			}

			/////////////////////////////////////////////////////
			// Fields
			foreach (FieldDefn fieldDefn in defn.FieldDefns)
			{
				member = fieldDefn.Member;
				memberValue = member.GetValue(_entity);

				// Add the member to the member hashtable
				_memberTable.Add(member.Name, member);
				_memberDataTypeTable.Add(member.Name, member.GetDataType());
				_memberValueTable.Add(member.Name, memberValue);
			}

			/////////////////////////////////////////////////////
			// Child entities
			foreach (ChildEntityDefn childDefn in defn.ChildEntityDefns)
			{
				member = childDefn.ParentMember;
				memberValue = member.GetValue(_entity);
				
				// Add the member to the member hashtable
				_memberTable.Add(member.Name, member);
				// Child entity and child collection members store their plain member type, which
				// is not a BaseDataType, so SetMemberValue skips conversion and validation for
				// them.
				_memberDataTypeTable.Add(member.Name, member.MemberType);
				_memberValueTable.Add(member.Name, memberValue);
			}

			/////////////////////////////////////////////////////
			// Child collections
			foreach (ChildCollectionDefn collDefn in defn.ChildCollectionDefns)
			{
				member = collDefn.ParentMember;
				memberValue = member.GetValue(_entity);
				
				// Add the member to the member hashtable
				_memberTable.Add(member.Name, member);
				_memberDataTypeTable.Add(member.Name, member.MemberType);
				_memberValueTable.Add(member.Name, memberValue);
			}

			// This snapshot must be taken after the tables are filled, because BeginEdit only
			// walks the members already in _memberTable.
			BeginEdit();
		}

		#endregion

		#region Edit functions

		/// <summary>
		/// Makes the entity's current values the new baseline for CancelEdit and clears dirty
		/// state. Initial values that fail their data type are logged as errors straight away.
		/// </summary>
		public void BeginEdit()
		{
			_originalMemberValueTable = new Hashtable();
			_dataTypeErrorTable = new Hashtable();

			// Loop through the fields, storing their value and validating their intialised value
			object memberValue;
			BaseDataType dataType;
			ValidationError validationError;

			foreach (EntityMember member in _memberTable.Values)
			{
				memberValue = member.GetValue(_entity);
				_originalMemberValueTable.Add(member.Name, memberValue);

				dataType = _memberDataTypeTable[member.Name] as BaseDataType;
				if ((dataType != null) && (!dataType.IsValidValue(memberValue)))
				{
					// Stores the validation error
					validationError = new ValidationError(dataType.GetErrorMessage(memberValue), member.Name);
					_dataTypeErrorTable.Add(member.Name, validationError);
				}
			}

			_isDirty = false;
		}

		/// <summary>
		/// Writes the BeginEdit snapshot back to both the entity and the value table. Data type
		/// errors are recomputed from the restored values.
		/// </summary>
		public void CancelEdit()
		{
			// Reset all values to their original state
			object memberValue;

			foreach (EntityMember member in _memberTable.Values)
			{
				memberValue = _originalMemberValueTable[member.Name];
				member.SetValue(_entity, memberValue);
				_memberValueTable[member.Name] = memberValue;
				_dataTypeErrorTable.Remove(member.Name);

				BaseDataType dataType = _memberDataTypeTable[member.Name] as BaseDataType;
				if ((dataType != null) && (!dataType.IsValidValue(memberValue)))
					_dataTypeErrorTable.Add(member.Name, new ValidationError(dataType.GetErrorMessage(memberValue), member.Name));
			}

			_isDirty = false;
		}

		#endregion

		#region Member accessor functions

		/// <summary>
		/// Returns the editor's copy of the value, which can be invalid user input that was never
		/// written to the entity.
		/// </summary>
		public object GetMemberValue(string memberName)
		{
			if (_memberTable.Contains(memberName))
				return _memberValueTable[memberName];
			else
			{
				var message = String.Format(MESSAGE_UNKNOWN_FIELD, _entity.GetType().FullName, memberName);
				throw new ArgumentException(message, memberName);
			}
		}

		/// <summary>
		/// For typed members an invalid value is kept in the value table and logged as an error,
		/// while the entity keeps its last valid value. An unchanged value returns early, so it
		/// neither sets the dirty flag nor clears an error.
		/// </summary>
		public void SetMemberValue(string memberName, object memberValue)
		{
			// Check to see if we hold the field member
			if (!_memberTable.Contains(memberName))
			{
				var message = String.Format(MESSAGE_UNKNOWN_FIELD, _entity.GetType().FullName, memberName);
				throw new ArgumentException(message, memberName);
			}

			// Check for data type validation
			BaseDataType dataType = _memberDataTypeTable[memberName] as BaseDataType;
			if (dataType != null)
			{
				// If it's valid we'll format it correctly
				if (dataType.IsValidValue(memberValue))
					memberValue = dataType.ConvertValue(memberValue);

				// Check to see if the value has changed
				if (Object.Equals(memberValue, _memberValueTable[memberName]))
					return;

				// Store the value in the table
				_memberValueTable[memberName] = memberValue;

				// Mark the form as dirty
				_isDirty = true;

				// If it is valid, set the value on the entity and clear out any
				// error that might have existed from a previous attempt
				if (dataType.IsValidValue(memberValue))
				{
					EntityMember member = (EntityMember) _memberTable[memberName];
					object dataValue = dataType.ConvertValue(memberValue);
					member.SetValue(_entity, dataValue);

					_dataTypeErrorTable.Remove(memberName);
				}
				else
				{
					ValidationError error = new ValidationError(dataType.GetErrorMessage(memberValue), memberName);
					if (_dataTypeErrorTable.Contains(memberName))
						_dataTypeErrorTable[memberName] = error;
					else
						_dataTypeErrorTable.Add(memberName, error);
				}
			}
			else
			{
				// Untyped members have no equality check here and never set the dirty flag. They
				// are written only to the entity, so the value table keeps its value from
				// construction or CancelEdit.
				EntityStorageDefn entityDefn = EntityDefnCache.Get(_entity.GetType());

				// If this is a child entity, set the value on the parent entity and also
				// keep track of the child entity with the child entity hash table
				if (entityDefn.ChildEntityDefns.ContainsKey(memberName))
				{
					ChildEntityDefn childEntityDefn = entityDefn.ChildEntityDefns[memberName];
					childEntityDefn.ParentMember.SetValue(_entity, memberValue);
				}
				else if (entityDefn.ChildCollectionDefns.ContainsKey(memberName))
				{
					ChildCollectionDefn childCollDefn = entityDefn.ChildCollectionDefns[memberName];
					childCollDefn.ParentMember.SetValue(_entity, memberValue);
				}
			}
		}
		#endregion

		#region Properties
		public Entity Entity
		{
			get { return _entity; }
		}

		public bool IsDirty
		{
			get { return _isDirty; }
		}

		#endregion Properties
		#region Methods
		/// <summary>
		/// Data type errors come first, then errors from broken client constraints. A null
		/// constraint result is ignored.
		/// </summary>
		public ValidationError[] GetErrors(object appContext)
		{
			ArrayList errorList = new ArrayList();

			// Add the data type validation errors
			foreach (ValidationError error in _dataTypeErrorTable.Values)
				errorList.Add(error);

			// Step through all the constraints and add any errors that we find
			foreach (ClientConstraint constraint in _entity.GetClientConstraints())
			{
				IConstraintResult result = constraint.Invoke(appContext);
				if (result != null && result is BrokenConstraint)
				{
					ValidationError error = new ValidationError(result.StatusMessage, result.FieldsAffected);
					errorList.Add(error);
				}
			}

			// Return the list of errors
			return (ValidationError[]) errorList.ToArray(typeof(ValidationError));
		}
		#endregion Methods
	}
}
