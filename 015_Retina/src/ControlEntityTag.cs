/*
 * Pairs an entity id with a field name; ControlManager looks this tag up in view state by control
 * ID to bind that control to one entity member.
 */
namespace Retina
{
	using System;
	using System.Runtime.Serialization;

	[Serializable]
	public class ControlEntityTag: System.Runtime.Serialization.ISerializable
	{
		public readonly string EntityId;
		public readonly string FieldName;

		/// <summary>
		/// Reads back the two values that GetObjectData stores, using the same keys.
		/// </summary>
		private ControlEntityTag(SerializationInfo info, StreamingContext context)
		{
			this.EntityId = info.GetString("EntityId");
			this.FieldName = info.GetString("FieldName");
		}

		public ControlEntityTag(string entityId, string fieldName)
		{
			this.EntityId = entityId;
			this.FieldName = fieldName;
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("EntityId", this.EntityId);
			info.AddValue("FieldName", this.FieldName);
		}
	}
}
