using System;
using System.Collections;
using System.Data;

namespace Retina
{
	/// <summary>
	/// One comparison of a criteria: a field (or aggregate or custom function) on the left, an operator and a
	/// value on the right. It renders through the data store's GetComparisonSql, which names its parameters
	/// after the column and the parameter index; Between takes a two-element list, In and NotIn a collection
	/// that is written into the SQL, or a single value bound as a parameter.
	/// </summary>
	public class Expression : Criteria
	{
		private readonly Argument _left;
		private readonly CriteriaOperator _operator;
		private readonly Argument _right;
		private bool _isJoin;

		public Expression(Argument left, CriteriaOperator op) : this(left, op, null)
		{
		}

		public Expression(Argument left, CriteriaOperator op, Argument right)
			: base(left.Field != null ? left.Field.EntityType : null)
		{
			_left = left;
			_operator = op;
			_right = right;
			IsEmpty = false;
		}

		public Argument Left
		{
			get { return _left; }
		}

		public CriteriaOperator Operator
		{
			get { return _operator; }
		}

		public Argument Right
		{
			get { return _right; }
		}

		private object Value
		{
			get { return _right == null ? null : _right.Value; }
		}

		/// <summary>
		/// The field compared: the argument's own, or the one its name gives on the entity type.
		/// </summary>
		private FieldDefn Field
		{
			get
			{
				if (_left.Field == null && _left is FieldArgument)
				{
					_left.Field = Entity.GetField(EntityType, ((FieldArgument)_left).FieldName);
				}
				return _left.Field;
			}
		}

		public override string GetCriteriaString(IDataStore dataStore, ref int parameterIndex)
		{
			int index = parameterIndex++;
			switch (_left.Type)
			{
				case ArgumentType.AggregateFunction:
					return dataStore.GetAggregateFunctionSql(((AggregateFunction)_left).AggregateFunctionType, Field, Value, _operator, index);
				case ArgumentType.Function:
					return dataStore.GetComparisonSql(_left.ToString(), _left.Name, _left.DataType, Value, _operator, index);
			}
			return dataStore.GetComparisonSql(Field, Value, _operator, index);
		}

		public override string GetJoinString(IDataStore dataStore, ArrayList joinList)
		{
			if (!_isJoin || ParentType == null || joinList.Contains(EntityType.Name))
			{
				return string.Empty;
			}
			joinList.Add(EntityType.Name);
			return dataStore.GetJoinString(EntityType, ParentType);
		}

		public override void AddParameters(IDataStore dataStore, IDbCommand command, ref int parameterIndex)
		{
			foreach (string name in GetParameterNames(dataStore, parameterIndex++))
			{
				dataStore.AddCommandParameter(command, name);
			}
		}

		public override void FillParameters(IDataStore dataStore, IDbCommand command, ref int parameterIndex)
		{
			string[] names = GetParameterNames(dataStore, parameterIndex++);
			IList values = names.Length > 1 ? (IList)Value : new object[] { Value };
			FieldDefn field = _left.Type != ArgumentType.Function ? Field
				: new FieldDefn(null, _left.Name, _left.DataType, true, false, false, false, null, IdentityGenerationLocation.Entity, _left.Name, _left.Name, EntityType, EntityType, false);
			for (int i = 0; i < names.Length; i++)
			{
				dataStore.GetPersister().SetParameterDataType((IDbDataParameter)command.Parameters[names[i]], field, values[i] ?? DBNull.Value);
			}
		}

		/// <summary>
		/// The parameters GetComparisonSql writes for the operator: none, one, or the two of a Between.
		/// </summary>
		private string[] GetParameterNames(IDataStore dataStore, int index)
		{
			switch (_operator)
			{
				case CriteriaOperator.IsNull:
				case CriteriaOperator.NotIsNull:
					return new string[0];
				case CriteriaOperator.In:
				case CriteriaOperator.NotIn:
					if (Value is ICollection)
					{
						return new string[0];
					}
					break;
			}
			string columnName = _left.Type == ArgumentType.Function ? _left.Name : Field.ColumnName;
			string name = dataStore.GetParameterText(columnName, index);
			if (_operator == CriteriaOperator.Between || _operator == CriteriaOperator.NotBetween)
			{
				return new string[] { name + "BetweenFrom", name + "BetweenTo" };
			}
			return new string[] { name };
		}

		public override Criteria Clone()
		{
			Expression clone = new Expression(_left, _operator, _right);
			clone.EntityType = EntityType;
			return clone;
		}

		public override bool IsJoin
		{
			get { return _isJoin; }
			internal set { _isJoin = value; }
		}
	}
}
