// Stand-in for the Visual Studio Modeling SDK (see Store.cs): validation. The controller runs, on each
// element whose class has validation enabled, the [ValidationMethod] methods of the categories asked
// for, and keeps the messages they log.

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace Microsoft.VisualStudio.Modeling.Validation
{
	public enum ValidationState { Enabled, Disabled, Inherited }

	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public sealed class ValidationStateAttribute : Attribute
	{
		public ValidationStateAttribute(ValidationState state) { State = state; }
		public ValidationState State { get; private set; }
	}

	[Flags]
	public enum ValidationCategories
	{
		Open = 1,
		Save = 2,
		Menu = 4,
		Load = 8,
		Custom = 16
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ValidationMethodAttribute : Attribute
	{
		public ValidationMethodAttribute(ValidationCategories categories) { Categories = categories; }
		public ValidationCategories Categories { get; private set; }
	}

	public enum ViolationType { Error, Warning, Message }

	public sealed class ValidationMessage
	{
		internal ValidationMessage(ViolationType type, string description, string code, ModelElement[] elements)
		{
			Type = type;
			Description = description;
			Code = code;
			ReferencedModelElements = elements.ToList().AsReadOnly();
		}

		public ViolationType Type { get; private set; }
		public string Description { get; private set; }
		public string Code { get; private set; }
		public ReadOnlyCollection<ModelElement> ReferencedModelElements { get; private set; }

		public override string ToString()
		{
			return Type + " " + Code + ": " + Description;
		}
	}

	public class ValidationContext
	{
		private readonly List<ValidationMessage> messages = new List<ValidationMessage>();

		public ValidationContext(ValidationCategories categories)
		{
			Categories = categories;
		}

		public ValidationCategories Categories { get; private set; }
		public ReadOnlyCollection<ValidationMessage> CurrentViolations { get { return messages.AsReadOnly(); } }

		/// <summary>
		/// In this stub the context can log only errors, so every message carries
		/// ViolationType.Error; the SDK's ValidationContext also offers LogWarning and LogMessage.
		/// </summary>
		public void LogError(string description, string code, params ModelElement[] elements)
		{
			messages.Add(new ValidationMessage(ViolationType.Error, description, code, elements));
		}
	}

	public class ValidationController
	{
		private ValidationContext context = new ValidationContext(0);

		/// <summary>The messages of the last validation.</summary>
		public ReadOnlyCollection<ValidationMessage> ValidationMessages { get { return context.CurrentViolations; } }

		public ReadOnlyCollection<ValidationMessage> ErrorMessages
		{
			get { return context.CurrentViolations.Where(m => m.Type == ViolationType.Error).ToList().AsReadOnly(); }
		}

		/// <summary>Validates every element of the partition's store; true when no error was logged.</summary>
		public bool Validate(Partition partition, ValidationCategories categories)
		{
			return Validate(partition.ElementDirectory.AllElements, categories);
		}

		public bool Validate(IEnumerable<ModelElement> elements, ValidationCategories categories)
		{
			context = new ValidationContext(categories);
			foreach (ModelElement element in elements.Where(e => !e.IsDeleted))
			{
				ValidationStateAttribute state = (ValidationStateAttribute)Attribute.GetCustomAttribute(element.GetType(), typeof(ValidationStateAttribute), true);
				if (state == null || state.State != ValidationState.Enabled) continue;
				for (Type type = element.GetType(); type != null; type = type.BaseType)
				{
					foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						ValidationMethodAttribute on = (ValidationMethodAttribute)Attribute.GetCustomAttribute(method, typeof(ValidationMethodAttribute));
						if (on == null || (on.Categories & categories) == 0) continue;
						try
						{
							method.Invoke(element, new object[] { context });
						}
						catch (TargetInvocationException e)
						{
							throw e.InnerException;
						}
					}
				}
			}
			return ErrorMessages.Count == 0;
		}
	}
}
