using System;

namespace Retina
{
	/// <summary>
	/// A broken or held constraint: its message, the fields it concerns and, for server constraints, the method that found it.
	/// </summary>
	[Serializable]
	public sealed class ValidationError
	{
		private readonly string _message;
		private readonly string[] _fieldsInError;
		private readonly string _constraintMethodName;

		public ValidationError(string message, string fieldName)
			: this(message, fieldName == null ? new string[0] : new string[] { fieldName }, null)
		{
		}

		public ValidationError(string message, string[] fieldsInError)
			: this(message, fieldsInError, null)
		{
		}

		public ValidationError(string message, string[] fieldsInError, string constraintMethodName)
		{
			_message = message;
			_fieldsInError = fieldsInError ?? new string[0];
			_constraintMethodName = constraintMethodName;
		}

		public string Message
		{
			get { return _message; }
		}

		public string[] FieldsInError
		{
			get { return _fieldsInError; }
		}

		public string ConstraintMethodName
		{
			get { return _constraintMethodName; }
		}
	}
}
