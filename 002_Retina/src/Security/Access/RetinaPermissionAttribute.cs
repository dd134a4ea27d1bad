/*
 * Declarative attribute form of RetinaPermission: CreatePermission turns its Encrypt, Decrypt and
 * Execute switches into a permission object.
 */
namespace Retina.Security.Access
{
	using System;
	using System.Security;
	using System.Security.Policy;
	using System.Security.Permissions;

	/// <summary>
	/// AllowMultiple lets several of these attributes sit on one target, and Inherited = false
	/// keeps them off derived classes and overriding members.
	/// </summary>
	[Serializable()]
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = true, Inherited = false)]

	public sealed class RetinaPermissionAttribute: CodeAccessSecurityAttribute 
	{

		private bool _encrypt;
		private bool _decrypt;
		private bool _execute;

		public RetinaPermissionAttribute(SecurityAction action)
			: base(action)
		{
		}

		public bool Encrypt
		{
			get { return _encrypt; }
			set { _encrypt = value; }
		}

		public bool Decrypt
		{
			get { return _decrypt; }
			set { _decrypt = value; }
		}

		public bool Execute
		{
			get { return _execute; }
			set { _execute = value; }
		}

		public override IPermission CreatePermission()
		{
			// Unrestricted, or Encrypt and Decrypt both set, yields an unrestricted permission
			// whatever Execute says.
			if (this.Unrestricted)
				return new RetinaPermission(PermissionState.Unrestricted);
			if (_encrypt && _decrypt)
				return new RetinaPermission(PermissionState.Unrestricted);
			
			// Otherwise start from the enum's zero value and OR in each set switch. For example,
			// Decrypt and Execute give Decrypt | Execute, and no switches give an empty flag set.
			RetinaPermissionFlags flags = new RetinaPermissionFlags();

			if(_encrypt)
				flags |= RetinaPermissionFlags.Encrypt;
			if(_decrypt)
				flags |= RetinaPermissionFlags.Decrypt;
			if(_execute)
				flags |= RetinaPermissionFlags.Execute;

			return new RetinaPermission(flags);
		}
	}
}
