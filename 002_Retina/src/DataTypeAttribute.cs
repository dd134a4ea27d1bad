using System;

namespace Retina
{
	/// <summary>
	/// Abstract class for data types.
	/// Specifies behavior and attributes of data types accepted by Retina.
	/// </summary>
	public abstract class DataTypeAttribute : Attribute
	{
		/// <summary>
		/// Type name of this type in provider.
		/// </summary>
		public readonly string FullName;
		object[] constructorArgs;

		/// <summary>
		/// Creates new instance of DataTypeAttribute using just type name.
		/// </summary>
		/// <param name="fullName"></param>
		public DataTypeAttribute(string fullName)
		{
			FullName = fullName;
            // The default is an empty array, not null, so callers can read ConstructorArgs without
            // checking for null.
            this.constructorArgs = new object[] { };
		}
        /// <summary>
        /// Creates new instance of DataTypeAttribute using type name with constructor arguments.
        /// </summary>
        /// <param name="fullName"></param>
        /// <param name="constructorArgs"></param>
        public DataTypeAttribute(string fullName, object[] constructorArgs)
            : this(fullName)
        {
            // A null passed here replaces the empty default, so ConstructorArgs can return null
            // only through this constructor or the protected setter.
            this.constructorArgs = constructorArgs;
        }
		/// <summary>
		/// Constuctor args to be passed when instantiating a value of this type.
		/// </summary>
		public virtual object[] ConstructorArgs
		{
            get { return constructorArgs; }
			// Derived types may replace the arguments after construction, for example once their
			// own constructor has computed them.
			protected set { constructorArgs = value; }
		}
	}
}
