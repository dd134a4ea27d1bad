namespace Retina.Designer.CodeGeneration
{
	using System.CodeDom;
	using System.Collections.Generic;

	/// <summary>
	/// What code generation shares between the classes of a model: the type declaration generated
	/// for each class.
	/// </summary>
	public static class CodeGenerationContext
	{
		private static readonly Dictionary<ModelClass, CodeTypeDeclaration> typeDeclarations = new Dictionary<ModelClass, CodeTypeDeclaration>();

		/// <summary>
		/// The type declaration of the class's entity, named after the class; made the first time it is asked for.
		/// </summary>
		public static CodeTypeDeclaration GetTypeDeclaration(ModelClass modelClass)
		{
			CodeTypeDeclaration declaration;
			if (!typeDeclarations.TryGetValue(modelClass, out declaration))
			{
				declaration = new CodeTypeDeclaration(modelClass.Name);
				typeDeclarations.Add(modelClass, declaration);
			}
			return declaration;
		}
	}
}
