namespace Retina.Designer
{
	using System.Diagnostics;
	using System.ComponentModel;
	using Microsoft.VisualStudio.Modeling;
	using Microsoft.VisualStudio.Modeling.Diagrams;

	/// <summary>
	/// RetinaDesignerSerializationBehavior serialization behavior.
	/// </summary>
	public sealed class RetinaDesignerSerializationBehavior : RetinaDesignerSerializationBehaviorBase
	{
		#region Constructor, domain model handling

		// The single shared instance, created on first access
		private static RetinaDesignerSerializationBehavior instance = null;

		/// <summary>
		/// Singleton accessor.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public static RetinaDesignerSerializationBehavior Instance
		{
			// With the constructor private, this getter is the only way for outside code to obtain
			// the behavior.
			get
			{
				// Built on the first read and kept in the static field, so later reads of Instance
				// return this same object.
				if (instance == null) instance = new RetinaDesignerSerializationBehavior();
				return instance;
			}
		}

		/// <summary>
		/// Private singleton constructor; use the Instance property instead.
		/// </summary>
		private RetinaDesignerSerializationBehavior()
			: base()
		{
		}

		#endregion
	}
}
