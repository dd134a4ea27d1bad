using System;
using System.Collections.ObjectModel;

namespace Retina
{
	/// <summary>
	/// Base class for all child collection types.  A child collection is simply a container of entities.  These collections are to be used in Entity derived classes.
	/// </summary>
	public abstract class BaseChildCollection : System.Collections.IEnumerable
	{
		#region Operations data should implement
		/// <summary>
		/// Resets the childs IsDirty field to false so that the parent know not to mark record as dirty during save.
		/// </summary>
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100d9117eae8030f4157347faf6e7f691b42760802c63b4b5231b969276d95081813ef95937f69ae314fdcf00f6ab33f13cbf08cc3392217ed229a18a9b275b817402793f9af699aeb8e5ec104ff892c5540e703c52c5c2f14d2cfbabbab7aea27ae1574286fca2036747aec3d6f490b696c74b6507f845ebb8b7b252e49908a1ad")]
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		internal abstract void ResetIsDirty();
		/// <summary>
		/// Sets a reference to parent entity on child.
		/// </summary>
		/// <param name="entity">Parent entity.</param>
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100d9117eae8030f4157347faf6e7f691b42760802c63b4b5231b969276d95081813ef95937f69ae314fdcf00f6ab33f13cbf08cc3392217ed229a18a9b275b817402793f9af699aeb8e5ec104ff892c5540e703c52c5c2f14d2cfbabbab7aea27ae1574286fca2036747aec3d6f490b696c74b6507f845ebb8b7b252e49908a1ad")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		internal abstract void SetParent(Entity entity);
		/// <summary>
		/// Sets provider of data to be used with entity on load.
		/// </summary>
		/// <param name="broker">Provider for data.</param>
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100d9117eae8030f4157347faf6e7f691b42760802c63b4b5231b969276d95081813ef95937f69ae314fdcf00f6ab33f13cbf08cc3392217ed229a18a9b275b817402793f9af699aeb8e5ec104ff892c5540e703c52c5c2f14d2cfbabbab7aea27ae1574286fca2036747aec3d6f490b696c74b6507f845ebb8b7b252e49908a1ad")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		internal abstract void SetBroker(IDataStoreBroker broker);
		/// <summary>
		/// Used for setting IsLoaded extrenally on the ChildCollection to avoid smart behavior.
		/// ex. Setting IsLoaded to true and adding member will not set IsDirty to true;
		/// </summary>
		/// <param name="isLoaded"></param>
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100d9117eae8030f4157347faf6e7f691b42760802c63b4b5231b969276d95081813ef95937f69ae314fdcf00f6ab33f13cbf08cc3392217ed229a18a9b275b817402793f9af699aeb8e5ec104ff892c5540e703c52c5c2f14d2cfbabbab7aea27ae1574286fca2036747aec3d6f490b696c74b6507f845ebb8b7b252e49908a1ad")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		internal abstract void SetIsLoaded(bool isLoaded);
		/// <summary>
		/// Implementations track added and removed children so a save can insert and delete only
		/// what changed since load.
		/// </summary>
		internal abstract bool IsNewChild(Entity child);
		internal abstract System.Collections.ArrayList RemovedChildList{get;}
		internal abstract System.Collections.ArrayList AddedChildList{get;}
        /// <summary>
        /// maxDepth limits how many levels of nested children a load follows.
        /// </summary>
        internal abstract void Load(object appContext, ITxnContext txnContext, int maxDepth);
		#endregion
		#region Public Operations
		/// <summary>
		/// Adds an entity to the collection.
		/// </summary>
		/// <param name="child"></param>
		public abstract void Add(Entity child);
		/// <summary>
		/// Value passed along down stream to data tranfer edition.
		/// </summary>
		public abstract ReadOnlyCollection<Entity> DataTarget
		{
			get;
		}
		/// <summary>
		/// Indicates if collection has been loaded from the data store.
		/// </summary>
		public abstract bool IsLoaded
		{
			get;
		}
		/// <summary>
		/// Indicates if collection has been altered since load.
		/// </summary>
		public abstract bool IsDirty
		{
			get;
		}
		/// <summary>
		/// Denotes whether this collection is a reference.
		/// </summary>
		/// <remarks>
		/// References will be loaded but not saved.
		/// </remarks>
		public abstract bool IsReference
		{
			get;
		}

		#endregion
		#region Statics
		/// <summary>
		/// The collection is built by reflection because the element type is known only at runtime
		/// from the definition. ChildCollection&lt;T&gt; must keep an instance constructor that is
		/// not public and takes exactly (ChildCollectionDefn), or GetConstructor returns null and
		/// the Invoke call throws NullReferenceException.
		/// </summary>
		internal static BaseChildCollection CreateInstance(ChildCollectionDefn childCollectionDefn)
		{
			Type type = childCollectionDefn.ChildType;
            // Check for proxy setting
            if (childCollectionDefn.LazyLoad == LazyLoadMode.On && childCollectionDefn.ProxyType != null)
                type = childCollectionDefn.ProxyType;

			Type generic = typeof(ChildCollection<>);
			Type constructed = generic.MakeGenericType(new Type[]{type});
			
			System.Reflection.ConstructorInfo ci = constructed.GetConstructor(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic, null, new Type[]{typeof(ChildCollectionDefn)}, null);
			// An exception thrown inside the constructor comes out wrapped in
			// TargetInvocationException.
			return (BaseChildCollection)ci.Invoke(System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.InvokeMethod, null, new object[]{childCollectionDefn}, null); 
		}
		/// <summary>
		/// The overload that takes an array needs a second constructor with the exact signature
		/// (ChildCollectionDefn, Entity[]); an array of a derived entity type still matches because
		/// arguments are passed as objects.
		/// </summary>
		internal static BaseChildCollection CreateInstance(ChildCollectionDefn childCollectionDefn, Entity[] childs)
		{
			Type type = childCollectionDefn.ChildType;
            // Check for proxy setting
            if (childCollectionDefn.LazyLoad == LazyLoadMode.On && childCollectionDefn.ProxyType != null)
                type = childCollectionDefn.ProxyType;

			Type generic = typeof(ChildCollection<>);
			Type constructed = generic.MakeGenericType(new Type[]{type});
			
			System.Reflection.ConstructorInfo ci = constructed.GetConstructor(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic, null, new Type[]{typeof(ChildCollectionDefn), typeof(Entity[])}, null);
			return (BaseChildCollection)ci.Invoke(System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.InvokeMethod, null, new object[]{childCollectionDefn, childs}, null); 
		}
		#endregion
        #region IEnumerable Members
        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
		public abstract System.Collections.IEnumerator GetEnumerator();
		/// <summary>
		/// The explicit interface method forwards to the abstract GetEnumerator, so foreach on
		/// either the class or IEnumerable uses the subclass's enumerator.
		/// </summary>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
        #endregion
    }
}
