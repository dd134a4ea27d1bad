/*
 * Represents the right to encrypt, decrypt or execute as a set of three flags. Intersect and Union
 * combine two permissions' flags bitwise, and IsSubsetOf asks that no flag lies outside the
 * target. ToXml and FromXml carry the flags through a Flags attribute holding the enum's names.
 */
namespace Retina.Security.Access
{
	using System;
	using System.Security;
	using System.Security.Permissions;

	[Flags]
	public enum RetinaPermissionFlags
	{
		Encrypt = 1,
		Decrypt = 2,
		Execute = 4
	}

	/// <summary>
	/// Code access permission to encrypt, decrypt or execute through Retina, as RetinaPermissionAttribute asks.
	/// </summary>
	[Serializable]
	public sealed class RetinaPermission : CodeAccessPermission, IUnrestrictedPermission
	{
		/// <summary>
		/// Value 7; any permission holding all three flags counts as unrestricted, however it was
		/// built.
		/// </summary>
		private const RetinaPermissionFlags AllFlags = RetinaPermissionFlags.Encrypt | RetinaPermissionFlags.Decrypt | RetinaPermissionFlags.Execute;
		private RetinaPermissionFlags _flags;

		public RetinaPermission(PermissionState state)
		{
			_flags = state == PermissionState.Unrestricted ? AllFlags : 0;
		}

		public RetinaPermission(RetinaPermissionFlags flags)
		{
			_flags = flags;
		}

		public bool IsUnrestricted()
		{
			return _flags == AllFlags;
		}

		public override IPermission Copy()
		{
			return new RetinaPermission(_flags);
		}

		public override IPermission Intersect(IPermission target)
		{
			return target == null ? null : new RetinaPermission(_flags & ((RetinaPermission)target)._flags);
		}

		public override IPermission Union(IPermission target)
		{
			return target == null ? Copy() : new RetinaPermission(_flags | ((RetinaPermission)target)._flags);
		}

		public override bool IsSubsetOf(IPermission target)
		{
			RetinaPermissionFlags targetFlags = target == null ? 0 : ((RetinaPermission)target)._flags;
			// Encrypt|Decrypt against Encrypt gives 3 & ~1 = 2, so it is not a subset; a null
			// target counts as empty.
			return (_flags & ~targetFlags) == 0;
		}

		public override SecurityElement ToXml()
		{
			SecurityElement element = new SecurityElement("IPermission");
			// Double quotes are swapped for apostrophes, as a SecurityElement attribute value
			// cannot hold them.
			element.AddAttribute("class", GetType().AssemblyQualifiedName.Replace('"', '\''));
			element.AddAttribute("version", "1");
			element.AddAttribute("Flags", _flags.ToString());
			return element;
		}

		public override void FromXml(SecurityElement element)
		{
			string flags = element.Attribute("Flags");
			// A missing attribute gives no flags; "Encrypt, Decrypt" parses back to both.
			_flags = flags == null ? 0 : (RetinaPermissionFlags)Enum.Parse(typeof(RetinaPermissionFlags), flags);
		}
	}
}
