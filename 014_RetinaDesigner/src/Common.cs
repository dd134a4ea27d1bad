namespace Retina.Designer
{
	/// <summary>
	/// Namespaces the code generated from a model imports.
	/// </summary>
	public static class Common
	{
		public const string SystemNamespace = "System";
		public const string GenericCollectionsNamespace = "System.Collections.Generic";
		public const string CollectionsNamespace = "System.Collections";
		public const string RetinaNamespace = "Retina";
		/// <summary>
		/// The validation attributes a property's Validator names.
		/// </summary>
		public const string ValidatorNamespace = "System.ComponentModel.DataAnnotations";
		/// <summary>
		/// INotifyPropertyChanged and INotifyPropertyChanging.
		/// </summary>
		public const string ComponentmodelNamespace = "System.ComponentModel";
	}
}
