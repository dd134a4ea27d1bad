/*
 * Represents one operand of a query or expression: a literal value, an Expression, or a FieldDefn
 * column, with Type recording which one is held. The object constructor sorts its input by runtime
 * type, while the typed constructors set only their matching member. FieldArgument and
 * AggregateFunction name a column by string, ArgumentCollection copies a list through each
 * element's virtual Clone, and the enumerator classes walk an IList by index.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;


namespace Retina {
    public class Argument : ICloneable {
        private FieldDefn field;
        private BaseDataType dataType;
        private object value;
        private Expression exp;
        private string name;
        /// <summary>
        /// Defaults to Value, so every typed constructor that only stores value leaves the argument
        /// as a literal.
        /// </summary>
        private ArgumentType type = ArgumentType.Value;
        protected Argument(ArgumentType type) {
            this.type = type;
        }

        /// <summary>
        /// Dispatch is by runtime type, so an Expression or FieldDefn passed as object still gets
        /// the right Type; anything else, null included, becomes a Value.
        /// </summary>
        public Argument(object value) {
            if (value is Expression) {
                exp = (Expression)value;
                type = ArgumentType.Expression;
            } else if (value is FieldDefn) {
                field = (FieldDefn)value;
                type = ArgumentType.Field;
                // Only this path copies Name and DataType, so which constructor runs for a
                // FieldDefn depends on its static type at the call site.
                name = field.ColumnName;
                dataType = field.DataType;
            } else {
                this.value = value;
            }
        }

        public Argument(DateTime value) {
            this.value = value;
        }

        public Argument(Int32 value) {
            this.value = value;
        }

        public Argument(decimal value) {
            this.value = value;
        }

        public Argument(Int64 value) {
            this.value = value;
        }

        public Argument(Int16 value) {
            this.value = value;
        }

        public Argument(bool value) {
            this.value = value;
        }

        public Argument(Byte value) {
            this.value = value;
        }

        public Argument(float value) {
            this.value = value;
        }

        public Argument(double value) {
            this.value = value;
        }

        public Argument(Guid value) {
            this.value = value;
        }

        public Argument(string value) {
            this.value = value;
        }

        public Argument(Expression value) {
            this.exp = value;
            this.type = ArgumentType.Expression;
        }

        /// <summary>
        /// Name and DataType stay null here, unlike when the same FieldDefn goes through the object
        /// constructor.
        /// </summary>
        public Argument(FieldDefn field) {
            this.field = field;
            this.type = ArgumentType.Field;
        }
        
        public Expression Expression {
            get { return exp; }
            protected set { exp = value; }
        }

        public FieldDefn Field {
            get { return field; }
            internal set { field = value; }
        }
        
        public ArgumentType Type {
            get { return type; }
            protected set { type = value; }
        }

        public string Name {
            get { return name; }
            protected set { name = value; }
        }

        public BaseDataType DataType {
            get { return dataType; }
            protected set { dataType = value; }
        }

        public object Value {
            get { return value; }
            protected set { this.value = value; }
        }
        #region ICloneable Members

        /// <summary>
        /// Function and unknown types give null, and so does ArgumentType.AggregateFunction here;
        /// AggregateFunction overrides Clone. Clone builds a plain Argument, so FieldArgument loses
        /// its subclass data, and a cloned Field argument has no Name or DataType.
        /// </summary>
        public virtual Argument Clone() {
            // Each copy holds the same field, value or expression reference, not a copy of it. For
            // Value, value is typed object, so the object constructor runs and sorts it again by
            // runtime type.
            switch(type) {
                case ArgumentType.Field:
                    return new Argument(field);
                case ArgumentType.Value:
                    return new Argument(value);
                case ArgumentType.Expression:
                    return new Argument(exp);
                case ArgumentType.Function:
                    return null;
            }
            return null;
        }

        /// <summary>
        /// Forwards to the virtual Clone, so AggregateFunction's override also runs when cloning
        /// through ICloneable.
        /// </summary>
        object ICloneable.Clone() {
            return this.Clone();
        }
        #endregion

        public override string ToString() {
            // Function and any unlisted type print value; an Argument built from null has Type
            // Value and throws here.
            switch(type) {
                case ArgumentType.Field:
                    // Throws if Field is null; FieldArgument falls back to its FieldName instead.
                    return field.ColumnName;
                case ArgumentType.Value:
                    return value.ToString();
                case ArgumentType.Expression:
                    return exp.ToString();
                case ArgumentType.Function:
                    return value.ToString();
            }
            return value.ToString();
        }
    }

    public class FieldArgument : Argument {

        protected FieldArgument(string fieldName, ArgumentType type)
            : base(type) {
            FieldName = fieldName;
        }
        /// <summary>
        /// Field stays null unless set through its internal setter, so ToString prints FieldName.
        /// </summary>
        public FieldArgument(string fieldName)
            : base(ArgumentType.Field) {
            FieldName = fieldName;
        }

        public FieldArgument(Type entityType, string fieldName)
            : base(ArgumentType.Field) {
            FieldName = fieldName;
            // Resolves the column definition from the entity type by name; Name and DataType are
            // left unset.
            Field = Entity.GetField(entityType, fieldName);
        }

        public string FieldName {set;get; }

        public override string ToString() {
            if (Field == null && Type == ArgumentType.Field) {
                return FieldName;
            }
            return base.ToString();
        }
    }

    /// <summary>
    /// Its Type is AggregateFunction, which the base Clone does not handle, so it overrides Clone.
    /// </summary>
    public sealed class AggregateFunction : FieldArgument {
        public AggregateFunction(string fieldName, AggregateFunctionType type)
            : base(fieldName, ArgumentType.AggregateFunction) {
                this.AggregateFunctionType = type;
        }

        public AggregateFunctionType AggregateFunctionType {set;get; }

        public override Argument Clone() {
            // FieldName and the aggregate kind go through the constructor; Field is copied
            // afterwards, sharing the same FieldDefn reference.
            AggregateFunction copy = new AggregateFunction(FieldName, AggregateFunctionType);
            copy.Field = Field;
            return copy;
        }
    }

    internal class ArgumentCollection : List<Argument>, ICloneable {

        public ArgumentCollection() {
            
        }

        #region ICloneable Members

        /// <summary>
        /// The copy has the same length; an element whose Clone returns null, such as a Function
        /// argument, stays in as a null entry.
        /// </summary>
        public ArgumentCollection Clone() {
            ArgumentCollection argList = new ArgumentCollection();
            for(int i = 0; i < this.Count; i++) {
                argList.Add(this[i].Clone());
            }

            return argList;
        }

        object ICloneable.Clone() {
            return this.Clone();
        }

        #endregion
    }







    internal abstract class EnumeratorBase : System.Collections.IEnumerator {
        private int _index;
        private System.Collections.IList _list;

        internal EnumeratorBase(System.Collections.IList list) {
            _list = list;
            Reset();
        }

        public void Reset() {
            // Starts before the first element, so MoveNext must run once before Current is read.
            _index = -1;
        }

        public object Current {
            get { return _list[_index]; }
        }

        public bool MoveNext() {
            // Count is read on every call, so the walk follows additions or removals made to the
            // list while iterating.
            return (++_index < _list.Count);
        }
    }

    internal class ArgumentEnumerator : EnumeratorBase {
        public ArgumentEnumerator(System.Collections.IList list)
            : base(list) {
        }
        /// <summary>
        /// Hides the base Current with a typed one; the as cast gives null for a non-Argument item.
        /// </summary>
        public new Argument Current {
            get { return base.Current as Argument; }
        }
    }
}
