using System;

namespace Retina
{
	/// <summary>
	/// Generates the value of a key whose FieldStorage says IdGeneratorLocation = Retina; one instance is made
	/// per field definition, so subclasses need a parameterless constructor.
	/// </summary>
	public abstract class IdGenerator
	{
		public abstract object GenerateId(ITxnContext txnContext, Entity entity, FieldDefn fieldDefn, object appContext);
	}

	/// <summary>
	/// The default IdGeneratorType: generates nothing and leaves the key as the entity set it.
	/// </summary>
	public sealed class IdGeneratorNull : IdGenerator
	{
		public override object GenerateId(ITxnContext txnContext, Entity entity, FieldDefn fieldDefn, object appContext)
		{
			return fieldDefn.Member.GetValue(entity);
		}
	}
}
