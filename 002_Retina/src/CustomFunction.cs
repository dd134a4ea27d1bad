using System;

namespace Retina
{
	/// <summary>
    /// Defines a criteria using a custom function
	/// </summary>
	/// <remarks>
    /// This class is useful when queries need to leverage features of a specific database. 
    /// For example the use of the MATCH function against fulltext indexes. The focus of 
    /// this type is to be fast and require minimal maintenance.
	/// </remarks>
	/// <example>
    /// <code lang="C#">
    /// [C#]
    /// ClassCriteria c = new ClassCriteria(typeof(User), Criteria.Where("Email", new CustomFunction("MATCH ({0}) AGAINST ('{1}')", BaseDataType.String, new EntityProperty("Email"), "@MyServer.Domain").ToString()));
    /// </code>
    /// </example>
	public sealed class CustomFunction : Argument
	{
        private string template;
        private Argument[] args;
        /// <summary>
        /// Creates an instance of CustomFunction
        /// </summary>
        /// <param name="functionTemplate">Template to generate the function call</param>
        /// <param name="dataType">Datatype of the return value</param>
        /// <param name="args">Argument array of the template parameters</param>
        public CustomFunction(string functionTemplate, BaseDataType dataType, params Argument[] args) : base(ArgumentType.Function)
        {
            // The template text goes into the SQL as given, so database-specific calls such as
            // MATCH ... AGAINST can be used.
            this.template = functionTemplate;
            this.args = args;
			this.Name = "CustomFunction";
			this.DataType = dataType;
        }

        #region Xpression Members
		/// <summary>
        /// Returns a copy of the function
		/// </summary>
		public override Argument Clone()
		{
			// The argument array itself is shared with the copy, not cloned.
			return new CustomFunction(template, DataType, args);
		}
		/// <summary>
		/// Builds and returns the function string
		/// </summary>
        /// <returns>Function call string</returns>
		public override string ToString()
		{			
			// Arguments fill the {0}, {1}... slots through string.Format, so a template with more
			// slots than arguments throws FormatException, and braces meant literally must be
			// doubled.
			return string.Format(template, args);
		}
		#endregion        
    }
}
