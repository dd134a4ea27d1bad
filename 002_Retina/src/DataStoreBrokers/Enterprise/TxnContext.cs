/*
 * Gives one request a single data store connection, then serves entity reads, deletes, persists
 * and query or transaction scripts over it. The connection is fetched once in the constructor and
 * exposed through Connection. Reader and writer objects receive this context, so they reach the
 * connection, store and broker through it. Every read makes its own short-lived Reader. Writes use
 * the Writer given at construction, or a short-lived one per call when none was given.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.EnterpriseServices;

namespace Retina.DataStoreBrokers.Enterprise
{
	// a TxnContext represents the context necessary to handle a set of transactions
	// underneath a Request. This includes: a data store, an instance of a broker,
	// an instance of a connection, and an instance of a transaction. Execution of
	// a request may involve sub-requests from the same or different brokers. This
	// will be handled by a separate, but related, array of TxnContexts.
	internal sealed class TxnContext : ITxnContext
	{
		/// <summary>
		/// Kept so each write call can pass the store to the Writer alongside this context.
		/// </summary>
		private IDataStore _dataStore;
		private IDbConnection _connection;
		private Writer _writer;
		private IDataStoreBroker _broker;
		private Guid _id;

		public TxnContext(IDataStore dataStore, Writer writer, IDataStoreBroker broker)	
		{
			_dataStore = dataStore;
			// Called once per context, so every read and write made through this instance shares
			// the same connection object.
			_connection = dataStore.GetConnection();
			_writer = writer;
			_broker = broker;
			// A new Guid per instance means two contexts over the same store and broker still have
			// distinct Ids.
			_id = Guid.NewGuid();
		}

		public Guid Id
		{ get { return _id; } }

		public IDataStore DataStore
		{ get { return _dataStore; } }

		public IDataStoreBroker Broker
		{	get { return _broker; } }

		public IDbConnection Connection	{ get { return _connection; } }
		/// <summary>
		/// Always null, so code reaching this context through Transaction gets no transaction
		/// object, only the connection.
		/// </summary>
		public IDbTransaction Transaction { get { return null; } }

		// some convenience methods to wrap the reader and writer classes
		#region reader
		public Entity Retrieve(	
			object appContext, 
			Type entityType, 
			object entityId, 
			int maxDepth )
		{
			// Each read builds a fresh Reader, passes this context so the Reader can use
			// Connection, DataStore and Broker, and disposes the Reader once the call returns.
			using (Reader r = new Reader() )
				return r.Retrieve(this, appContext, entityType, entityId, maxDepth );
		}

		public IEntitySet RetrieveMatches(
			object appContext, 
			Criteria criteria, 
			int maxDepth )
		{
			using (Reader r = new Reader() )
				return r.RetrieveMatches( this, appContext, criteria, maxDepth );
		}

		// type safe implementation of the method above
		public IList<T> RetrieveMatches<T>(
			object appContext, 
			Criteria criteria, 
			int maxDepth ) where T : Entity
		{
			using (Reader r = new Reader() )
				return r.RetrieveMatches<T>( this, appContext, criteria, maxDepth );
		}	

		public ArrayList RetrieveKeyMatches(
			object appContext, 
			Criteria criteria )
		{
			using (Reader r = new Reader() )
				return r.RetrieveKeyMatches( this, appContext, criteria );
		}
		
		public Entity RetrieveMatch(
			object appContext, 
			Criteria criteria, 
			int maxDepth )
		{
			using (Reader r = new Reader() )
				return r.RetrieveMatch( this, appContext, criteria, maxDepth );
		}

		public long RetrieveMatchCount(
			object appContext, 
			Criteria criteria )
		{
			using (Reader r = new Reader() )
				return r.RetrieveMatchCount( this, appContext, criteria );
		}

		public bool RetrieveMatchExists(
			object appContext, 
			Criteria criteria )
		{
			using (Reader r = new Reader() )
				return r.RetrieveMatchExists( this, appContext, criteria );
		}

		public DataSet RunQueryScript(
			object appContext, 
			IQueryScript queryScript )
		{
			using (Reader r = new Reader() )
				return r.RunQueryScript( this, appContext, queryScript );
		}

		public IDataReader RunQueryScriptReader(
			object appContext, 
			IQueryScript queryScript)
		{
			// The IDataReader is returned as the using block ends, so only the Reader is disposed
			// here and the data reader goes back to the caller.
			using (Reader r = new Reader() )
				return r.RunQueryScriptReader( this, appContext, queryScript );
		}

		#region explicit broker support functions
		// these are used in conjunction with the datareader/entityreader for
		// broker implementations that wish to support file reading
		public IDataReader RetrieveDataReader(
			object appContext, 
			Criteria criteria, 
			CommandBehavior commandBehavior )
		{
			using (Reader r = new Reader() )
				return r.RetrieveDataReader( this, appContext, criteria, commandBehavior );
		}

		/// <summary>
		/// The EntityReader&lt;T&gt; is returned to the caller after the Reader that created it has
		/// been disposed.
		/// </summary>
		public EntityReader<T> RetrieveEntityReader<T>(
			object appContext, 
			Criteria criteria,
			int maxDepth)
			where T : class
		{
			using (Reader r = new Reader() )
				return r.RetrieveEntityReader<T>( this, appContext, criteria, maxDepth );
		}

		public IEnumerable RetrieveEnumerable(
			object appContext, 
			Criteria criteria,
			int maxDepth)
		{
			using (Reader r = new Reader() )
				return r.RetrieveEnumerable( this, appContext, criteria, maxDepth );
		}

		public DataSet RetrieveDataSet(
			object appContext, 
			Criteria criteria )
		{
			using (Reader r = new Reader() )
				return r.RetrieveDataSet( this, appContext, criteria );
		}
		#endregion

		#endregion

		#region writer
		public Entity Persist(
			object appContext,
			Entity entity)
		{
			Entity retVal = null;

			// With no shared Writer, each call creates a temporary one and disposes it afterwards;
			// a Writer passed to the constructor is reused across calls and is never disposed by
			// this class.
			if (_writer == null)
			{
				using (Writer w = new Writer())
					retVal = w.Persist(this, _dataStore, entity);
			}
			else
				retVal = _writer.Persist(this, _dataStore, entity);

			return retVal;
		}

		public void Delete(
			object appContext, 
			Entity entity )
		{
			if (_writer == null)
			{
				using (Writer w = new Writer() )
					w.Delete( this, _dataStore, entity );
			}
			else
				_writer.Delete( this, _dataStore, entity );
		}

		public void Delete(
			object appContext, 
			Type entityType, 
			object entityId )
		{
			if (_writer == null)
			{
				// Same choice of shared or temporary Writer as above, deleting by type and id
				// rather than by entity instance.
				using (Writer w = new Writer() )
					w.Delete( this, _dataStore, entityType, entityId );
			}
			else
				_writer.Delete( this, _dataStore, entityType, entityId );
		}

		public void DeleteMatches(
			object appContext, 
			Criteria criteria )
		{
			if (_writer == null)
			{
				// Same choice of shared or temporary Writer, deleting every row the criteria
				// match.
				using (Writer w = new Writer() )
					w.DeleteMatches( this, _dataStore, criteria );
			}
			else
				_writer.DeleteMatches( this, _dataStore, criteria );

		}

		public void ExecuteQueryScript(
			object appContext, 
			IQueryScript queryScript)
		{
			if (_writer == null)
			{
				using (Writer w = new Writer() )
					w.ExecuteNonQuery( this, appContext, queryScript );
			}
			else
				_writer.ExecuteNonQuery( this, appContext, queryScript );
		}
		
		public object ExecuteTxnScript(
			object appContext, 
			ITxnScript txnScript )
		{
			object retVal = null;

			if (_writer == null)
			{
				using ( Writer w = new Writer() )
					retVal = w.ExecuteTxnScript( this, appContext, txnScript );
			}
			else
				retVal = _writer.ExecuteTxnScript( this, appContext, txnScript );

			// Returns whatever the Writer's ExecuteTxnScript produced, from either the shared or
			// the temporary Writer.
			return retVal;
		}
		#endregion
	}
}
