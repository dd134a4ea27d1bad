using System;


namespace Retina
{
	/// <summary>
	/// Extends DataTypeAttribute adding properties dealing with simple null values.
	/// </summary>
	public abstract class NullableDataTypeAttribute : DataTypeAttribute
	{
		/// <summary>
		/// Type specific default null value.
		/// </summary>
		public readonly object NullValue;

		/// <summary>
		/// Creates new instance of NullableDataTypeAttribute using type name and null value.
		/// </summary>
		/// <param name="nullvalue"></param>
		/// <param name="fullName"></param>
		public NullableDataTypeAttribute(object nullvalue, string fullName) : base(fullName)
		{
			// NullValue is readonly, so each nullable data type fixes its null value when the
			// attribute is constructed.
			NullValue = nullvalue;
		}

        /// <summary>
        /// Creates new instance of NullableDataTypeAttribute using type name and null value with constructor arguments.
        /// </summary>
        /// <param name="nullvalue"></param>
        /// <param name="fullName"></param>
        /// <param name="constructorArgs"></param>
        public NullableDataTypeAttribute(object nullvalue, string fullName, object[] constructorArgs)
            : base(fullName, constructorArgs)
        {
            // The arguments go to the base constructor, so a null array passed here makes
            // ConstructorArgs null.
            NullValue = nullvalue;
        }
	}
}
