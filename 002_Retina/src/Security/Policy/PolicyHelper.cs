namespace Retina.Security.Policy
{
	using System;
	using System.Collections;
	using System.Security;
	using System.Security.Policy;
	using System.Security.Permissions;

	/// <summary>
	/// This class conveniently wraps the classes, PolicyStatement, applicationPolicy, PermissionSet and Codegroup
	/// This class provides a series of method for the users to change the default CLR policy levels
	/// </summary>
	public static class PolicyHelper
	{
		private static StrongNameMembershipCondition[] defaultFullTrustAssemblies;

		/// <summary>
		/// Check the zone the assemply or file points to
		/// </summary>
		/// <param name="path">absolute path where the assembly or file locates</param>
		/// <returns>
		/// the zone
		/// </returns>
		public static Zone CheckZone(string path)
		{
    		// A null path, or one that fails to parse or map, gives a null zone; the exception is
    		// written to the console, not rethrown.
    		Zone zone = null;

			if (path == null)
				return zone;

			try
			{
				// System.Uri needs an absolute path or URI, so a relative path throws here and
				// ends in a null zone. The value passed on is the original string, unescaped and
				// with its scheme and host.
				path = (new System.Uri(path)).OriginalString;
				zone = Zone.CreateFromUrl(path);
			}
			catch(Exception ex)
			{
				Console.WriteLine("Check {0} zone hit exception:{1}",path, ex.ToString());
			}
			return zone;
		}

		/// <summary>
		/// Gets all assemblies with default full trust from default policy
		/// </summary>
		public static StrongNameMembershipCondition[] DefaultFullTrustAssemblies
		{
			get
			{
				// Returns a new array so callers cannot replace entries in the stored one; the
				// conditions themselves are shared.
				StrongNameMembershipCondition[] conditions = new StrongNameMembershipCondition[defaultFullTrustAssemblies.Length];
				for (int i = 0; i < conditions.Length; i++)
					conditions[i] = defaultFullTrustAssemblies[i];

				return conditions;
			}
		}

		/// <summary>
		/// Gets retina policy which has no permission set to all code 
		/// </summary>
		public static PolicyLevel NoPermissionSetPolicy
		{
			get
			{
				// A fresh level on each get. Its root group matches all code and grants an empty
				// set, and a grant is the intersection across levels, so applying this level
				// grants nothing.
				PolicyLevel _policyLevel = PolicyLevel.CreateAppDomainLevel();

				PermissionSet _permission = new PermissionSet(PermissionState.None);
				PolicyStatement _statement = new PolicyStatement(_permission);
				CodeGroup _code_group = new UnionCodeGroup(new AllMembershipCondition(), _statement);

				_policyLevel.RootCodeGroup = _code_group;
				return _policyLevel;
			}
		}

		/// <summary>
		/// Gets retina policy with default CLR policy
		/// </summary>
		public static PolicyLevel DefaultPolicy
		{
			get
			{
				return PolicyLevel.CreateAppDomainLevel();
			}
		}

		/// <summary>
		/// Pass a permissionset, get a policy whose combined equals this permissionset for all code
		/// </summary>
		/// <param name="ps">the permissionset</param>
		/// <returns>
		/// the policy
		/// </returns>
		public static PolicyLevel getPolicy(PermissionSet ps)
		{
			// Same shape as NoPermissionSetPolicy but grants ps to all code; a new level each
			// call.
			PolicyStatement _statement = new PolicyStatement(ps);
			PolicyLevel policyLevel = PolicyLevel.CreateAppDomainLevel();
			CodeGroup _code_group = new UnionCodeGroup(new AllMembershipCondition(), _statement);
			policyLevel.RootCodeGroup = _code_group;
			return policyLevel;
		}

		/// <summary>
		/// Pass a permissionset name, look for it in all named permissionsets
		/// </summary>
		/// <param name="name">the name of permissionset</param>
		/// <returns>
		/// the permissionset if found, null otherwise
		/// </returns>
		public static PermissionSet Look4PermissionSets(string name)
		{
			if(name == null)
				return null;

			// The name format is "level\set", e.g. "User\Internet"; without a backslash the
			// machine level is searched. Matching ignores case, and segments after the second are
			// ignored.
			string policy = "machine";
			string permissionName = null;

			string[] names = name.Split('\\');
			if (names.Length > 1)
			{
				policy = names[0].ToLower();
				permissionName = names[1].ToLower();
			}
			else if (names.Length == 1)
			{
				permissionName = names[0].ToLower();
			}
			else
				return null;

			IEnumerator _levels = SecurityManager.PolicyHierarchy();
			while (_levels.MoveNext())
			{
				PolicyLevel level = (PolicyLevel)_levels.Current;
				if (level.Label.ToLower().Equals(policy))
				{
					IEnumerator _permissions = level.NamedPermissionSets.GetEnumerator();
					while (_permissions.MoveNext())
					{
						NamedPermissionSet _permission = (NamedPermissionSet)_permissions.Current;
						if (_permission.Name.ToLower().Equals(permissionName))
						{
							return _permission;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Gets the hard coded default CLR permissionset PermissionState.None with Execution permission
		/// </summary>
		public static PermissionSet DefaultPermissionSet
		{
			get 
			{
				// An empty set plus Execution only: code may run but holds no other permission.
				PermissionSet ps = new PermissionSet(PermissionState.None);
				ps.AddPermission(new SecurityPermission(SecurityPermissionFlag.Execution));
				return ps;
			}
		}

		/// <summary>
		/// Changes codegroup's policystatment
		/// </summary>
		/// <param name="name">codegroup's name</param>
		/// <param name="group">the codegroup</param>
		/// <param name="statement">policystatement to be attached</param>
		/// <returns>true if changed successful false otherwise</returns>
		public static bool ChangeCodeGroupPolicy(string name, CodeGroup group, PolicyStatement statement)
		{
			// Depth-first; the first group whose lowercased, trimmed name equals name has its
			// statement changed in place. Name is not lowercased here, so it must be passed
			// lowercased and trimmed or nothing matches.
			if (name == null)
				return false;

			if (group != null)
			{
				string groupName = group.Name;
				if (groupName != null)
					groupName = groupName.ToLower().Trim();

				if (groupName != null && groupName.Equals(name))
				{
					group.PolicyStatement = statement;
					return true;
				}
				else
				{
					IList children = group.Children;

					if (children != null && children.Count > 0)
					{
						for (int i = 0; i < children.Count; i++)
						{
							if (ChangeCodeGroupPolicy(name, ((CodeGroup)children[i]), statement))
							{
								group.Children = children;
								return true;
							}
						}
						return false;
					}
					else
						return false;
				}
			}
			else
				return false;
		}

		/// <summary>
		/// Change in policylevel
		/// </summary>
		/// <param name="level">policylevel</param>
		/// <param name="name">name of the codegroup to be changed</param>
		/// <param name="newCodeGroup">codegroup to be added</param>
		/// <returns>true if the codegroup was replaced, false otherwise</returns>
		public static bool ChangeCodeGroup(PolicyLevel level, string name, CodeGroup newCodeGroup)
		{

			// Only the root, its children and grandchildren are searched. A root match replaces
			// the whole root group.
			bool changed = false;
			if (Retina.Utility.RetinaUtility.CaseInsensitiveEquals(level.RootCodeGroup.Name, name))
			{
				level.RootCodeGroup = newCodeGroup;
				return true;
			}

			// The tree is rebuilt under a new root and set on the level only if a match was found,
			// so a failed search leaves the level unchanged. Children with children become
			// UnionCodeGroup copies with their condition, statement, name and description. Leaves
			// are copied with Copy. Every match is replaced by the same newCodeGroup instance.
			CodeGroup newRoot = new UnionCodeGroup(level.RootCodeGroup.MembershipCondition, level.RootCodeGroup.PolicyStatement);
			CopyCodeCodeStringField(level.RootCodeGroup, newRoot);

			IList children = level.RootCodeGroup.Children;
			IList grandChildren = null;
			
			for (int i = 0; i < children.Count; i++)
			{
				CodeGroup child = (CodeGroup)children[i];
				if (Retina.Utility.RetinaUtility.CaseInsensitiveEquals(child.Name, name))
				{
					newRoot.AddChild(newCodeGroup);
					changed = true;
				}
				else
				{
					grandChildren = child.Children;
					CodeGroup childCopy = null;
					if (child != null)
					{
						childCopy = new UnionCodeGroup(child.MembershipCondition, child.PolicyStatement);
						CopyCodeCodeStringField(child, childCopy);
						for (int j = 0; j < grandChildren.Count; j++)
						{
							CodeGroup grandChild = (CodeGroup)grandChildren[j];
							if (Retina.Utility.RetinaUtility.CaseInsensitiveEquals(grandChild.Name, name))
							{
								childCopy.AddChild(newCodeGroup);
								changed = true;
							}
							else
							{
								childCopy.AddChild(grandChild.Copy());
							}
						}
						if (grandChildren.Count > 0)
							newRoot.AddChild(childCopy);
						else
							newRoot.AddChild(child.Copy());
					}
				}
			}

			if (changed)
			{
				level.RootCodeGroup = newRoot;
			}
			return changed;
		}

		/// <summary>
		/// Change codegroup in policylevel
		/// </summary>
		/// <param name="policyName">name of the policylevel </param>
		/// <param name="name">name of the codegroup to be changed </param>
		/// <param name="newCodeGroup">codegroup to be added </param>
		/// <returns>true if the codegroup was replaced, false otherwise</returns>
		public static bool ChangeCodeGroup(string policyName, string name, CodeGroup newCodeGroup)
		{
			bool changed = false;

			if (name == null || policyName == null)
				return false;

			// Returns the result for the level whose label matches ignoring case; false if no
			// label matches.
			IEnumerator _levels = SecurityManager.PolicyHierarchy();
			PolicyLevel level = null;
			while (_levels.MoveNext())
			{
				level = (PolicyLevel)_levels.Current;
				if (Retina.Utility.RetinaUtility.CaseInsensitiveEquals(level.Label, policyName))
				{
					changed = ChangeCodeGroup(level, name, newCodeGroup);
				}
			}
			return changed;
		}

		/// <summary>
		/// Get all child codegroups for a policylevel
		/// </summary>
		/// <param name="level">the policylevel</param>
		/// <returns> an array containing all child codegroups </returns>
		public static CodeGroup[] GetChildCodeGroup(PolicyLevel level)
		{
			return GetKids(level.RootCodeGroup);
		}

		/// <summary>
		/// Get all child codegroups with certain name for a policylevel
		/// </summary>
		/// <param name="level">the policylevel</param>
		/// <param name="name">codegroup's name</param>
		/// <returns> an array containing all child codegroups </returns>
		public static CodeGroup[] GetChildCodeGroup(PolicyLevel level, string name)
		{
			// Returns the leaf descendants of the first group named name, searching only the root,
			// children and grandchildren. Null if nothing matches or the group has no children.
			if (Retina.Utility.RetinaUtility.CaseInsensitiveEquals(level.RootCodeGroup.Name, name))
			{
				return GetKids(level.RootCodeGroup);
			}
			
			IList children = level.RootCodeGroup.Children;
			IList grandChildren = null;
			for (int i = 0; i < children.Count; i++)
			{
				CodeGroup child = (CodeGroup)children[i];
				if (Retina.Utility.RetinaUtility.CaseInsensitiveEquals(child.Name, name))
				{
					return GetKids(child);
				}
				grandChildren = child.Children;
				for (int j = 0; j < grandChildren.Count; j++)
				{
					CodeGroup grandChild = (CodeGroup)grandChildren[j];
					if (Retina.Utility.RetinaUtility.CaseInsensitiveEquals(grandChild.Name, name))
					{
						return GetKids(grandChild);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Get all child codegroups with certain name for a policylevel
		/// </summary>
		/// <param name="policy">name of the policylevel</param>
		/// <param name="name">codegroup's name</param>
		/// <returns> an array containing all child codegroups </returns>
		public static CodeGroup[] GetChildCodeGroup(PolicyLevelType policy, string name)
		{
			// The enum member's name is used as the level label, e.g. Machine.
			return GetChildCodeGroup(policy.ToString(), name);
		}

		/// <summary>
		/// Get all child codegroups with certain name for a policylevel
		/// </summary>
		/// <param name="policyName">name of the policylevel</param>
		/// <param name="name">codegroup's name</param>
		/// <returns> an array containing all child codegroups </returns>
		public static CodeGroup[] GetChildCodeGroup(string policyName, string name)
		{
			if (name == null || policyName == null)
				return null;

			IEnumerator _levels = SecurityManager.PolicyHierarchy();
			PolicyLevel level = null;
			while (_levels.MoveNext())
			{
				level = (PolicyLevel)_levels.Current;
				if (Retina.Utility.RetinaUtility.CaseInsensitiveEquals(level.Label, policyName))
				{
					return GetChildCodeGroup(level, name);
				}
			}
			return null;
		}

		/// <summary>
		/// Get certain child codegroup for a policylevel
		/// </summary>
		/// <param name="level">the policylevel</param>
		/// <param name="name">codegroup's name</param>
		/// <returns> the codegroup if presents , null otherwise </returns>
		public static CodeGroup GetCodeGroup(PolicyLevel level, string name)
		{
			// Returns a copy, so changes made by the caller do not reach the live policy. The
			// search covers only the root, children and grandchildren.
			if (Retina.Utility.RetinaUtility.CaseInsensitiveEquals(level.RootCodeGroup.Name, name))
			{
				return level.RootCodeGroup.Copy();
			}
			
			IList children = level.RootCodeGroup.Children;
			IList grandChildren = null;
			for (int i = 0; i < children.Count; i++)
			{
				CodeGroup child = (CodeGroup)children[i];
				if (Retina.Utility.RetinaUtility.CaseInsensitiveEquals(child.Name, name))
				{
					return child.Copy();
				}
				grandChildren = child.Children;
				for (int j = 0; j < grandChildren.Count; j++)
				{
					CodeGroup grandChild = (CodeGroup)grandChildren[j];
					if (Retina.Utility.RetinaUtility.CaseInsensitiveEquals(grandChild.Name, name))
					{
						return grandChild.Copy();
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Get certain child codegroup for a policylevel
		/// </summary>
		/// <param name="policyName">name of the policylevel</param>
		/// <param name="name">codegroup's name</param>
		/// <returns> the codegroup if presents , null otherwise </returns>
		public static CodeGroup GetCodeGroup(string policyName, string name)
		{
			if (name == null || policyName == null)
				return null;

			IEnumerator _levels = SecurityManager.PolicyHierarchy();
			PolicyLevel level = null;
			while (_levels.MoveNext())
			{
				level = (PolicyLevel)_levels.Current;
				if (Retina.Utility.RetinaUtility.CaseInsensitiveEquals(level.Label, policyName))
				{
					return GetCodeGroup(level, name);
				}
			}
			return null;
		}

		/// <summary>
		/// Get the my computer zone codegroup in machine policylevel
		/// </summary>
		/// <returns>
		/// the my computer zone codegroup
		/// </returns>
		public static CodeGroup GetMicrosoftCodeGroup()
		{
			IEnumerator _levels = SecurityManager.PolicyHierarchy();
			PolicyLevel level = null;
			while (_levels.MoveNext())
			{
				level = (PolicyLevel)_levels.Current;
				// Only direct children of the machine root are checked, by name ignoring case; the
				// result is a copy.
				if (level.Label.ToLower().Equals(@"machine"))
				{
					IList children = level.RootCodeGroup.Children;
					for (int i = 0; i < children.Count; i++)
					{
						CodeGroup child = (CodeGroup)children[i];
						if (child.Name.ToLower().Equals("My_Computer_Zone".ToLower()))
						{
							return child.Copy();
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Copies only name and description; the membership condition and statement go to the new
		/// group's constructor.
		/// </summary>
		internal static void CopyCodeCodeStringField(CodeGroup src, CodeGroup dest)
		{
			dest.Description = src.Description;
			dest.Name = src.Name;
		}

		/// <summary>
		/// Flattens to leaf groups only. A group with children is replaced by its own leaves, e.g.
		/// root &gt; A &gt; (B, C) plus root &gt; D gives B, C, D. Leaves are copies. Returns null
		/// for a null group or one with no children.
		/// </summary>
		internal static CodeGroup[] GetKids(CodeGroup g)
		{
			if (g == null)
				return null;
					
			if (g.Children == null)
				return null;

			if (g.Children.Count > 0)
			{
				ArrayList kids = new ArrayList();
				for (int i = 0; i < g.Children.Count; i++)
				{
					CodeGroup child = (CodeGroup)g.Children[i];
					if (child.Children != null && child.Children.Count > 0)
					{
						kids.AddRange(GetKids(child));
					}
					else
					{
						kids.Add(((CodeGroup)g.Children[i]).Copy());
					}

				}
				CodeGroup[] codegroups = new CodeGroup[kids.Count];
				kids.CopyTo(codegroups);
				return codegroups;
			}
			else
				return null;
		}

	}
}
