namespace Retina.Designer.CodeGeneration
{
	using System;
	using System.CodeDom;

	/// <summary>
	/// Builds the arguments of the Retina attributes the generated entities carry.
	/// </summary>
	public static class AttributeHelper
	{
		/// <summary>
		/// A positional typeof(typeName) argument.
		/// </summary>
		public static CodeAttributeArgument GetPrimitiveTypeAttributeArgument(string typeName)
		{
			return new CodeAttributeArgument(new CodeTypeOfExpression(typeName));
		}

		/// <summary>
		/// name = value, for a string, number or boolean value.
		/// </summary>
		public static CodeAttributeArgument GetNamedAttributeArgument(string name, object value)
		{
			return new CodeAttributeArgument(name, new CodePrimitiveExpression(value));
		}

		/// <summary>
		/// name = enumTypeName.Value.
		/// </summary>
		public static CodeAttributeArgument GetNamedEnumAttributeArgument(string name, string enumTypeName, Enum value)
		{
			return new CodeAttributeArgument(name, new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(enumTypeName), value.ToString()));
		}

		/// <summary>
		/// name = typeof(typeName).
		/// </summary>
		public static CodeAttributeArgument GetNamedTypeAttributeArgument(string name, string typeName)
		{
			return new CodeAttributeArgument(name, new CodeTypeOfExpression(typeName));
		}
	}
}
