// Stand-in for the Visual Studio Modeling SDK (see Store.cs): rules and the changes they are told of.
// A rule fires for a change to an element of (or derived from) a type it is declared on, in the order
// of its priority (lowest first), once the outermost transaction commits and only while it is enabled.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.VisualStudio.Modeling
{
	public enum TimeToFire { Inline, LocalCommit, TopLevelCommit }

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class RuleOnAttribute : Attribute
	{
		public RuleOnAttribute(Type typeRuleOn) { TypeRuleOn = typeRuleOn; }
		public Type TypeRuleOn { get; private set; }
		public TimeToFire FireTime { get; set; }
		public int Priority { get; set; }
		public bool InitiallyDisabled { get; set; }
	}

	public abstract class Rule
	{
	}

	public abstract class AddRule : Rule
	{
		public virtual void ElementAdded(ElementAddedEventArgs e) { }
	}

	public abstract class DeleteRule : Rule
	{
		public virtual void ElementDeleted(ElementDeletedEventArgs e) { }
	}

	public abstract class ChangeRule : Rule
	{
		public virtual void ElementPropertyChanged(ElementPropertyChangedEventArgs e) { }
	}

	public abstract class RolePlayerChangeRule : Rule
	{
		public virtual void RolePlayerChanged(RolePlayerChangedEventArgs e) { }
	}

	public abstract class RolePlayerPositionChangeRule : Rule
	{
		public virtual void RolePlayerPositionChanged(RolePlayerOrderChangedEventArgs e) { }
	}

	public abstract class ElementEventArgs : EventArgs
	{
		protected ElementEventArgs(ModelElement element) { ModelElement = element; }
		public ModelElement ModelElement { get; private set; }
	}

	public sealed class ElementAddedEventArgs : ElementEventArgs
	{
		public ElementAddedEventArgs(ModelElement element) : base(element) { }
	}

	public sealed class ElementDeletedEventArgs : ElementEventArgs
	{
		public ElementDeletedEventArgs(ModelElement element) : base(element) { }
	}

	public sealed class ElementPropertyChangedEventArgs : ElementEventArgs
	{
		public ElementPropertyChangedEventArgs(ModelElement element, DomainPropertyInfo domainProperty, object oldValue, object newValue)
			: base(element)
		{
			DomainProperty = domainProperty;
			OldValue = oldValue;
			NewValue = newValue;
		}

		public DomainPropertyInfo DomainProperty { get; private set; }
		public object OldValue { get; private set; }
		public object NewValue { get; private set; }
	}

	public sealed class RolePlayerChangedEventArgs : EventArgs
	{
		public RolePlayerChangedEventArgs(ElementLink link, DomainRoleInfo domainRole, ModelElement oldRolePlayer, ModelElement newRolePlayer)
		{
			ElementLink = link;
			DomainRole = domainRole;
			OldRolePlayer = oldRolePlayer;
			NewRolePlayer = newRolePlayer;
		}

		public ElementLink ElementLink { get; private set; }
		public DomainRoleInfo DomainRole { get; private set; }
		public DomainRelationshipInfo DomainRelationship { get { return DomainRole.DomainRelationship; } }
		public ModelElement OldRolePlayer { get; private set; }
		public ModelElement NewRolePlayer { get; private set; }
	}

	/// <summary>A change in the order of a role's links (the store never reorders links, so this is never raised).</summary>
	public sealed class RolePlayerOrderChangedEventArgs : EventArgs
	{
		public RolePlayerOrderChangedEventArgs(DomainRoleInfo counterpartDomainRole, ModelElement counterpartRolePlayer)
		{
			CounterpartDomainRole = counterpartDomainRole;
			CounterpartRolePlayer = counterpartRolePlayer;
		}

		public DomainRoleInfo CounterpartDomainRole { get; private set; }
		public DomainRelationshipInfo DomainRelationship { get { return CounterpartDomainRole.DomainRelationship; } }
		public ModelElement CounterpartRolePlayer { get; private set; }
	}

	public sealed class RuleManager
	{
		private sealed class Registration
		{
			public Rule Rule;
			public RuleOnAttribute On;
		}

		/// <summary>In priority order (lowest first), kept so as rules are registered.</summary>
		private List<Registration> registrations = new List<Registration>();
		private readonly HashSet<Type> enabled = new HashSet<Type>();

		internal void Add(Type ruleType)
		{
			Rule rule = (Rule)Activator.CreateInstance(ruleType, true);
			foreach (RuleOnAttribute on in ruleType.GetCustomAttributes(typeof(RuleOnAttribute), false))
			{
				registrations.Add(new Registration { Rule = rule, On = on });
				if (!on.InitiallyDisabled) enabled.Add(ruleType);
			}
			registrations = registrations.OrderBy(r => r.On.Priority).ToList();
		}

		/// <summary>
		/// Only enabling is offered in this stub, and it enables every registration of the rule
		/// type. The SDK's RuleManager also has DisableRule, which switches a rule type back off.
		/// </summary>
		public void EnableRule(Type ruleType) { enabled.Add(ruleType); }

		internal void Fire(EventArgs e)
		{
			RolePlayerChangedEventArgs rolePlayerChange = e as RolePlayerChangedEventArgs;
			ModelElement subject = rolePlayerChange != null ? rolePlayerChange.ElementLink : ((ElementEventArgs)e).ModelElement;
			HashSet<Rule> fired = new HashSet<Rule>();
			foreach (Registration r in registrations)
			{
				if (!enabled.Contains(r.Rule.GetType()) || !r.On.TypeRuleOn.IsInstanceOfType(subject) || !fired.Add(r.Rule)) continue;
				if (e is ElementAddedEventArgs && r.Rule is AddRule) ((AddRule)r.Rule).ElementAdded((ElementAddedEventArgs)e);
				else if (e is ElementDeletedEventArgs && r.Rule is DeleteRule) ((DeleteRule)r.Rule).ElementDeleted((ElementDeletedEventArgs)e);
				else if (e is ElementPropertyChangedEventArgs && r.Rule is ChangeRule) ((ChangeRule)r.Rule).ElementPropertyChanged((ElementPropertyChangedEventArgs)e);
				else if (rolePlayerChange != null && r.Rule is RolePlayerChangeRule) ((RolePlayerChangeRule)r.Rule).RolePlayerChanged(rolePlayerChange);
			}
		}
	}
}
