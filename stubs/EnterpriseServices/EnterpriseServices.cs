// Stand-in for COM+ services (System.EnterpriseServices), which Mono does not implement: the members
// Retina's Enterprise broker calls. A service domain that asks for a transaction is a
// System.Transactions TransactionScope on the calling thread; connections that enlist in the ambient
// transaction (Npgsql's Enlist) take part in it. Leaving a domain whose vote is Commit completes its
// scope; an Abort vote rolls the transaction back. Leave tells how the domain's transaction ended.

using System.Collections.Generic;
using System.Transactions;

namespace System.EnterpriseServices
{
	public enum TransactionOption
	{
		Supported = 2,
		Required = 3
	}

	public enum TransactionIsolationLevel
	{
		Serializable = 4
	}

	public enum TransactionVote
	{
		Commit = 0,
		Abort = 1
	}

	public enum TransactionStatus
	{
		Commited = 0,
		LocallyOk = 1,
		Aborting = 3,
		Aborted = 4
	}

	public sealed class ServiceConfig
	{
		public TransactionOption Transaction { get; set; }
		public TransactionIsolationLevel IsolationLevel { get; set; }
	}

	public static class ServiceDomain
	{
		/// <summary>
		/// The domains the thread has entered that took part in a transaction, innermost last.
		/// </summary>
		[ThreadStatic]
		private static Stack<Domain> s_Domains;

		internal sealed class Domain
		{
			internal TransactionScope Scope;
			internal TransactionVote Vote;
			internal bool Joined;
		}

		internal static Domain Current
		{
			get
			{
				if (s_Domains == null || s_Domains.Count == 0)
				{
					throw new InvalidOperationException("No service domain with a transaction has been entered.");
				}
				return s_Domains.Peek();
			}
		}

		/// <summary>
		/// Required joins the thread's transaction or starts one; Supported joins one only if there is one.
		/// </summary>
		public static void Enter(ServiceConfig config)
		{
			if (config.Transaction == TransactionOption.Supported && Transaction.Current == null)
			{
				return;
			}
			TransactionOptions options = new TransactionOptions { IsolationLevel = (IsolationLevel)Enum.Parse(typeof(IsolationLevel), config.IsolationLevel.ToString()) };
			if (s_Domains == null)
			{
				s_Domains = new Stack<Domain>();
			}
			bool joined = Transaction.Current != null;
			s_Domains.Push(new Domain { Scope = new TransactionScope(TransactionScopeOption.Required, options), Vote = TransactionVote.Commit, Joined = joined });
		}

		/// <summary>
		/// A domain that joined its caller's transaction tells its own vote (LocallyOk or Aborting); the
		/// domain that started it tells whether it committed.
		/// </summary>
		public static TransactionStatus Leave()
		{
			Domain domain = s_Domains.Pop();
			if (domain.Vote == TransactionVote.Commit)
			{
				domain.Scope.Complete();
			}
			try
			{
				domain.Scope.Dispose();
			}
			catch (TransactionAbortedException)
			{
				return TransactionStatus.Aborted;
			}
			if (domain.Joined)
			{
				return domain.Vote == TransactionVote.Commit ? TransactionStatus.LocallyOk : TransactionStatus.Aborting;
			}
			return domain.Vote == TransactionVote.Commit ? TransactionStatus.Commited : TransactionStatus.Aborted;
		}
	}

	public static class ContextUtil
	{
		public static bool IsInTransaction
		{
			get { return Transaction.Current != null; }
		}

		public static TransactionVote MyTransactionVote
		{
			get { return ServiceDomain.Current.Vote; }
			set { ServiceDomain.Current.Vote = value; }
		}
	}
}
